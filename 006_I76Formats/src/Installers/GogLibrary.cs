namespace I76.Formats.Installers
{
    /// <summary>
    /// The GOG game folders wherever GOG put them: the registry's GOG.com\Games paths on Windows,
    /// the Galaxy client's config.json (under CommonApplicationData on Windows, under each candidate
    /// drive root elsewhere) and Heroic's installed-games files. A folder counts only when it holds
    /// the game's goggame-{id}.info and is an install.
    /// </summary>
    public static class GogLibrary
    {
        /// <summary>Each id is its own GOG product and a game keeps its own folder.</summary>
        public const string I76Id = "1207661003";
        /// <summary>
        /// The two ids are listed in this order in Ids, so a folder holding both markers is
        /// reported under the first game only.
        /// </summary>
        public const string NitroId = "1207661023";

        private static readonly string[] Ids = [I76Id, NitroId];

        /// <summary>
        /// Returns the id whose goggame-{id}.info sits in dir, and null when the folder is missing,
        /// unreadable, holds neither marker, or fails IsInstall.
        /// </summary>
        private static string? Proven(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) {
                    return null;
                }

                foreach (string f in Directory.EnumerateFiles(dir, "goggame-*.info")) {
                    // File names are lower-cased so a marker written with any casing still matches
                    // on a case-sensitive filesystem.
                    string name = Path.GetFileName(f).ToLowerInvariant();
                    foreach (string id in Ids) {
                        // The marker alone is not enough: the folder must also pass IsInstall, so
                        // a leftover .info file in an emptied folder does not count.
                        if (name == "goggame-" + id + ".info" && Vfs.InstallSearch.IsInstall(dir)) {
                            return id;
                        }
                    }
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }

            return null;
        }

        /// <summary>This directory and every folder one level in, each that carries a game's marker;
        /// stops at one level because a GOG library is its own folder, never nested. Every
        /// (dir, id) pair so a root carrying both games yields both, each its own folder.</summary>
        private static List<(string Dir, string Id)> ScanRoot(string root)
        {
            List<(string, string)> found = [];
            // The root itself is checked before its children, so a root that is a game folder
            // comes first in the list.
            string? id = Proven(root);
            if (id is not null) {
                found.Add((root, id));
            }

            // One unreadable subfolder listing ends the scan of this root, but the pairs already
            // found are still returned.
            try
            {
                if (Directory.Exists(root)) {
                    foreach (string d in Directory.EnumerateDirectories(root)) {
                        string? sub = Proven(d);
                        if (sub is not null) {
                            found.Add((d, sub));
                        }
                    }
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }

            return found;
        }

        // The first FindOnSystem result, kept for the rest of the process.
        private static List<string>? cached;
        /// <summary>
        /// Only FindOnSystem locks on Gate, so only one search at a time can fill the cache.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>
        /// A path from GOG's database that may be native (/..., C:\...) or Windows-as-seen-on-this-
        /// drive (a backslash path, possibly lower-cased like "c:\program files (x86)\gog games").
        /// Every component matched case-insensitively; a component that exists on disk as written
        /// is used as-is.
        /// </summary>
        public static string? ResolveIgnoreCase(string root, IEnumerable<string> parts)
        {
            string p = root;
            foreach (string part in parts) {
                // Empty and "." components are skipped, so a trailing or doubled separator does
                // not end the walk early.
                if (part.Length == 0 || part == ".") {
                    continue;
                }

                // The exact spelling is tried first so the directory is only listed when the case
                // differs.
                string exact = Path.Combine(p, part);
                if (Directory.Exists(exact) || File.Exists(exact)) {
                    p = exact;
                    continue;
                }

                string? hit = null;
                try
                {
                    // When several entries differ only in case, the first one listed wins, and the
                    // listing order comes from the filesystem.
                    hit = Directory.EnumerateFileSystemEntries(p).FirstOrDefault(e =>
                        string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    // unreadable directory: treat as unresolvable, caller moves on
                }

                // One unresolved component makes the whole path unresolved, and the caller gets
                // null rather than a partial path.
                if (hit is null) {
                    return null;
                }

                p = hit;
            }

            return p;
        }

        /// <summary>
        /// Splits on both separators, so "c:\games/gog" gives two parts, and a leading separator
        /// leaves no empty part.
        /// </summary>
        private static string[] Parts(string s) =>
            s.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

        private static (char Letter, string[] Parts)? DrivePath(string p)
        {
            // Windows-absolute only: C:\foo\bar; anything else has no drive letter
            if (p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0])) {
                char letter = char.ToUpperInvariant(p[0]);
                string rest = p[2..];
                return (letter, Parts(rest));
            }

            return null;
        }

        /// <summary>
        /// Searches three sources in turn: registry, Galaxy config.json, Heroic files. Results come
        /// in that order; a folder found by more than one source is listed once, at its first
        /// finding.
        /// </summary>
        public static List<string> Find(GogEnvironment env, Action<string>? log = null)
        {
            List<string> found = [];
            void Keep(string how, string dir, string id)
            {
                log?.Invoke($"gog: {how} -> {dir} ({id})");
                // Dedup is by exact string, so the same folder reached through two spellings or
                // casings is listed twice.
                if (!found.Contains(dir)) {
                    found.Add(dir);
                }
            }

            // Shared across all config.json files, so a path listed by two configs is scanned only
            // once.
            HashSet<string> galaxyTried = [];

            if (env.IsWindows && env.RegistryPaths is not null) {
                // Counts registry paths returned, not paths that proved out, so the "no entry"
                // message appears only when the registry yields nothing at all.
                int keyed = 0;
                foreach (string each in Ids)
                foreach (string p in env.RegistryPaths(each)) {
                    keyed++;
                    string? dir = Proven(p);
                    if (dir is not null) {
                        // Proven returns the id found in the folder, which is logged. It can
                        // differ from the registry key the path came from.
                        Keep("registry GOG.com\\Games\\" + each + " path " + p, p, dir);
                    }
                }

                if (keyed == 0) {
                    log?.Invoke("gog: registry has no GOG.com\\Games entry for either game");
                }
            }

            // config.json: Windows under CommonApplicationData is unconditional; elsewhere it has to
            // be looked for on each candidate root.
            List<(string Galaxy, GogEnvironment.Root? Root)> galaxies = [];
            if (env.IsWindows) {
                if (env.CommonAppData is not null) {
                    galaxies.Add((Path.Combine(env.CommonAppData, "GOG.com", "Galaxy", "config.json"), null));
                }
            } else {
                foreach (GogEnvironment.Root root in env.Roots) {
                    // Either the root is a drive itself or a Wine prefix holding drive_c.
                    string? path =
                        ResolveIgnoreCase(root.Path, ["ProgramData", "GOG.com", "Galaxy", "config.json"])
                        ?? ResolveIgnoreCase(root.Path, ["drive_c", "ProgramData", "GOG.com", "Galaxy", "config.json"]);
                    // ResolveIgnoreCase also accepts a directory, so this check drops a
                    // config.json that turns out to be a folder.
                    if (path is not null && File.Exists(path)) {
                        galaxies.Add((path, root));
                    }
                }

                if (galaxies.Count == 0) {
                    log?.Invoke($"gog: no Galaxy config.json on {env.Roots.Count} candidate drives");
                }
            }

            foreach ((string galaxy, GogEnvironment.Root? onRoot) in galaxies) {
                List<string> paths = [];
                try
                {
                    // A malformed or unreadable config is logged and skipped; the other configs
                    // and the Heroic files are still searched.
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(galaxy));
                    System.Text.Json.JsonElement r = doc.RootElement;
                    if (r.TryGetProperty("installationPaths", out System.Text.Json.JsonElement arr) &&
                        arr.ValueKind == System.Text.Json.JsonValueKind.Array) {
                        paths.AddRange(arr.EnumerateArray()
                            .Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String)
                            .Select(e => e.GetString()!));
                    }

                    if (r.TryGetProperty("libraryPath", out System.Text.Json.JsonElement lib) &&
                        lib.ValueKind == System.Text.Json.JsonValueKind.String) {
                        paths.Add(lib.GetString()!);
                    }
                } catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException
                                                  or UnauthorizedAccessException) {
                    log?.Invoke($"gog: config.json {galaxy}: {ex.Message}");
                    continue;
                }

                string from = onRoot is null ? "config.json" : $"config.json on {onRoot.Path}";
                foreach (string galaxyPath in paths.Distinct()) {
                    if (!galaxyTried.Add(galaxyPath)) {
                        continue;
                    }

                    List<(string Dir, string Id)> hits = MapAndScan(env, galaxyPath, onRoot);
                    if (hits.Count == 0) {
                        log?.Invoke($"gog: {from} lists {galaxyPath} -> nothing there");
                        continue;
                    }

                    // Folders whose last name is a known game folder name come first. OrderBy is
                    // stable, so the other hits keep their scan order.
                    foreach ((string gDir, string gId) in hits.OrderBy(h =>
                                 !GogFolderNames.Contains(Path.GetFileName(h.Dir.TrimEnd('/', '\\')),
                                     StringComparer.OrdinalIgnoreCase)
                                     ? 1
                                     : 0)) {
                        Keep($"{from} lists {galaxyPath}", gDir, gId);
                    }
                }
            }

            // Heroic's installed-games files: each entry names a game id and an install_path.
            foreach (string file in env.HeroicFiles) {
                if (!File.Exists(file)) {
                    continue;
                }

                int beforeHeroic = found.Count;
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
                    System.Text.Json.JsonElement top = doc.RootElement;
                    System.Text.Json.JsonElement arr =
                            top.ValueKind == System.Text.Json.JsonValueKind.Object &&
                            top.TryGetProperty("installed", out System.Text.Json.JsonElement installed)
                        ? installed
                        : top;
                    foreach (System.Text.Json.JsonElement entry in arr.ValueKind ==
                                                                   System.Text.Json.JsonValueKind.Array
                                 ? arr.EnumerateArray().ToList()
                                 : []) {
                        // A non-string appName, gameId or install_path is treated as missing, since
                        // GetString would throw InvalidOperationException on it.
                        string? game = entry.TryGetProperty("appName", out System.Text.Json.JsonElement a)
                            ? (a.ValueKind == System.Text.Json.JsonValueKind.String ? a.GetString() : null)
                            : entry.TryGetProperty("gameId", out System.Text.Json.JsonElement g)
                                ? (g.ValueKind == System.Text.Json.JsonValueKind.String ? g.GetString() : null)
                                : null;
                        if (game is null || !Ids.Contains(game) ||
                            !entry.TryGetProperty("install_path", out System.Text.Json.JsonElement p)) {
                            continue;
                        }

                        string? path = p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() : null;
                        if (path is null) {
                            continue;
                        }

                        foreach ((string dir, string id) in ScanRoot(path)) {
                            Keep($"Heroic {file} install_path {path}", dir, id);
                        }
                    }
                } catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException
                                                  or UnauthorizedAccessException) {
                    log?.Invoke($"gog: {file}: {ex.Message}");
                }

                // Also logged when the file's game folders were all found earlier, because Keep
                // adds nothing then.
                if (found.Count == beforeHeroic) {
                    log?.Invoke($"gog: Heroic {file} has neither game");
                }
            }

            return found;
        }

        /// <summary>
        /// Map a GOG-view path onto the host. On Windows there is one filesystem and the path is
        /// already real; elsewhere a drive-letter path is tried on the roots with that letter first,
        /// then on roots with no letter, and the first root that yields a game wins.
        /// </summary>
        private static List<(string Dir, string Id)> MapAndScan(GogEnvironment env, string galaxyPath,
            GogEnvironment.Root? configOn)
        {
            if (env.IsWindows) {
                return ScanRoot(galaxyPath);
            }

            (char Letter, string[] Parts)? drive = DrivePath(galaxyPath);
            if (drive is null) {
                return ScanRoot(galaxyPath);
            }

            (char letter, string[] parts) = drive.Value;

            // Roots carrying the path's own letter come first, letterless roots next; a root with
            // another letter is skipped.
            foreach (GogEnvironment.Root root in env.Roots.OrderBy(r =>
                         r.Letter == letter ? 0 : r.Letter is null ? 1 : 2)) {
                if (root.Letter is { } bottleLetter && bottleLetter != letter) {
                    continue;
                }

                // The first root that resolves and holds a game ends the search. A root that
                // resolves but is empty lets the next one be tried.
                string? resolved = ResolveIgnoreCase(root.Path, parts);
                if (resolved is null) {
                    continue;
                }

                List<(string Dir, string Id)> scanned = ScanRoot(resolved);
                if (scanned.Count > 0) {
                    return scanned;
                }
            }

            return [];
        }

        /// <summary>Find on this machine, once per process. Off the calling thread, under the cap;
        /// past it the result is noted and the caller gets nothing, without waiting the rest out.</summary>
        public static List<string> FindOnSystem(Action<string> log, int timeoutMs = 4000)
        {
            lock (Gate) {
                if (cached is not null) {
                    return cached;
                }

                List<string> lines = [];
                Task<List<string>> work = Task.Run(() =>
                    Find(GogEnvironment.FromSystem(), s => {
                        // lines is locked because Find's log runs on the worker thread while this
                        // thread may be reading the list after a timeout.
                        lock (lines) {
                            lines.Add(s);
                        }
                    }));
                // On timeout the worker keeps running and is never awaited. Its later log lines
                // land in lines after they are printed, so they are never shown.
                if (work.Wait(timeoutMs)) {
                    cached = work.Result;
                } else {
                    lock (lines) {
                        lines.Add($"gog: gave up after {timeoutMs} ms");
                    }

                    // A timed-out search caches an empty result, so no later call in this process
                    // searches again.
                    cached = [];
                }

                lock (lines) {
                    foreach (string s in lines) {
                        log(s);
                    }
                }

                return cached;
            }
        }

        private static readonly string[] GogFolderNames =
            ["Interstate 76", "Interstate 76 Nitro Pack"];
    }
}
