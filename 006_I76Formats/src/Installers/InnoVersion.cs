using System.Text.RegularExpressions;

namespace I76.Formats.Installers;

/// <summary>An Inno Setup release, from its identity line, for choosing a record layout.</summary>
public readonly record struct InnoVersion(int A, int B, int C, int D = 0, bool Unicode = false) : IComparable<InnoVersion>
{
    /// <summary>The compiler version as a single number for comparisons.</summary>
    public uint Value => (uint)(A << 24 | B << 16 | C << 8 | D);

    /// <summary>Orders releases by <see cref="Value"/>.</summary>
    public int CompareTo(InnoVersion o) => Value.CompareTo(o.Value);
    public static bool operator >=(InnoVersion x, InnoVersion y) => x.Value >= y.Value;
    public static bool operator <=(InnoVersion x, InnoVersion y) => x.Value <= y.Value;
    public static bool operator >(InnoVersion x, InnoVersion y) => x.Value > y.Value;
    public static bool operator <(InnoVersion x, InnoVersion y) => x.Value < y.Value;

    public static InnoVersion V(int a, int b, int c, int d = 0) => new(a, b, c, d, false);
    public static readonly InnoVersion Oldest = V(5, 0, 0);
    public static readonly InnoVersion Newest = V(6, 4, 0, 1);

    public override string ToString() => $"{A}.{B}.{C}{(D != 0 ? $".{D}" : "")}{(Unicode ? " (unicode)" : "")}";

    /// <summary>
    /// The highest <c>(x.y.z[.w])</c> version named in an identity string; the build is Unicode
    /// from 6.3 on, or when the string is marked <c>(u)</c>.
    /// </summary>
    public static InnoVersion? Parse(string id)
    {
        if (!id.Contains("Inno Setup")) return null;
        InnoVersion? best = null;
        foreach (Match m in Regex.Matches(id, @"\((\d+)\.(\d+)\.(\d+)(?:a)?(?:\.(\d+))?\)"))
        {
            var v = V(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value),
                m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0);
            // An id can name several versions; the highest one wins.
            if (best is null || v > best.Value) best = v;
        }
        if (best is not { } b) return null;
        // From 6.3 every build is Unicode, so the "(u)" mark is checked only for older versions.
        bool u = b >= V(6, 3, 0, 0) || id.Contains("(u)") || id.Contains("(U)");
        return b with { Unicode = u };
    }
}
