using System.Collections.Generic;
using System.Linq;
using Godot;

namespace I76.Game.Shell;

/// <summary>
/// Names the microphone choices for the communications window. PulseAudio's raw source names are
/// replaced by the desktop's own description where there is one, and tidied otherwise.
/// </summary>
public static class MicNames
{
    private static Dictionary<string, string>? _descriptions;

    /// <summary>
    /// The combo's items: an empty string first (mic off), then <c>Default</c>, then every other
    /// non-empty device in the order Godot listed them.
    /// </summary>
    public static List<string> Choices(IEnumerable<string> devices)
    {
        // Index 0 is the empty "mic off" item and index 1 is always Default, so a device list that
        // also has "Default" doesn't add it twice.
        var items = new List<string> { "", "Default" };
        foreach (string d in devices)
            if (d != "Default" && d.Length > 0)
                items.Add(d);
        return items;
    }

    /// <summary>Whether a choice names an input at all — the empty one doesn't.</summary>
    public static bool OpensInput(string device) => device.Length > 0;

    /// <summary>The combo's display line for a recorded device name: the empty item is "None", a device
    /// the desktop describes gets that description, and every other is <see cref="Tidy"/>ed.</summary>
    public static string Of(string device)
    {
        if (device.Length == 0) return "None";
        return Descriptions().TryGetValue(device, out string? d) && d.Length > 0 ? d : Tidy(device);
    }

    /// <summary>
    /// A recorded device name made presentable: PulseAudio's <c>alsa_input.</c> / <c>alsa_output.</c> /
    /// <c>bluez_input.</c> / <c>bluez_source.</c> / <c>bluez_output.</c> prefix comes off, a lowercase
    /// suffix after the last dot becomes a bracketed tag (none for <c>analog-stereo</c> and
    /// <c>mono-fallback</c>), a card on <c>pci-</c> / <c>platform-</c> is <c>Built-in audio</c>, and
    /// otherwise the <c>usb-</c> / <c>bluetooth-</c> bus tag and trailing instance digits come off.
    /// </summary>
    public static string Tidy(string name)
    {
        foreach (var p in new[] { "alsa_input.", "alsa_output.", "bluez_input.", "bluez_source.", "bluez_output." })
        {
            if (name.StartsWith(p, System.StringComparison.Ordinal)) { name = name[p.Length..]; break; }
        }

        string tag = "";
        int dot = name.LastIndexOf('.');
        // Only an all-lowercase suffix with at least one letter counts as a tag, so "card.1" keeps
        // its digits and "x.analog-stereo" gives tag "analog stereo". A leading dot (dot 0) is
        // never split.
        if (dot > 0 && name[(dot + 1)..] is { Length: > 0 } suffix &&
            suffix.All(ch => char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch) || ch == '-') &&
            suffix.Any(char.IsAsciiLetterLower))
        {
            tag = suffix.Replace('-', ' ');
            name = name[..dot];
        }

        if (name.StartsWith("pci-", System.StringComparison.Ordinal) || name.StartsWith("platform-", System.StringComparison.Ordinal))
            name = "Built-in audio";
        else
        {
            foreach (var p in new[] { "usb-", "bluetooth-" })
                if (name.StartsWith(p, System.StringComparison.Ordinal)) { name = name[p.Length..]; break; }
            // Drops a trailing "-N" instance number: "Mic_Pro-00" becomes "Mic Pro"; a name ending
            // in "-" also loses the dash, since an empty tail counts as all digits.
            if (name.LastIndexOf('-') is > 0 and int d && name[(d + 1)..].All(char.IsAsciiDigit))
                name = name[..d];
            name = name.Replace('_', ' ').Trim();
        }

        // Example: "alsa_input.usb-Mic_Pro-00.mono-fallback" ends as "Mic Pro", and
        // "…pci-0000.analog-surround" as "Built-in audio (analog surround)".
        return tag.Length == 0 || tag is "analog stereo" or "mono fallback" ? name : $"{name} ({tag})";
    }

    /// <summary>Godot's device name → the desktop's own description of the same PulseAudio source,
    /// read once from <c>pactl</c> on Linux.</summary>
    private static Dictionary<string, string> Descriptions()
    {
        // Cached after the first call, including an empty result when pactl fails, so pactl runs
        // at most once per process.
        if (_descriptions != null) return _descriptions;
        _descriptions = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // Elsewhere the map stays empty, so every name falls back to Tidy.
        if (Godot.OS.GetName() != "Linux") return _descriptions;
        try
        {
            var output = new Godot.Collections.Array();
            if (Godot.OS.Execute("pactl", ["list", "sources"], output, false, false) != 0 ||
                output.Count == 0) return _descriptions;
            string? name = null;
            // pactl prints a Name: line before each source's Description:, so a description is
            // paired with the most recent name and the name is cleared afterwards; a Description:
            // with no pending name is ignored.
            foreach (var line in output[0].AsString().Split('\n'))
            {
                string t = line.Trim();
                if (t.StartsWith("Name:", System.StringComparison.Ordinal)) name = t[5..].Trim();
                else if (t.StartsWith("Description:", System.StringComparison.Ordinal) && name != null)
                {
                    _descriptions[name] = t[12..].Trim();
                    name = null;
                }
            }
        }
        catch (System.Exception) { }
        return _descriptions;
    }
}
