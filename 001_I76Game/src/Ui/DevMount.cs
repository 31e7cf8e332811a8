using System.Collections.Generic;

namespace I76.Game.Ui;

/// <summary>One designer-editable mount (an armour panel, a weapon, a utility or a module).</summary>
public sealed record DevMount(uint Hardpoint, string Label, string Current, IReadOnlyList<(string Component, string Name)> Options);
