using System.Buffers.Binary;
using System.Numerics;

namespace I76.Formats.Installers;

/// <summary>One file the installer ships — it is not necessarily installed: tasks, components and languages decide that.</summary>
public sealed record InnoFile(
    string Destination,       // the install path
    int Location,             // index into the data entries (-1 for an external file)
    string Components,        // "" = always, otherwise the boolean expression over component names
    string Tasks,
    string Languages,
    string Check,             // optional Pascal function name deciding if the file installs
    uint Attributes)
{
    /// <summary>An `external` file is read from its own path on disk and is not in the installer at all.</summary>
    public bool External => Location < 0;
}

/// <summary>One data entry: where a file's bytes sit in the data slices, and how to get at them.</summary>
public sealed record InnoData(
    int Index,                // matches InnoFile.Location
    uint FirstSlice,          // the data block number they start in
    uint LastSlice,           // and end in (files may span blocks)
    uint ChunkOffset,         // offset of the chunk holding them, in that block
    ulong ChunkSize,          // compressed size of the chunk
    ulong FileOffset,         // decompressed offset of this file within the chunk
    ulong FileSize,           // decompressed size of this file
    FileChecksum Checksum,    // of the decompressed bytes
    long FileTime,            // FILETIME of the source file
    InnoCompression Compression,
    bool Encrypted,           // password-protected: we say so instead of failing later
    InnoFilter Filter);       // preprocessor call converter applied on the way in
