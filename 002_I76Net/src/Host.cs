using System.Net;
using LiteNetLib;
using I76.Sim.Session;
namespace I76.Net;

/// <summary>
/// What a peer tells the others about itself as a possible host: whether it
/// can host, on which port, and up to five of its local addresses.
/// </summary>
public sealed record HostCandidate(bool CanHost, ushort Port, IReadOnlyList<IPAddress> Local)
{
	public void Write(NetWriter w)
	{
		w.U8((byte)MsgType.HostCandidate);
		w.Bool(CanHost);
		w.U16(Port);
		// The count byte is capped at five to match Read, which rejects more than five as
		// malformed.
		w.U8((byte)Math.Min(Local.Count, 5));
		// Each address goes out as four bytes, since Read always takes exactly four per address.
		foreach (var a in Local.Take(5)) w.Bytes(a.MapToIPv4().GetAddressBytes());
	}

	public static HostCandidate Read(ref NetReader r)
	{
		bool can = r.Bool();
		ushort port = r.U16();
		int n = r.U8();
		// More than five addresses means a malformed message; the list is never allocated for it.
		if (n > 5) throw new WireException($"{n} addresses");
		var local = new List<IPAddress>(n);
		for (int i = 0; i < n; i++) local.Add(new IPAddress(r.Bytes(4)));
		return new(can, port, local);
	}
}

/// <summary>
/// Who takes over when the host leaves: the successor's slot and name, where
/// it can be reached, the game's token, the seat's token, and the old host's
/// name.
/// </summary>
public sealed record SuccessorInfo(byte Slot, string Name, IReadOnlyList<IPEndPoint> Endpoints,
	ulong GameToken, ulong SeatToken, string HostName)
{
	/// <summary>
	/// A slot value that marks no successor chosen.
	/// </summary>
	public const byte Nobody = 255;

	public void Write(NetWriter w)
	{
		w.U8((byte)MsgType.Successor);
		w.U8(Slot);
		w.Str(Name);
		HostMigration.WriteEndpoints(w, Endpoints);
		HostMigration.WriteU64(w, GameToken);
		HostMigration.WriteU64(w, SeatToken);
		w.Str(HostName);
	}

	/// <summary>
	/// Arguments are evaluated left to right, so the fields come off the wire in the order Write
	/// put them.
	/// </summary>
	public static SuccessorInfo Read(ref NetReader r) => new(r.U8(), r.Str(), HostMigration.ReadEndpoints(ref r),
		HostMigration.ReadU64(ref r), HostMigration.ReadU64(ref r), r.Str());
}
