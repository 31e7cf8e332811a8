namespace I76.Formats.Installers;

/// <summary>
/// Represents setup header information for Inno Setup installers.
/// </summary>
/// <param name="AppName">The application name.</param>
/// <param name="AppVersionedName">The versioned application name.</param>
/// <param name="AppId">The application ID.</param>
/// <param name="AppVersion">The application version.</param>
/// <param name="AppPublisher">The publisher name.</param>
/// <param name="DefaultDirName">The default installation directory.</param>
/// <param name="BaseFilename">The base filename for the setup.</param>
/// <param name="SlicesPerDisk">The number of slices per disk.</param>
/// <param name="Compression">The compression method used.</param>
/// <param name="Encrypted">Whether the installer is encrypted.</param>
/// <param name="Password">Whether password protection is enabled.</param>
public sealed record InnoHeader(string AppName, string AppVersionedName, string AppId, string AppVersion, string AppPublisher, string DefaultDirName, string BaseFilename, uint SlicesPerDisk, InnoCompression Compression, bool Encrypted, bool Password);
