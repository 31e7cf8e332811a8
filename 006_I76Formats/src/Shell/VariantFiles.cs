namespace I76.Formats.Shell;

/// <summary>
/// A car model's saved variants on disk: <c>{stem}{n}.vcf</c> with its paint sidecar beside it,
/// numbered from 1, the first ones the stock set.
/// </summary>
public static class VariantFiles
{
    public enum Result { Done, Stock, Missing, Failed }

    public static string FileName(string stem, int n) => $"{stem}{n}.vcf";
    public static string Sidecar(string stem, int n) => Imaging.CarSidecar.NameOf(FileName(stem, n));

    /// <summary>
    /// Deletes saved variant <paramref name="n"/> (1-based) of <paramref name="count"/> and renames
    /// every later one down a number, sidecars alike. Stock variants (the first
    /// <paramref name="stock"/>) are kept.
    /// </summary>
    public static Result Delete(string dir, string stem, int stock, int count, int n)
    {
        if (n <= stock) return Result.Stock;
        string Path(string name) => System.IO.Path.Combine(dir, name);
        if (n > count || !File.Exists(Path(FileName(stem, n)))) return Result.Missing;
        try
        {
            File.Delete(Path(FileName(stem, n)));
            if (File.Exists(Path(Sidecar(stem, n)))) File.Delete(Path(Sidecar(stem, n)));
            for (int i = n + 1; i <= count; i++)
            {
                if (File.Exists(Path(FileName(stem, i)))) File.Move(Path(FileName(stem, i)), Path(FileName(stem, i - 1)));
                if (File.Exists(Path(Sidecar(stem, i)))) File.Move(Path(Sidecar(stem, i)), Path(Sidecar(stem, i - 1)));
            }
            return Result.Done;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Result.Failed; }
    }

    /// <summary>The variant a picker showed once variant <paramref name="deleted"/> has gone and
    /// <paramref name="left"/> remain: later ones move down one, and the pick stays in 1..left.</summary>
    public static int Remap(int current, int deleted, int left) =>
        Math.Clamp(current > deleted ? current - 1 : current, 1, Math.Max(left, 1));

    /// <summary>The model and variant a .vcf name stands for, among models with these stems and
    /// variant counts; null when none holds it.</summary>
    public static (int Model, int Variant)? Find(IReadOnlyList<string> stems, IReadOnlyList<int> counts, string vcf)
    {
        string name = System.IO.Path.GetFileNameWithoutExtension(vcf);
        for (int m = 0; m < stems.Count; m++)
            if (name.Length > stems[m].Length && name.StartsWith(stems[m], StringComparison.OrdinalIgnoreCase)
                && int.TryParse(name.AsSpan(stems[m].Length), out int v) && v >= 1 && v <= counts[m])
                return (m, v);
        return null;
    }
}
