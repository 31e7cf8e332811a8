using System;
using Godot;
using I76.Formats.Vfs;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Game.World;
using E = I76.Editor;
using Sim = I76.Sim;

namespace I76.Game.Boot;

/// <summary>Dev entry point: boots Vfs-only,
/// loads a demo mission, drops into free-fly. Hosts the cheat console, the editor overlay, and
/// the <see cref="IDevHost"/> that panels reach the world through.</summary>
public partial class Main : Node3D, IDevHost
{
    private MissionBuilder _builder = null!;

    /// <summary>The chosen car's display label ("&lt;Make&gt; (&lt;Variant&gt;)") for a car name Bootstrap
    /// resolved — same lookup the in-match HUD uses; null when unresolvable (the status line just
    /// omits the label).</summary>
    private string CarLabel(string car)
    {
        // Any exception becomes null, so the status line drops the label instead of failing boot.
        try
        {
            var vfs = _builder.Vfs;
            var data = vfs.Install.IsNitro
                ? new MeleeData(vfs, NitroLists.MeleeCars(vfs.Install), "user://nitro/addon", ShellSettings.Load().HiddenContent)
                : new MeleeData(vfs, ShellSettings.Load().HiddenContent);
            var found = data.Find(car);
            if (found is null)
            {
                return null;
            }
            var (mi, vi) = found.Value;
            var m = data.Models[mi];
            // Variant indices from Find are 1-based, so vi 1 maps to Variants[0]; with MakeModel
            // "Foo" and Variants[0] "Bar" the label reads "Foo (Bar)".
            return m.MakeModel + " (" + m.Variants[vi - 1] + ")";
        }
        catch (Exception) { return null; }
    }
}
