namespace I76.Editor.Roads;

using I76.Formats.Mission.Edit;

/// <summary>
/// The one place a terrain WRITE becomes reconstructible: it
/// applies each change to the document and records the per-sample diff —
/// old raw beside new — lazily, so samples a stroke only passes over cost
/// nothing.  One commit model, shared so the sculpt brushes
/// and the road conform leave one and the same kind of evidence behind.
/// </summary>
public sealed class HeightRecorder
{
	/// <summary>
	/// All reads and writes go through this document; the recorder's diff is only valid when
	/// nothing else writes these samples.
	/// </summary>
	private IMapDocument _doc;
	// tile → flat cell index → (before raw, after raw).
	private readonly Dictionary<int, SortedDictionary<int, (ushort Before, ushort After)>> _tiles;
	private SampleRect? _rect;

	public HeightRecorder(IMapDocument doc) { _doc = doc; _tiles = new(); }

	public SampleRect? Rect => _rect;
	public int Count => _tiles.Values.Sum(t => t.Count);

	/// <summary>Write sample (sx,sz)'s HGT byte — the document shifts it D<<2
	/// exactly as ConformTerrain's `samples[] = (ushort)raw` rule says —
	/// recording the diff against whatever the tile holds first.</summary>
	public void Set(int sx, int sz, int raw)
	{
		// Samples outside every tile are ignored and leave no record.
		if (!_doc.Locate(sx, sz, out int t, out int o)) { return; }
		ushort before = _doc.GetSample(t, o);
		_doc.SetHeight(sx, sz, raw);
		// The stored value is read back after the write instead of computed, so the record holds
		// what the document actually keeps.
		ushort after = _doc.GetSample(t, o);
		if (!_tiles.TryGetValue(t, out var cells)) { _tiles[t] = cells = new(); }
		// A repeat write keeps the first before-value, so a whole stroke reverts to the sample as
		// it was before the stroke began.
		cells[o] = cells.TryGetValue(o, out var p) ? (p.Before, after) : (before, after);
		var r = new SampleRect(sx, sz, sx, sz);
		_rect = _rect is { } u ? u.Union(r) : r;
	}

	/// <summary>Overwrite sample (sx,sz)'s ROAD NIBBLE only — the surface a road
	/// tool stamps — leaving the height bits and the sample's stratum byte (cast
	/// through) exactly as they are.  The same
	/// reconstructibility Set's height write has, through the
	/// sample's high nibble in place of its height.</summary>
	public void SetNibble(int sx, int sz, int nibble)
	{
		if (!_doc.Locate(sx, sz, out int t, out int o)) { return; }
		ushort before = _doc.GetSample(t, o);
		// Only bits 12-15 change; nibble 6 on 0x3ABC gives 0x6ABC, and nibble values above 15 are
		// masked to their low four bits.
		ushort after = (ushort)((before & 0x0FFF) | ((nibble & 0xF) << 12));
		// An unchanged sample is not recorded and does not grow the rect.
		if (after == before) { return; }
		_doc.SetSample(t, o, after);
		if (!_tiles.TryGetValue(t, out var cells)) { _tiles[t] = cells = new(); }
		cells[o] = cells.TryGetValue(o, out var p) ? (p.Before, after) : (before, after);
		var r = new SampleRect(sx, sz, sx, sz);
		_rect = _rect is { } u ? u.Union(r) : r;
	}

	public Dictionary<int, TileDelta> Tiles()
	{
		var res = new Dictionary<int, TileDelta>();
		foreach (var (t, cells) in _tiles)
		{
			// Samples a stroke moved and then returned to their first value are dropped, and a
			// tile left with none is omitted.
			var changed = cells.Where(kv => kv.Value.Before != kv.Value.After).ToArray();
			if (changed.Length == 0) { continue; }
			res[t] = new TileDelta(
				changed.Select(kv => kv.Key).ToArray(),
				changed.Select(kv => kv.Value.Before).ToArray(),
				changed.Select(kv => kv.Value.After).ToArray());
		}
		return res;
	}
}
