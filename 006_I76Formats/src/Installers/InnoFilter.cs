namespace I76.Formats.Installers;

public enum InnoFilter
{
    /// <summary>
    /// The stream is passed through unchanged.
    /// </summary>
    None,

    /// <summary>4108 call filter: E8/E9 operands, state carried across the whole stream.</summary>
    Call4108,

    /// <summary>5200 call filter: per 64 KB block, operands whose top byte is 0 or 255.</summary>
    Call5200,

    /// <summary>
    /// As 5200, except that the top byte is also complemented when the rewritten displacement is
    /// negative.
    /// </summary>
    Call5309
}

/// <summary>
/// Files and Bytes are counts done so far out of the matching totals; Current names the item being
/// worked on.
/// </summary>
public readonly record struct InnoProgress(int Files, int FilesTotal, long Bytes, long BytesTotal, string Current);
