/*
 * Holds payload entries and extraction results; an entry is wanted only when Skip is null.
 */
namespace I76.Formats.Installers;

public sealed record GogEntry(string RelativePath, InnoData Data, string? Skip)
{
    public bool Wanted => Skip is null;
}

public sealed record GogExtractResult(string Folder, int Files, long Bytes, TimeSpan Elapsed);
