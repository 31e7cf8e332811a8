namespace I76.Formats.Installers;

/// <summary>An installer failure picked apart from the cause, so a caller can act on it.</summary>
public sealed class InstallerException : Exception
{
    public InstallerException(InstallerError kind, string message, Exception? inner = null) : base(message, inner)
        => Kind = kind;
    public InstallerError Kind { get; }
}
