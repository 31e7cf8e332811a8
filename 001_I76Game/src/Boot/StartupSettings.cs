using System;
using System.IO;
using Godot;
using FileAccess = Godot.FileAccess;

namespace I76.Game.Boot;

/// <summary>Settings the picker writes to user://log_settings.cfg, which is read as an override the next time the
/// game starts (after res://project.godot). The override ADDS to the project file, it does not replace it, so
/// [rendering] and [audio] keys absent from it keep the values from project.godot.</summary>
public static class StartupSettings
{
    public const string OverridePath = "user://log_settings.cfg";

    /// <summary>Whether this build offers the Direct3D 12 driver at all: only on Windows.</summary>
    public static bool D3D12Offered => OS.GetName() == "Windows";

    /// <summary>
    /// Writing text that comes out empty deletes the override file, so project.godot alone applies
    /// at the next start.
    /// </summary>
    public static void Write(bool log, RendererChoice renderer, bool micInput = false)
    {
        string path = ProjectSettings.GlobalizePath(OverridePath);
        // Auto resolves to whatever AutoPick chooses on this machine.
        if (renderer == RendererChoice.Auto) renderer = AutoPick(OS.GetName(), RenderingServer.GetVideoAdapterVendor());
        string text = Text(log, renderer, D3D12Offered, micInput);

        try
        {
            if (text.Length == 0)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // A failed save only logs, and the game keeps running on the current settings.
            GD.PrintErr("startup settings not saved: " + e.Message);
        }
    }

    /// <summary>The driver Auto runs with: Direct3D 12 on an AMD card on Windows, otherwise Auto itself, which
    /// writes no driver override.</summary>
    public static RendererChoice AutoPick(string os, string gpuVendor) =>
        os == "Windows" && IsAmd(gpuVendor) ? RendererChoice.D3D12 : RendererChoice.Auto;

    /// <summary>RenderingServer.GetVideoAdapterVendor on an AMD card: a plain "AMD", "AMD ...", or
    /// "Advanced Micro Devices, Inc."/"ATI Technologies ...". Every other vendor falls through to Auto.</summary>
    public static bool IsAmd(string gpuVendor) =>
        gpuVendor is { } v && (v.Trim().Equals("AMD", System.StringComparison.OrdinalIgnoreCase)
            || v.StartsWith("AMD ", System.StringComparison.OrdinalIgnoreCase)
            || v.Contains("ATI Technologies", System.StringComparison.OrdinalIgnoreCase)
            || v.Contains("Advanced Micro Devices", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes whatever Auto resolves to on this machine, when the choice is Auto and Auto picks a driver
    /// here, unless the file already holds exactly that text. Returns whether it wrote something; the pick never
    /// changes anything this run, the file is only read at the next start.</summary>
    public static bool PickAtStart(bool log, RendererChoice renderer, bool micInput = false)
    {
        RendererChoice pick = AutoPick(OS.GetName(), RenderingServer.GetVideoAdapterVendor());
        // Nothing is written unless the choice is Auto and the machine resolves it to a concrete
        // driver.
        if (renderer != RendererChoice.Auto || pick == RendererChoice.Auto) return false;
        string path = ProjectSettings.GlobalizePath(OverridePath);
        string text = Text(log, pick, D3D12Offered, micInput);
        // A matching file means the pick was already written, which keeps a rewrite and a log line
        // from happening on every start.
        try { if (File.Exists(path) && File.ReadAllText(path) == text) return false; }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
        // Write gets Auto, not pick, and resolves it again itself. The vendor reads the same both
        // times, so the text it writes equals the text compared above.
        Write(log, renderer, micInput);
        GD.Print("renderer: Auto picks " + Label(pick) + " on this machine from the next start");
        return true;
    }

    /// <summary>The label for a running driver's name, spelled as the picker's matching choice.</summary>
    public static string DriverLabel(string driver) => driver switch
    {
        "vulkan" => Label(RendererChoice.Vulkan),
        "d3d12" => Label(RendererChoice.D3D12),
        "opengl3" or "opengl3_es" or "opengl3_angle" => Label(RendererChoice.OpenGL),
        "metal" => "Metal",          // not a picker choice
        _ => driver,                 // anything else, spelled as itself
    };

    /// <summary>The picker rows' text: the choice's own name.</summary>
    public static string Label(RendererChoice r) => r.ToString();

    /// <summary>The picker's Driver row text: the choice's own word normally, and when set to Auto with a running
    /// driver known it names that driver ("Auto (Vulkan)"). A D3D12 choice on a build that does not offer it
    /// reads as Auto.</summary>
    public static string RowText(RendererChoice choice, bool d3d12Offered, string runningDriver)
    {
        if (choice == RendererChoice.D3D12 && !d3d12Offered) choice = RendererChoice.Auto;
        // An empty runningDriver shows the bare "Auto".
        return choice == RendererChoice.Auto && runningDriver.Length > 0
            ? "Auto (" + DriverLabel(runningDriver) + ")"
            : Label(choice);
    }

    public static string Text(bool log, RendererChoice renderer, bool d3d12Offered, bool micInput = false)
    {
        string text = "";
        // Sections are separated by blank lines. The .pc key is set too so the per-platform value
        // cannot turn file logging back off.
        if (log) text += "[debug]\n\nfile_logging/enable_file_logging=true\n" + "file_logging/enable_file_logging.pc=true\n" + "file_logging/max_log_files=3\n\n";
        // Without this, a D3D12 choice would write a driver this build has no use for.
        if (renderer == RendererChoice.D3D12 && !d3d12Offered) renderer = RendererChoice.Auto;  // not offered on this build
        switch (renderer)
        {
            case RendererChoice.Vulkan:
                text += "[rendering]\n\nrenderer/rendering_method=\"forward_plus\"\nrendering_device/driver.windows=\"vulkan\"\n" +
                        "rendering_device/driver.linuxbsd=\"vulkan\"\n";
                break;
            case RendererChoice.D3D12:
                text += "[rendering]\n\nrenderer/rendering_method=\"forward_plus\"\nrendering_device/driver.windows=\"d3d12\"\n";
                break;
            case RendererChoice.OpenGL:
                text += "[rendering]\n\nrenderer/rendering_method=\"gl_compatibility\"\nrenderer/rendering_method.mobile=\"gl_compatibility\"\ngl_compatibility/driver=\"opengl3\"\n";
                break;
        }
        // The blank line goes in only when a section came before, so a mic-only file starts
        // directly with [audio].
        if (micInput) text += (text.Length > 0 ? "\n" : "") + "[audio]\n\ndriver/enable_input=true\n";
        return text;
    }
}
