namespace I76.Game.Boot;

/// <summary>The rendering driver the settings pick for the next start (see <see cref="StartupSettings"/>).</summary>
public enum RendererChoice
{
    Auto,
    Vulkan,
    D3D12,
    OpenGL,
}
