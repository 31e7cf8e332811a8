namespace I76.Net;

public sealed record LobbyMember(byte Id, string Name, string Car, bool Ready);

/// <param name="Host">
/// <see cref="NoHost"/> while nobody is in charge.
/// </param>
/// <param name="OwnCar">What this player's car <em>is</em>, rather than a
/// reconstruction from the roster's <see cref="LobbyMember.Car"/>, which is
/// reporting data only.
/// </param>
public sealed record LobbyState(string Mission, byte Max, byte You, byte Host, byte AutoMin,
	IReadOnlyList<LobbyMember> Members, string OwnCar = "")
{
	public const byte NoHost = 255;

	public bool IsHost => You == Host;
	public LobbyMember? Me => Members.FirstOrDefault(m => m.Id == You);

	public void Write(NetWriter w)
	{
		// Field order here must match Read exactly, which starts after the type byte has been
		// consumed.
		w.U8((byte)MsgType.Lobby);
		w.Str(Mission); w.U8(Max); w.U8(You); w.U8(Host); w.U8(AutoMin);
		// The count is written as a single byte; Read rejects anything over 8.
		w.U8((byte)Members.Count);
		foreach (var m in Members) { w.U8(m.Id); w.Str(m.Name); w.Str(m.Car); w.Bool(m.Ready); }
		w.Str(OwnCar);
	}

	public static LobbyState Read(ref NetReader r)
	{
		var mission = r.Str();
		var max = r.U8();
		var you = r.U8();
		var host = r.U8();
		var autoMin = r.U8();
		var n = r.U8();
		// Guards against a corrupt or hostile count before allocating the member list.
		if (n > 8) throw new WireException($"lobby of {n}");
		var members = new List<LobbyMember>(n);
		for (var i = 0; i < n; i++) members.Add(new(r.U8(), r.Str(), r.Str(), r.Bool()));
		// OwnCar comes last, after the roster.
		return new(mission, max, you, host, autoMin, members, r.Str());
	}
}

/// <param name="Paint">Optional; null goes out as an empty blob.</param>
public sealed record LobbySet(bool Ready, string Car, byte[] Config, byte[]? Paint = null)
{
	public void Write(NetWriter w)
	{
		w.U8((byte)MsgType.LobbySet);
		// Paint is always written, so Read always gets a blob; a null Paint comes back as an empty
		// array rather than null.
		w.Bool(Ready); w.Str(Car); w.BlobU16(Config); w.BlobU16(Paint ?? []);
	}

	public static LobbySet Read(ref NetReader r)
		=> new(r.Bool(), r.Str(), r.BlobU16(), r.BlobU16());
}
