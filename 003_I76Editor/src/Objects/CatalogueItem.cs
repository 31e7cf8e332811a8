using System.Numerics;
using System.Text.Json.Serialization;
using Attach = I76.Formats.Assembly.StructureAttach.Attach;

namespace I76.Editor.Objects;

/// <summary>
/// One catalogue row: a model and what the whole vanilla campaign does with it.
/// </summary>
public sealed class CatalogueItem
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to type 2 until a placement says otherwise.
    /// </summary>
    public uint Type { get; set; } = 2;
    // Every type a placed copy of it was
    public uint[] TypesSeen { get; set; } = [];
    public string Definition { get; set; } = "";
    public ObjectCategory Category { get; set; }
    public int Placed { get; set; }
    public int Maps { get; set; }
    // Where it stood, for the tooltip's one line
    public bool InMelee { get; set; }
    public bool InCampaign { get; set; }
    // In no stock map at all
    public bool NotInStockMaps { get; set; }
    // Placed only by the Nitro Pack's maps
    public bool NitroMapsOnly { get; set; }
    // A passage through the model along z, at x, from z0 to z1
    public float TunnelX { get; set; }
    public float TunnelZ0 { get; set; }
    public float TunnelZ1 { get; set; }
    public float TunnelWidth { get; set; }
    /// <summary>
    /// A tunnel exists only where its z1 lies past its z0; equal or reversed ends mean none.
    /// </summary>
    public bool IsTunnel => TunnelZ1 > TunnelZ0;
    public MarkerKind Marker { get; set; }
    /// <summary>Where the item stands in its catalogue's list, as the editor's scripts name it.</summary>
    [JsonIgnore] public int CatalogueIndex { get; set; }

    public float MinX { get; set; }
    public float MinY { get; set; }
    public float MinZ { get; set; }
    public float MaxX { get; set; }
    public float MaxY { get; set; }
    public float MaxZ { get; set; }
    // Where the model can be joined; null when they could not be read
    [JsonIgnore] public IReadOnlyList<Attach>? Ends { get; set; }

    // The two ends a road joins: the model's own two where it has them, else the tunnel's ends, else
    // the middle of the footprint's two z ends, as wide as the footprint.
    public IReadOnlyList<Attach> DeckEnds()
    {
        // The model's own ends are used only when exactly two were read.
        if (Ends is { Count: 2 } e) return e;
        if (IsTunnel)
            return new[]
            {
                new Attach(new Vector3(TunnelX, 0, TunnelZ0), new Vector2(0, -1), TunnelWidth, true),
                new Attach(new Vector3(TunnelX, 0, TunnelZ1), new Vector2(0, 1), TunnelWidth, false),
            };
        // Fallback: ends at the footprint's middle x on its two z faces, one facing -z and one +z;
        // a box from x -4 to 6 gives ends at x 1, 10 wide.
        float x = (MinX + MaxX) / 2;
        return new[]
        {
            new Attach(new Vector3(x, 0, MinZ), new Vector2(0, -1), MaxX - MinX, true),
            new Attach(new Vector3(x, 0, MaxZ), new Vector2(0, 1), MaxX - MinX, false),
        };
    }
    [JsonIgnore] public Vector3 Min => new(MinX, MinY, MinZ);
    [JsonIgnore] public Vector3 Max => new(MaxX, MaxY, MaxZ);
    public float Width => MaxX - MinX;
    public float Depth => MaxZ - MinZ;
    public float Height => MaxY - MinY;
    public float Area => Width * Depth;
    public bool CarriesRoad => Category == ObjectCategory.Structures;
    /// <summary>
    /// A tunnel lets a road through, so only a solid structure cuts one.
    /// </summary>
    public bool CutsRoad => CarriesRoad && !IsTunnel;
    public bool NeedsScript => Category == ObjectCategory.Scripted;
    public bool AxisAligned => Type == 12;
    /// <summary>
    /// Markers get no bible description and show their kind instead.
    /// </summary>
    [JsonIgnore] public string? Description => Marker == MarkerKind.None ? AssetBible.Describe(Name) : null;
    [JsonIgnore] public string Title => Description ?? Label;

    // The name shown for it: a marker's kind, else its model name in capitals
    public string Label => Marker switch
    {
        MarkerKind.Spawn => "SPAWN",
        MarkerKind.Regen => "REGEN",
        MarkerKind.Checkpoint => "CHECKPOINT",
        MarkerKind.Flag => Name.ToUpperInvariant().Replace("A1FLAG", "FLAG "),
        _ => Name.ToUpperInvariant(),
    };

    public string Tooltip()
    {
        if (Marker != MarkerKind.None) return Label;
        // The first matching case wins: a scripted model is shown as needing a script even if it
        // is also in no stock map.
        var cat = Category == ObjectCategory.Scripted ? "needs a mission script"
                : NotInStockMaps ? "not in any stock map"
                : NitroMapsOnly ? "placed by the Nitro Pack's maps only"
                : InMelee ? "used by melee maps"
                : "campaign missions only";
        // The bible's description on a line of its own, where it has one
        var top = Description is { } d ? d + "\n" : "";
        // Models not placed in the stock campaign have no placement counts worth showing, so only
        // the type is given.
        var line2 = NotInStockMaps || NitroMapsOnly
            ? $"type {Type:x}"
            : $"type {Type:x}, placed {Placed} times in {Maps} maps";
        // Sizes are in one decimal at most, e.g. 12.25 shows as 12.2 or 12.3 by rounding and 4.0
        // shows as 4.
        return $"{top}{Name.ToUpperInvariant()}\n{Width:0.#} x {Depth:0.#} m, {Height:0.#} m high\n{line2}\n{cat}";
    }
}
