/*
 * An idle shell screen: its tick does nothing, and Escape never opens the options.
 */
using Godot;
namespace I76.Game.Shell;
public sealed class HostScreen:ShellScreen
{
public override bool EscapeOpensOptions=>false;
public override void Tick(){}
}
