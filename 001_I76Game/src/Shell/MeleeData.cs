using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats;
using I76.Formats.Bwd2;
using I76.Formats.Shell;
using I76.Formats.Imaging;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using FileAccess = Godot.FileAccess;

namespace I76.Game.Shell
{
    /// <summary>Melee model/variant data: the car table plus every on-disk .vcf.</summary>
    public sealed class MeleeData
    {
        /// <summary>
        /// The shared asset source; stock variants and hidden bodies are read through it.
        /// </summary>
        private readonly AssetVfs _vfs;

        /// <summary>One model: its stem, display name, and the names of its variants.
        /// The first <see cref="Base"/> are the stock set; the rest are saved variants
        /// from the addon dir.</summary>
        public sealed record Model(int Id, string Stem, string MakeModel,
            List<string> Variants, int Base, int? ArtId = null, bool HiddenModel = false)
        {
            /// <summary>The art row: <see cref="ArtId"/> when given, else the id up to 22,
            /// else row 23.</summary>
            public int Art => ArtId is int id ? id : (Id <= 22 ? Id : 23);
        }

        public List<Model> Models { get; } = new();

        /// <summary>The number of models that are not hidden bodies.</summary>
        public int StockCount => Models.Count(m => !m.HiddenModel);

        public static readonly (string Caption, string File)[] Arenas = MissionTitles.BaseArenas;
        public static readonly (string Caption, string File)[] Scenarios = MissionTitles.BaseScenarios;

        /// <summary>The driver-name pool.</summary>
        public static string[] DriverNames => MeleeDrivers.Names;

        /// <summary>Car names cache here.</summary>
        private readonly Dictionary<string, string> _carNames =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Where saved variants live.</summary>
        public string AddonDir { get; } = "user://addon";

        /// <summary>Whether the hidden bodies are on this table
        /// (<see cref="MeleeData(AssetVfs,bool)"/>).</summary>
        public bool Hidden { get; }

        public MeleeData(AssetVfs vfs, bool hidden = false)
            : this(vfs, WithHidden(vfs,
                CarTable.BaseModels.Select(m => (m.ArtId, m.Stem, m.Tries,
                    (int?)null, false)).ToList(), hidden, artId: 23, art: null),
                  "user://addon", hidden) { }

        /// <summary>A car table given row by row (<see cref="CarRow"/>): each car's own
        /// stock count and art row. The <paramref name="addonDir"/> names where that
        /// table's saved .vcf files live.</summary>
        public MeleeData(AssetVfs vfs, IEnumerable<CarRow> rows, string addonDir,
            bool hidden = false)
            : this(vfs, WithHidden(vfs, rows.Select(r => (
                    r.ArtId, r.Stem, r.BuiltIn, (int?)Math.Min(r.ArtId, 36),
                    false)).ToList(),
                  hidden, artId: 36, art: 36),
                  addonDir, hidden) { }

        /// <summary>When <paramref name="hidden"/> is set, appends the hidden bodies not
        /// already in the table (<see cref="HiddenContent.HiddenModels"/>), each with its
        /// stock variant count (<see cref="HiddenContent.StockVariants"/>).</summary>
        private static List<(int ArtId, string Stem, int BuiltIn, int? Art, bool Hidden)> WithHidden(
            AssetVfs vfs, List<(int ArtId, string Stem, int BuiltIn, int? Art, bool Hidden)> table,
            bool hidden, int artId, int? art)
        {
            // Without hidden bodies the table passes through as built.
            if (!hidden) return table;
            // Stems already in the table, compared without case, so a hidden body never doubles a
            // listed model.
            var taken = new HashSet<string>(table.Select(t => t.Stem),
                StringComparer.OrdinalIgnoreCase);
            foreach (var stem in HiddenContent.HiddenModels(vfs, taken))
            {
                int variants = HiddenContent.StockVariants(vfs, stem);
                // Every hidden body shares the fallback art row and id given by the caller, and is
                // flagged hidden.
                table.Add((artId, stem, variants, art, true));
            }
            return table;
        }

        /// <summary>Reads the stock variants, then the saved ones that follow them.</summary>
        private MeleeData(AssetVfs vfs, List<(int Id, string Stem, int Base, int? ArtId, bool HiddenModel)> table,
            string addonDir, bool hidden)
        {
            _vfs = vfs;
            AddonDir = addonDir;
            Hidden = hidden;
            // Models keep the table's order, so a model index is a position in this list, not its
            // id.
            foreach (var (id, stem, baseVariants, art, hiddenModel) in table)
            {
                var variants = new List<string>();
                string modelName = stem;
                // Stock variants are numbered from 1; reading stops at the first missing or
                // unreadable file, so a gap ends the stock set early.
                for (int v = 1; v <= baseVariants; v++)
                {
                    var vdf = vfs.TryRead($"{stem}{v}.vcf");
                    if (vdf == null) break;
                    var bwd = new Bwd2File(vdf);
                    var fields = bwd.VcfcFields();
                    if (fields == null) break;
                    variants.Add(fields.Value.Name);
                    // Only the first stock variant names the model; without a readable body name
                    // the stem stands in.
                    if (v == 1 && vfs.TryRead(fields.Value.Body) is { } vcfc &&
                        MakeModel(new Bwd2File(vcfc)) is { Length: > 0 } named)
                        modelName = named;
                }
                // A model with no readable stock variant is left out entirely, shifting every
                // later index.
                if (variants.Count == 0) continue;

                // Saved variants are numbered straight after the stock ones, e.g. with 3 stock
                // they start at stem4.vcf.
                int baseCount = variants.Count;
                // No upper bound: the scan runs until the first number with no file, an empty file
                // or one that does not parse.
                for (int v = baseCount + 1; ; v++)
                {
                    byte[]? b = null;
                    string envPath = $"{AddonDir}/{stem}{v}.vcf";
                    // The addon dir wins over the install's addon directory when both hold the
                    // same number.
                    bool envelope = Godot.FileAccess.FileExists(envPath);   // read from the addon dir
                    if (envelope)
                        b = Godot.FileAccess.GetFileAsBytes(envPath);
                    else if (vfs.Install.Resolve("addon", $"{stem}{v}.vcf") is { } sh)
                        b = System.IO.File.ReadAllBytes(sh);
                    if (b == null || b.Length == 0) break;
                    var fv = new Bwd2File(b).VcfcFields();
                    if (fv == null) break;
                    // Only addon-dir bytes are put into the in-memory addon store; install files
                    // are left to be read from disk.
                    if (envelope)
                        AssetVfs.Addon[$"{stem}{v}.vcf"] = b;
                    // The saved variant's own colours.
                    LoadSidecar(stem, v);
                    variants.Add(fv.Value.Name);
                }
                // Base records how many leading variants are stock, which delete uses to keep
                // them.
                Models.Add(new Model(id, stem, modelName, variants, baseCount, art, hiddenModel));
            }
        }

        /// <summary>Reads a saved variant's colours into <see cref="AssetVfs.Addon"/>:
        /// the addon dir first, then the install's own <c>addon</c> directory; with
        /// neither, any stale entry is dropped.</summary>
        private void LoadSidecar(string stem, int v)
        {
            // The colour file's name is derived from the variant's .vcf name.
            string sidecar = CarSidecar.NameOf($"{stem}{v}.vcf");
            string user = AddonDir + "/" + sidecar;
            if (Godot.FileAccess.FileExists(user))
                AssetVfs.Addon[sidecar] = Godot.FileAccess.GetFileAsBytes(user);
            else if (_vfs.Install.Resolve("addon", sidecar) is { } p)
                AssetVfs.Addon[sidecar] = System.IO.File.ReadAllBytes(p);
            else
                AssetVfs.Addon.TryRemove(sidecar, out _);
        }

        /// <summary>A car's own paint, or null when it has none.</summary>
        public CarPaint? Colours(int model, int variant)
            => CarPaints.Of(_vfs, Vcf(model, variant));

        /// <summary>Writes a variant under the addon dir, replacing whatever file was
        /// there before.</summary>
        public void SaveVariant(int model, int n, byte[] vcf, string name,
            CarPaint? colours = null, bool setColours = false)
        {
            var m = Models[model];
            // The directory may not exist yet on first save.
            DirAccess.MakeDirRecursiveAbsolute(AddonDir);
            // A file that fails to open is skipped silently, but the in-memory copy is still
            // updated below.
            using (var f = FileAccess.Open($"{AddonDir}/{m.Stem}{n}.vcf", FileAccess.ModeFlags.Write))
                f?.StoreBuffer(vcf);
            AssetVfs.Addon[$"{m.Stem}{n}.vcf"] = vcf;

            // The colours are written beside the .vcf; with none, the old file goes.
            string sidecar = CarSidecar.NameOf($"{m.Stem}{n}.vcf");
            // Without setColours the existing colour file is left as it is.
            if (setColours)
            {
                if (colours != null && !colours.IsNone)
                {
                    byte[] blob = CarSidecar.Write(colours);
                    using (var f = FileAccess.Open($"{AddonDir}/{sidecar}", FileAccess.ModeFlags.Write))
                        f?.StoreBuffer(blob);
                    AssetVfs.Addon[sidecar] = blob;
                }
                else
                {
                    // Removal of a file that is not there is not checked.
                    DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath($"{AddonDir}/{sidecar}"));
                    AssetVfs.Addon.TryRemove(sidecar, out _);
                }
            }

            // n is 1-based; a number one past the list appends, e.g. n = 5 with 4 variants adds
            // the fifth.
            if (n <= m.Variants.Count) m.Variants[n - 1] = name;
            else m.Variants.Add(name);
        }

        /// <summary>Deletes a saved variant (<paramref name="n"/>, 1-based) and closes
        /// the gap (<see cref="VariantFiles.Delete"/>).</summary>
        public VariantFiles.Result DeleteVariant(int model, int n)
        {
            var m = Models[model];
            int count = m.Variants.Count;
            var result = VariantFiles.Delete(ProjectSettings.GlobalizePath(AddonDir),
                m.Stem, m.Base, count, n);
            // Files on disk are renumbered first; memory is only shifted when that succeeded.
            if (result != VariantFiles.Result.Done) return result;
            // Shifts each later variant down one, e.g. deleting 2 of 4 moves 3 to 2 and 4 to 3,
            // matching the renamed files.
            for (int i = n; i < count; i++)
            {
                if (AssetVfs.Addon.TryGetValue(VariantFiles.FileName(m.Stem, i + 1), out var b))
                    AssetVfs.Addon[VariantFiles.FileName(m.Stem, i)] = b;
                if (AssetVfs.Addon.TryGetValue(VariantFiles.Sidecar(m.Stem, i + 1), out var s))
                    AssetVfs.Addon[VariantFiles.Sidecar(m.Stem, i)] = s;
                else
                    AssetVfs.Addon.TryRemove(VariantFiles.Sidecar(m.Stem, i), out _);
            }
            // The old last number now has no file, so its entries go.
            AssetVfs.Addon.TryRemove(VariantFiles.FileName(m.Stem, count), out _);
            AssetVfs.Addon.TryRemove(VariantFiles.Sidecar(m.Stem, count), out _);
            m.Variants.RemoveAt(n - 1);
            return result;
        }

        public string Vcf(int model, int variant)
            => $"{Models[model].Stem}{variant}.vcf";

        /// <summary>The slot a .vcf name points to, when our own tables hold one: shipped
        /// cars and saved variants alike.</summary>
        public (int Model, int Variant)? Find(string vcf)
            => VariantFiles.Find(Models.Select(m => m.Stem).ToList(),
                Models.Select(m => m.Variants.Count).ToList(), vcf);

        /// <summary>The body name of the model whose stem a .vcf name carries, its
        /// trailing digits stripped.</summary>
        public string? MakeModelOf(string vcf)
        {
            // Trailing digits are the variant number, so rover12.vcf yields stem rover.
            string stem = System.IO.Path.GetFileNameWithoutExtension(vcf)
                .TrimEnd('0','1','2','3','4','5','6','7','8','9');
            return Models.FirstOrDefault(m => m.Stem.Equals(stem, StringComparison.OrdinalIgnoreCase))?.MakeModel;
        }

        /// <summary>The body's display name from its .bwd.</summary>
        private static string? MakeModel(Bwd2File vdf) => CarNames.OfBody(vdf);

        /// <summary>The name for a car id or a .vcf: a .vcf's model name, else the
        /// install's own name for the car (<see cref="CarNames"/>), else the trimmed
        /// sent name.</summary>
        public string CarName(string car, string? sent = null)
        {
            // A reserved marker, not a car name.
            if (car == "*mission") return "Mission's own car";
            // A .vcf takes the name of the model its stem belongs to.
            if (car.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) &&
                MakeModelOf(car) is { } m) return m;
            // Only install names are cached; .vcf names are looked up fresh because saved variants
            // can change.
            if (_carNames.TryGetValue(car, out var cached)) return cached;
            if (car.Length > 0 && CarNames.Of(_vfs, car) is { Length: > 0 } name)
                return _carNames[car] = name;
            // An unknown car with no sent name yields an empty string.
            return sent?.Trim() ?? "";
        }

        /// <summary>The part names one car carries, read from the car's .vcf
        /// (<see cref="TripCar.PartNames"/>).</summary>
        public List<string> Parts(int model, int variant, PartsDatabase db)
        {
            // A missing .vcf gives an empty part list rather than an error.
            var vcf = _vfs.TryRead(Vcf(model, variant));
            return vcf == null
                ? new List<string>()
                : TripCar.FromVcf(vcf,
                    n => VehicleFactory.EngineCompId(_vfs, n)).PartNames(db, _vfs.Install.IsNitro);
        }

        /// <summary>The weapon names on one car's hardpoint mounts, in mount order;
        /// empty mounts, missing weapon files and weapons without a name are skipped.</summary>
        public List<string> Weapons(int model, int variant)
        {
            var names = new List<string>();
            var vcf = _vfs.TryRead(Vcf(model, variant));
            if (vcf == null) return names;
            var car = TripCar.FromVcf(vcf);
            // Without the car's body file there are no hardpoints, so no weapons are listed.
            var hps = _vfs.TryRead(car.Vdf) is { } vdf
                ? Hardpoint.Read(new Bwd2File(vdf)) : new List<Hardpoint>();
            foreach (var (_, weapon) in car.Mounts(hps))
            {
                // A mount holding the literal name null is empty.
                if (weapon.Equals("null", StringComparison.OrdinalIgnoreCase) ||
                    _vfs.TryRead(weapon) is not { } cpn) continue;
                var name = new Bwd2File(cpn).DisplayName();
                if (name is { Length: > 0 }) names.Add(name);
            }
            return names;
        }
    }
}
