namespace I76.Formats.Bwd2;

/// <summary>
/// One record of the file body: its tag, its absolute offset and its stored size.
/// </summary>
public readonly record struct Chunk(string Tag, int Offset, int Size)
{
    /// <summary>Absolute file offset of the chunk's payload (past the 8-byte header).</summary>
    public int PayloadOffset => Offset + 8;

    /// <summary>Payload size: the stored length includes the 8-byte header.</summary>
    public int PayloadSize => Size - 8;
}
