using System.Globalization;
using System.Text;

namespace I76.Formats.Vegetation;

/// <summary>One production of a grammar: the predecessor symbol, its weight among the alternatives for that symbol,
/// and the successor string.</summary>
public sealed record Production(char Predecessor, float Weight, string Successor);

/// <summary>An L-system grammar — an axiom string plus weighted PRODUCTION RULES, the finishing rule applied last.</summary>
/// <remarks>Stochastic: the alternatives for one predecessor are chosen by weight. Context-free: a symbol is rewritten
/// without regard to its neighbours.</remarks>
public sealed class LSystem
{
    /// <summary>The axiom — the string derivation starts from.</summary>
    public required string Axiom { get; init; }

    private readonly Dictionary<char, Production[]> _rules = [];
    /// <summary>Every production, grouped under its predecessor in declaration order.</summary>
    public IEnumerable<Production> Productions { init { foreach (var g in value.GroupBy(p => p.Predecessor)) _rules[g.Key] = [.. g]; } }

    /// <summary>The FINISHING rule: after rewriting, each matching symbol without parameters is replaced by its
    /// string. Empty, the rewritten string is returned untouched.</summary>
    public Dictionary<char, string> Finish { get; init; } = [];

    /// <summary>Rewrite the axiom and return the finished string WITHOUT drawing it — each stochastic production
    /// drawn in string order from the caller's <paramref name="rng"/>; rewriting stops early once the string reaches
    /// <paramref name="maxLength"/>.</summary>
    public string Rewrite(int iterations, ref VegRng rng, int maxLength = 40000)
    {
        var s = Axiom;
        // The length cap is checked before each step, so the result can still exceed maxLength by
        // one step's growth.
        for (int i = 0; i < iterations && s.Length < maxLength; i++) s = Step(s, ref rng);
        if (Finish.Count == 0) return s;
        var sb = new StringBuilder(s.Length * 2);
        // A parameterised symbol is never finished and is written back verbatim with its
        // parameters.
        foreach (var (sym, par) in Tokens(s))
            if (par == null && Finish.TryGetValue(sym, out var repl)) sb.Append(repl);
            else Append(sb, sym, par);
        return sb.ToString();
    }

    private string Step(string s, ref VegRng rng)
    {
        // Every symbol is rewritten in parallel from the old string, as L-systems require; rules
        // never see their own output within a step.
        var sb = new StringBuilder(s.Length * 3);
        foreach (var (sym, par) in Tokens(s))
        {
            if (par == null && _rules.TryGetValue(sym, out var alts)) sb.Append(Choose(alts, ref rng).Successor);
            else Append(sb, sym, par); // no rule (or the symbol carries its own parameters): verbatim
        }
        return sb.ToString();
    }

    /// <summary>One stochastic draw: the alternatives weighted by their weights.</summary>
    private static Production Choose(Production[] alts, ref VegRng rng)
    {
        // A single alternative uses no draw, so adding a second alternative shifts every later
        // random draw.
        if (alts.Length == 1) return alts[0];
        float total = 0;
        foreach (var a in alts) total += a.Weight;
        float pick = rng.Float() * total;
        foreach (var a in alts) { pick -= a.Weight; if (pick < 0) return a; }
        // Reached only through float rounding or non-positive weights; the last alternative takes
        // it.
        return alts[^1];
    }

    private static void Append(StringBuilder sb, char sym, string? par)
    {
        sb.Append(sym);
        if (par != null) sb.Append('(').Append(par).Append(')');
    }

    /// <summary>Split a string into its symbols with their raw (still-unsubstituted) parameter text; whitespace
    /// between symbols is skipped.</summary>
    public static IEnumerable<(char Sym, string? Par)> Tokens(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            var sym = s[i];
            if (char.IsWhiteSpace(sym)) continue;
            if (i + 1 < s.Length && s[i + 1] == '(')
            {
                // Parameters cannot nest, because the first ')' closes them.
                var close = s.IndexOf(')', i + 2);
                if (close < 0) throw new FormatException($"unclosed parameter at {i} in an L-system string");
                yield return (sym, s[(i + 2)..close]);
                // Parsing resumes after the ')', skipping the parameter text.
                i = close;
            }
            else yield return (sym, null);
        }
    }

    /// <summary>A call's argument read as a number (invariant culture).</summary>
    public static float? Number(string? p) => p == null ? null : float.Parse(p, CultureInfo.InvariantCulture);

    /// <summary>A one-float command, written as "x(.64)" or "V(43.4)".</summary>
    public static string Cmd(char c, float v) => c + "(" + v.ToString("0.###", CultureInfo.InvariantCulture) + ")";
}
