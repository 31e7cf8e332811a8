/*
 * Reads an installer's setup headers. A 64-byte ASCII id string gives the data version, and
 * unsupported ids are rejected. Two compressed blocks then follow one another in the stream: the
 * first holds the setup header and every entry table, the second holds the data-entry index.
 * ReadPrimary walks each table in stored order, keeping the header, the language names, the file
 * records and the data-entry count, and reads everything else only to move the reader on.
 * ReadDataEntries relies on the count and the compression setting that ReadPrimary stores, so the
 * two blocks must be read in that order.
 */
using System.Text;

namespace I76.Formats.Installers;

public sealed partial class InnoSetup
{
    /// <summary>
    /// The sixteen entry counts, in the order the setup header stores them; ReadSetupHeader fills
    /// them by position, so the parameter order must match the stored order.
    /// </summary>
    private sealed record Counts(int Languages, int Messages, int Permissions, int Types, int Components,
        int Tasks, int Directories, int Files, int DataEntries, int Icons, int IniEntries, int Registry,
        int Deletes, int UninstallDeletes, int Runs, int UninstallRuns);

    /// <summary>
    /// Sets IdString and Version before opening either block, because every reader below chooses
    /// its field layout from Version.
    /// </summary>
    private void ReadHeaders(Stream s)
    {
        byte[] idRaw = new byte[64];
        s.ReadExactly(idRaw);
        // The id sits in a fixed 64-byte field padded with zero bytes, which are trimmed before
        // parsing.
        IdString = Encoding.ASCII.GetString(idRaw).TrimEnd('\0');
        // A null from InnoVersion.Parse fails the property pattern, so an id that cannot be parsed
        // is reported as NotInno.
        if (InnoVersion.Parse(IdString) is not { } v)
            throw new InstallerException(InstallerError.NotInno, $"unrecognised setup data \"{IdString}\"");
        Version = v;
        // Ids carrying either extension marker are rejected even when their parsed version is new
        // enough.
        if (v < InnoVersion.Oldest || IdString.Contains("Inno Setup Extensions") || IdString.Contains("with ISX"))
            throw new InstallerException(InstallerError.UnsupportedVersion, $"this installer uses Inno Setup data version {v}, which I26 can't read (it reads {InnoVersion.Oldest} and later).");

        // Only these four read failures become a Corrupt InstallerException with the original as
        // inner exception; any other exception passes through unchanged.
        try
        {
            long afterCrc;
            // afterCrc receives the stream position just past the first block, which is where the
            // second block starts.
            using (Stream h = InnoBlock.Open(s, v, out afterCrc))
                ReadPrimary(new(h, v));
            // The data-entry index is a second block right after the first.
            s.Position = afterCrc;
            using (Stream d = InnoBlock.Open(s, v, out _))
                ReadDataEntries(new(d, v));
        }
        catch (Exception e) when (e is EndOfStreamException or InvalidDataException or ArgumentOutOfRangeException or OverflowException)
        {
            throw new InstallerException(InstallerError.Corrupt,
                $"the installer's setup headers could not be read ({e.Message}); damaged, or an Inno Setup variant I26 doesn't know", e);
        }
    }

    /// <summary>
    /// Records are variable-length and carry no index, so every field of every table must be
    /// consumed in order; skipping one field too few or too many misplaces everything read after
    /// it.
    /// </summary>
    private void ReadPrimary(InnoReader r)
    {
        InnoVersion v = Version;
        InnoHeader header = ReadSetupHeader(r, out Counts c);
        Header = header;

        List<string> langs = new();
        for (int i = 0; i < c.Languages; i++) langs.Add(ReadLanguage(r));
        Languages = langs;
        // Each message entry is a string, a binary blob and an int, all discarded.
        for (int i = 0; i < c.Messages; i++) { r.Str(); r.Bin(); r.I32(); }
        for (int i = 0; i < c.Permissions; i++) r.Bin();

        for (int i = 0; i < c.Types; i++)
        {
            r.Str(); r.Str(); r.Str(); r.Str(); r.WinVer(); r.Flags(1); r.U8(); r.U64();
        }
        for (int i = 0; i < c.Components; i++)
        {
            r.Str(); r.Str(); r.Str(); r.Str(); r.Str(); r.U64(); r.I32(); r.U8(); r.WinVer(); r.Flags(5); r.U64();
        }
        for (int i = 0; i < c.Tasks; i++)
        {
            for (int k = 0; k < 6; k++) r.Str();
            r.I32(); r.U8(); r.WinVer(); r.Flags(5);
        }
        for (int i = 0; i < c.Directories; i++)
        {
            r.Str(); r.Condition(); r.U32(); r.WinVer(); r.I16();
            // Directory records have 5 option flags from 5.2.0 on and 3 before.
            r.Flags(v >= InnoVersion.V(5, 2, 0, 0) ? 5 : 3);
        }
        List<InnoFile> files = new(c.Files);
        for (int i = 0; i < c.Files; i++) files.Add(ReadFile(r));
        Files = files;

        for (int i = 0; i < c.Icons; i++)
        {
            for (int j = 0; j < 6; j++) r.Str();
            r.Condition();
            if (v >= InnoVersion.V(5, 3, 5, 0)) r.Str();
            if (v >= InnoVersion.V(6, 1, 0, 0)) r.Skip(16);
            r.WinVer(); r.I32(); r.I32(); r.U8(); r.U16();
            // Example: at 6.1.0 the count is 3+1+1+1+1 = 7; at 6.3.0 the first extra flag is gone,
            // giving 3+0+1+1+1 = 6.
            int flags = 3 + (v >= InnoVersion.V(5, 0, 3, 0) && v < InnoVersion.V(6, 3, 0, 0) ? 1 : 0)
                + (v >= InnoVersion.V(5, 4, 2, 0) ? 1 : 0)
                + (v >= InnoVersion.V(5, 5, 0, 0) ? 1 : 0)
                + (v >= InnoVersion.V(6, 1, 0, 0) ? 1 : 0);
            r.Flags(flags);
        }
        for (int i = 0; i < c.IniEntries; i++)
        {
            for (int j = 0; j < 4; j++) r.Str();
            r.Condition(); r.WinVer(); r.Flags(5);
        }
        for (int i = 0; i < c.Registry; i++)
        {
            r.Str(); r.Str(); r.Bin(); r.Condition(); r.WinVer(); r.U32(); r.I16(); r.U8();
            // Registry records have 12 option flags from 5.1.0 on and 10 before.
            r.Flags(10 + (v >= InnoVersion.V(5, 1, 0, 0) ? 2 : 0));
        }
        // Delete and uninstall-delete records share one layout, so a single loop reads both tables
        // back to back; run and uninstall-run records below are read the same way.
        for (int i = 0; i < c.Deletes + c.UninstallDeletes; i++)
        {
            r.Str(); r.Condition(); r.WinVer(); r.U8();
        }
        for (int i = 0; i < c.Runs + c.UninstallRuns; i++)
        {
            for (int j = 0; j < 5; j++) r.Str();
            if (v >= InnoVersion.V(5, 1, 13, 0)) r.Str();
            r.Str(); r.Condition(); r.WinVer(); r.I32(); r.U8();
            // Example: 5.1.10 gives 7+2 = 9 flags; 6.3.0 gives 7+2+1+1+1 = 12.
            int flags = 7 + (v >= InnoVersion.V(5, 1, 10, 0) ? 2 : 0)
                + (v >= InnoVersion.V(5, 2, 0, 0) ? 1 : 0)
                + (v >= InnoVersion.V(6, 1, 0, 0) ? 1 : 0)
                + (v >= InnoVersion.V(6, 3, 0, 0) ? 1 : 0);
            r.Flags(flags);
        }
        // two tables: counted from 5.6.0 on, else one entry each
        for (int blk = 0; blk < 2; blk++)
        {
            uint n = v >= InnoVersion.V(5, 6, 0, 0) ? r.U32() : 1u;
            for (uint i = 0; i < n; i++) r.SkipBin();
        }
        // An extra blob is present only for BZip2 or Zlib compression.
        if (header.Compression is InnoCompression.BZip2 or InnoCompression.Zlib) r.SkipBin();
        if (header.Encrypted && v < InnoVersion.V(6, 4, 0, 0)) r.SkipBin();
        // Only the count is kept here, because the data entries themselves are in the second
        // block, which ReadDataEntries reads next.
        _dataCount = c.DataEntries;
    }

    /// <summary>
    /// Set by ReadPrimary and read by ReadDataEntries; it stays 0 until then, so calling
    /// ReadDataEntries first would yield an empty list.
    /// </summary>
    private int _dataCount;

    // The setup header: its strings, the entry counts, the settings and the
    // option flags, as the version lays them out.
    private InnoHeader ReadSetupHeader(InnoReader r, out Counts counts)
    {
        InnoVersion v = Version;
        string name = r.Str(), ver = r.Str(), dirname = r.Str();
        r.Str(); string inf = r.Str(); r.Str();
        if (v >= InnoVersion.V(5, 1, 13, 0)) r.Str();
        r.Str(); r.Str(); string dependency = r.Str(); string grp = r.Str();
        r.Str(); string _sub = r.Str();
        if (v < InnoVersion.V(5, 2, 5, 0))
        { r.SkipBin(); r.SkipBin(); r.SkipBin(); }
        for (int i = 0; i < 7; i++) r.Str();
        if (v < InnoVersion.V(5, 2, 5, 0))
            r.SkipBin();
        for (int i = 0; i < 4; i++) r.Str();
        if (v >= InnoVersion.V(5, 3, 8, 0)) r.Str();
        if (v >= InnoVersion.V(5, 3, 10, 0)) r.Str();
        if (v >= InnoVersion.V(5, 5, 0, 0)) r.Str();
        if (v >= InnoVersion.V(5, 5, 6, 0)) r.Str();
        if (v >= InnoVersion.V(5, 6, 1, 0))
        { r.Str(); r.Str(); }
        if (v >= InnoVersion.V(6, 3, 0, 0))
        { r.Str(); r.Str(); }
        if (v >= InnoVersion.V(5, 2, 5, 0))
        { r.SkipBin(); r.SkipBin(); r.SkipBin(); }
        if (v >= InnoVersion.V(5, 2, 1, 0) && v < InnoVersion.V(5, 3, 10, 0)) r.SkipBin();
        if (v >= InnoVersion.V(5, 2, 5, 0)) r.SkipBin();
        // Non-Unicode builds carry 32 extra bytes at this point.
        if (!v.Unicode) r.Skip(32);
        // If a stored count exceeds int.MaxValue, the cast gives a negative value (or an
        // OverflowException in a checked build). A negative Files or DataEntries count then makes
        // the List capacity throw ArgumentOutOfRangeException, which ReadHeaders reports as
        // Corrupt.
        counts = new(
            (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(),
            (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32(), (int)r.U32());
        r.WinVer();
        if (v < InnoVersion.V(6, 4, 0, 1)) { r.U32(); r.U32(); }
        if (v < InnoVersion.V(5, 5, 7, 0)) r.U32();
        if (v >= InnoVersion.V(6, 0, 0, 0)) { r.U8(); r.U32(); r.U32(); }
        if (v >= InnoVersion.V(5, 5, 7, 0)) r.U8();
        // Skip width depends on the version: 4 bytes from 6.4.0, 20 from 5.3.9, and 16 before
        // that.
        r.Skip(v >= InnoVersion.V(6, 4, 0, 0) ? 4 : v >= InnoVersion.V(5, 3, 9, 0) ? 20 : 16);
        r.Skip(v >= InnoVersion.V(6, 4, 0, 0) ? 44 : 8);
        // baseFlags is kept for the header; the surrounding fields are read only to advance.
        r.U64(); uint baseFlags = r.U32(); r.U8(); r.U8(); r.U8();
        if (v >= InnoVersion.V(5, 7, 0, 0)) r.Flags(2);
        r.U8(); r.U8();
        int cm = r.U8();
        // Code 4 maps to Lzma2 only from 5.3.9 on; in older data a 4 falls through to Unknown, as
        // does any code above 4.
        InnoCompression compression = v >= InnoVersion.V(5, 3, 9, 0)
            ? (cm switch { 0 => InnoCompression.Stored, 1 => InnoCompression.Zlib, 2 => InnoCompression.BZip2, 3 => InnoCompression.Lzma1, 4 => InnoCompression.Lzma2, _ => InnoCompression.Unknown })
            : (cm switch { 0 => InnoCompression.Stored, 1 => InnoCompression.Zlib, 2 => InnoCompression.BZip2, 3 => InnoCompression.Lzma1, _ => InnoCompression.Unknown });
        if (v < InnoVersion.V(6, 3, 0, 0))
        {
            if (v >= InnoVersion.V(5, 6, 0, 0)) { r.Flags(5); r.Flags(5); }
            else if (v >= InnoVersion.V(5, 1, 0, 0)) { r.Flags(4); r.Flags(4); }
        }
        if (v >= InnoVersion.V(5, 2, 1, 0) && v < InnoVersion.V(5, 3, 10, 0)) { r.U32(); r.U32(); }
        if (v >= InnoVersion.V(5, 3, 3, 0)) { r.U8(); r.U8(); }
        if (v >= InnoVersion.V(5, 5, 0, 0)) r.U64();
        else if (v >= InnoVersion.V(5, 3, 6, 0)) r.U32();

        // The option flags in stored order; which of them exist depends on
        // the version. Only "EncryptionUsed" and "Password" are kept.
        List<string> names = new() { "DisableStartupPrompt" };
        // W appends a name only when its flag exists in this version, so each name's index in the
        // list equals its bit position in the stored flag set.
        W("Uninstallable", v < InnoVersion.V(5, 3, 10, 0));
        W("CreateAppDir", true);
        W("DisableDirPage", v < InnoVersion.V(5, 3, 3, 0));
        W("DisableProgramGroupPage", v < InnoVersion.V(5, 3, 3, 0));
        W("AllowNoIcons", true);
        W("AlwaysRestart", true);
        W("AlwaysUsePersonalGroup", true);
        W("WindowVisible", v < InnoVersion.V(6, 4, 0, 1));
        W("WindowShowCaption", v < InnoVersion.V(6, 4, 0, 1));
        W("WindowResizable", v < InnoVersion.V(6, 4, 0, 1));
        W("WindowStartMaximized", v < InnoVersion.V(6, 4, 0, 1));
        W("EnableDirDoesntExistWarning", true);
        W("Password", true);
        W("AllowRootDirectory", true);
        W("DisableFinishedPage", true);
        W("ChangesAssociations", v < InnoVersion.V(5, 6, 1, 0));
        W("CreateUninstallRegKey", v < InnoVersion.V(5, 3, 8, 0));
        W("UsePreviousAppDir", true);
        W("BackColorHorizontal", v < InnoVersion.V(6, 4, 0, 1));
        W("UsePreviousGroup", true);
        W("UpdateUninstallLogAppName", true);
        W("UsePreviousSetupType", true);
        W("DisableReadyMemo", true);
        W("AlwaysShowComponentsList", true);
        W("FlatComponentsList", true);
        W("ShowComponentSizes", true);
        W("UsePreviousTasks", true);
        W("DisableReadyPage", true);
        W("AlwaysShowDirOnReadyPage", true);
        W("AlwaysShowGroupOnReadyPage", true);
        W("AllowUNCPath", true);
        W("UserInfoPage", true);
        W("UsePreviousUserInfo", true);
        W("UninstallRestartComputer", true);
        W("RestartIfNeededByRun", true);
        W("ShowTasksTreeLines", true);
        W("AllowCancelDuringInstall", true);
        W("WizardImageStretch", true);
        W("AppendDefaultDirName", true);
        W("AppendDefaultGroupName", true);
        W("EncryptionUsed", true);
        W("ChangesEnvironment", v >= InnoVersion.V(5, 0, 4, 0) && v < InnoVersion.V(5, 6, 1, 0));
        W("ShowUndisplayableLanguages", v >= InnoVersion.V(5, 1, 7, 0) && !v.Unicode);
        W("SetupLogging", v >= InnoVersion.V(5, 1, 13, 0));
        W("SignedUninstaller", v >= InnoVersion.V(5, 2, 1, 0));
        W("UsePreviousLanguage", v >= InnoVersion.V(5, 3, 8, 0));
        W("DisableWelcomePage", v >= InnoVersion.V(5, 3, 9, 0));
        if (v >= InnoVersion.V(5, 5, 0, 0)) { W("CloseApplications", true); W("RestartApplications", true); W("AllowNetworkDrive", true); }
        W("ForceCloseApplications", v >= InnoVersion.V(5, 5, 7, 0));
        if (v >= InnoVersion.V(6, 0, 0, 0)) { W("AppNameHasConsts", true); W("UsePreviousPrivileges", true); W("WizardResizable", true); }
        W("UninstallLogging", v >= InnoVersion.V(6, 3, 0, 0));
        // The flag count must equal the number of names gathered above, or every later field is
        // misaligned.
        bool[] fl = r.Flags(names.Count);
        // Both looked-up names are always added, so IndexOf cannot return -1 here.
        bool encrypted = fl[names.IndexOf("EncryptionUsed")];
        bool hasPw = fl[names.IndexOf("Password")];

        return new(name, ver, dirname, dependency, inf, grp, _sub, baseFlags, compression, encrypted, hasPw);

        // The default of true makes the plain W(name) calls unconditional.
        void W(string n, bool when = true) { if (when) names.Add(n); }
    }

    // One language record; only its name is kept. Version 5.5.7.1 carries
    // one extra block and one extra field.
    private string ReadLanguage(InnoReader r)
    {
        InnoVersion v = Version;
        string name = r.Str();
        r.SkipBin();
        if (v == InnoVersion.V(5, 5, 7, 1)) r.SkipBin();
        r.Str(); r.Str(); r.Str(); r.Str();
        r.SkipBin(); r.SkipBin(); r.SkipBin(); r.SkipBin();
        r.U32();
        // The extra u32 is read for non-Unicode data and for Unicode data before 5.3.0, so only
        // Unicode 5.3.0 and later lack it.
        if (!v.Unicode) r.U32();
        else if (v < InnoVersion.V(5, 3, 0, 0)) r.U32();
        r.U32(); r.U32(); r.U32(); r.U32();
        if (v == InnoVersion.V(5, 5, 7, 1)) r.U32();
        if (v >= InnoVersion.V(5, 2, 3, 0)) r.U8();
        return name;
    }

    // One file record: its target name, condition strings and attributes.
    private InnoFile ReadFile(InnoReader r)
    {
        InnoVersion v = Version;
        // The first string of the record is read and discarded; the second is kept as the target
        // name.
        r.Str();
        string target = r.Str(); r.Str();
        if (v >= InnoVersion.V(5, 2, 5, 0)) r.Str();
        var (cond, mver, onlybelow, backup) = r.Condition();
        r.WinVer();
        uint locFlags = r.U32(); uint fileAttr = r.U32(); r.U64();
        r.I16();
        // Example: at 5.2.5 or later the count is 24+1+1+2+3+1 = 32; before 5.0.3 it is the base
        // 24.
        int nFlags = 24 + (v >= InnoVersion.V(5, 0, 3, 0) ? 1 : 0) + (v >= InnoVersion.V(5, 1, 0, 0) ? 1 : 0)
            + (v >= InnoVersion.V(5, 1, 2, 0) ? 2 : 0) + (v >= InnoVersion.V(5, 2, 0, 0) ? 3 : 0)
            + (v >= InnoVersion.V(5, 2, 5, 0) ? 1 : 0);
        r.Flags(nFlags);
        r.U8();
        return new(target, (int)(locFlags == uint.MaxValue ? uint.MaxValue : locFlags), cond, mver,
            onlybelow, backup, fileAttr);
    }

    // The data-entry index: one record per chunk of file data, with its
    // checksum and flags.
    private void ReadDataEntries(InnoReader r)
    {
        // Needs _dataCount and Header, both set by ReadPrimary from the first block.
        InnoVersion v = Version;
        List<InnoData> list = new(_dataCount);
        for (int i = 0; i < _dataCount; i++)
        {
            uint firstSlice = r.U32(), lastSlice = r.U32();
            uint chunkOff = r.U32(); ulong chunkSizeHi = r.U64();
            ulong chunkOffHi = r.U64(); ulong chunkSize = r.U64();
            // Checksum width follows the version: 32-byte SHA-256 from 6.4.0, 20-byte SHA-1 from
            // 5.3.9, otherwise 16-byte MD5.
            FileChecksum checksum = v >= InnoVersion.V(6, 4, 0, 0)
                ? new(ChecksumKind.Sha256, r.Bytes(32))
                : v >= InnoVersion.V(5, 3, 9, 0)
                    ? new(ChecksumKind.Sha1, r.Bytes(20))
                    : new(ChecksumKind.Md5, r.Bytes(16));
            long firstSliceOff = (long)r.U64();
            r.U32();
            r.U32();
            // The first eight names are present in every version, so the fixed indices 4, 6 and 7
            // used below stay valid whatever is appended after them.
            List<string> flagNames = new()
            {
                "VersionInfoValid", "VersionInfoNotValid", "TimeStampInUTC", "IsUninstallerExe",
                "CallInstructionOptimized", "Touch", "ChunkEncrypted", "ChunkCompressed",
            };
            if (v >= InnoVersion.V(5, 1, 13, 0)) flagNames.Add("SolidBreak");
            // Sign and SignOnce exist only from 5.5.7 up to, but not including, 6.3.0.
            if (v >= InnoVersion.V(5, 5, 7, 0) && v < InnoVersion.V(6, 3, 0, 0))
            { flagNames.Add("Sign"); flagNames.Add("SignOnce"); }
            bool[] flags = r.Flags(flagNames.Count);
            // From 6.3.0 each entry ends with one more byte after its flags.
            if (v >= InnoVersion.V(6, 3, 0, 0)) r.U8();
            bool compressed = flags[7];     // ChunkCompressed
            bool enc = flags[6];            // ChunkEncrypted
            // The filter is chosen by version only when the call-optimised flag is set; for
            // example, a 5.2.0 entry with that flag gets Call5200.
            InnoFilter filter = !flags[4] ? InnoFilter.None            // CallInstructionOptimized
                : v < InnoVersion.V(5, 2, 0, 0) ? InnoFilter.Call4108
                : v < InnoVersion.V(5, 3, 9, 0) ? InnoFilter.Call5200
                : InnoFilter.Call5309;
            // An entry without the compressed flag is marked Stored whatever the header's
            // compression method is.
            list.Add(new(i, firstSlice, lastSlice, chunkOff, chunkSize, chunkSizeHi, chunkOffHi,
                checksum, firstSliceOff,
                compressed ? Header.Compression : InnoCompression.Stored, enc, filter));
        }
        // Data is assigned only after every entry is read, so a read failure leaves any earlier
        // value in place.
        Data = list;
    }
}
