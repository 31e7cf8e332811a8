/*
 * Map contract for the editor: heights by sample coordinate or by tile and offset, a change event
 * carrying a SampleRect, and saving.
 */
using I76.Formats.Mission;

namespace I76.Editor;

/// <summary>The whole map, for the editing pipeline.</summary>
public interface IMapDocument
{
    string Name { get; }
    string? BaseMission { get; }
    TerrainTiles Tiles { get; }

    bool Has(int sx, int sz);
    int GetHeight(int sx, int sz);
    void SetHeight(int sx, int sz, int raw);
    /// <summary>
    /// Maps a sample coordinate to the tile and offset that GetSample and SetSample take.
    /// </summary>
    bool Locate(int sx, int sz, out int tile, out int offset);
    ushort GetSample(int tile, int offset);
    void SetSample(int tile, int offset, ushort value);

    event Action<SampleRect>? Changed;
    bool Modified { get; }
    string? SourcePath { get; }
    bool NeedsSaveAs { get; }
    IReadOnlyList<string> Save(string? newName = null, string? displayName = null);
}
