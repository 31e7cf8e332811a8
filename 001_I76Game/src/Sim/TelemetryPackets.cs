/*
 * Encodes one simulation frame into a caller-supplied byte span in one of three little-endian
 * layouts and returns how many bytes were written. Write picks the layout and ParseFormat maps a
 * text name to it. The shared helpers F and V write floats at byte offsets, ToLfs swaps Y and Z,
 * and Attitude derives heading, pitch and roll from the rotation rows. The caller must size the
 * span: up to MaxSize for the extended frame, or the fixed size plus 4 when an id is appended.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using System.Numerics;
using I76.Sim.Math;

namespace I76.Game.Sim
{
    /// <summary>
    /// Encodes one physics frame onto the wire. All formats are little-endian:
    /// the extended I26T frame with events, OutSim and OutGauge.
    /// </summary>
    public static class TelemetryPackets
    {
        public const ushort Version = 1;
        public const int FrameSize = 176;
        public const int EventSize = 24;
        public const int MaxEvents = 32;
        /// <summary>
        /// This is the buffer size WriteI26 needs when the full event count is passed, since events
        /// beyond the cap are dropped.
        /// </summary>
        public const int MaxSize = FrameSize + MaxEvents * EventSize;  // 944

        // OutSim / OutGauge packet sizes, without the optional id
        public const int OutSimSize = 64;
        /// <summary>
        /// Both sizes end exactly at the last field written: OutSim at 60+4, OutGauge at the second
        /// display field, 76+16.
        /// </summary>
        public const int OutGaugeSize = 92;

        // dashlights
        public const uint DlFullBeam = 0x0002;
        public const uint DlHandbrake = 0x0004;
        public const uint DlOilWarn = 0x0100;

        /// Heading, pitch, roll from the rows.
        public static Vector3 Attitude(Rows r) => new(
            MathF.Atan2(r.Forward.X, r.Forward.Z),
            MathF.Asin(Math.Clamp(r.Forward.Y, -1f, 1f)),
            MathF.Atan2(-r.Right.Y, r.Up.Y));

        /// Swaps Y and Z: (x, y, z) becomes (x, z, y).
        public static Vector3 ToLfs(Vector3 v) => new(v.X, v.Z, v.Y);

        /// Body angular velocity from consecutive rows, read back on the current rows.
        public static Vector3 BodyRates(Rows prev, Rows cur, float dt)
        {
            // A zero or negative step would divide by zero or invert the rates, so no rotation is
            // reported.
            if (dt <= 0f) return Vector3.Zero;
            // Summing each axis's cross product with its new direction gives twice the sine of the
            // turn angle along the turn axis, and halving over dt gives angular velocity. For
            // example, a 0.01 rad turn in 0.01 s gives about 1 rad/s.
            Vector3 axis = (0.5f / dt) * (
                Vector3.Cross(ToLfs(prev.Right), ToLfs(cur.Right)) +
                Vector3.Cross(ToLfs(prev.Up), ToLfs(cur.Up)) +
                Vector3.Cross(ToLfs(prev.Forward), ToLfs(cur.Forward)));
            // Projects the world rate onto the current axes; the Up term is negated, and
            // WriteOutSim subtracts Rates.Y when it rebuilds the world vector, so the two
            // conversions invert each other.
            return new Vector3(
                Vector3.Dot(axis, ToLfs(cur.Right)),
                -Vector3.Dot(axis, ToLfs(cur.Up)),
                Vector3.Dot(axis, ToLfs(cur.Forward)));
        }

        /// <summary>
        /// Slicing throws if fewer than 4 bytes remain at the offset, so every offset must fit the
        /// caller's span.
        /// </summary>
        static void F(Span<byte> b, int at, float v) => BinaryPrimitives.WriteSingleLittleEndian(b[at..], v);
        static void V(Span<byte> b, int at, Vector3 v) { F(b, at, v.X); F(b, at + 4, v.Y); F(b, at + 8, v.Z); }

        /// I26T extended packet. events capped at MaxEvents, the first ones kept.
        public static int WriteI26(Span<byte> b, in TelemetryFrame f, ReadOnlySpan<TelemetryEvent> events)
        {
            int n = System.Math.Min(events.Length, MaxEvents);
            // Only the fixed frame is cleared; each event slot has all 24 of its bytes written
            // below, so no stale bytes reach the output.
            b[..FrameSize].Clear();
            "I26T"u8.CopyTo(b);
            BinaryPrimitives.WriteUInt16LittleEndian(b[4..], Version);
            BinaryPrimitives.WriteUInt16LittleEndian(b[6..], FrameSize);
            BinaryPrimitives.WriteUInt32LittleEndian(b[8..], f.Seq);
            BinaryPrimitives.WriteUInt32LittleEndian(b[12..], f.Tick);
            F(b, 16, f.Alpha);
            F(b, 20, f.Time);
            BinaryPrimitives.WriteUInt32LittleEndian(b[24..], (uint)f.Status);
            // The written event count fits a byte because it is capped at 32.
            b[28] = f.Gear; b[29] = f.SkidMask; b[30] = f.BlownMask; b[31] = (byte)n;
            // Position is sent as doubles, taking 24 bytes at offsets 32 to 55, while every other
            // vector is single precision.
            BinaryPrimitives.WriteDoubleLittleEndian(b[32..], f.Pos.X);
            BinaryPrimitives.WriteDoubleLittleEndian(b[40..], f.Pos.Y);
            BinaryPrimitives.WriteDoubleLittleEndian(b[48..], f.Pos.Z);
            V(b, 56, f.Rot.Right); V(b, 68, f.Rot.Up); V(b, 80, f.Rot.Forward);
            V(b, 92, Attitude(f.Rot));
            V(b, 104, f.Vel);
            V(b, 116, f.Accel);
            // body
            V(b, 128, new Vector3(Vector3.Dot(f.Accel, f.Rot.Right), Vector3.Dot(f.Accel, f.Rot.Up), Vector3.Dot(f.Accel, f.Rot.Forward)));
            V(b, 140, f.Rates);
            F(b, 152, f.Speed); F(b, 156, f.Rpm); F(b, 160, f.Throttle); F(b, 164, f.Brake); F(b, 168, f.Steer); F(b, 172, f.Health);
            //events
            for (int i = 0; i < n; i++)
            {
                // Event i starts at 176 + 24i; for example, the third event starts at offset 224.
                var e = events[i]; var o = b.Slice(FrameSize + i * EventSize, EventSize);
                o[0] = (byte)e.Kind; o[1] = e.A;
                BinaryPrimitives.WriteUInt16LittleEndian(o[2..], e.B);
                BinaryPrimitives.WriteUInt32LittleEndian(o[4..], e.Tick);
                F(o, 8, e.V.X); F(o, 12, e.V.Y); F(o, 16, e.V.Z); F(o, 20, e.V.W);
            }
            return FrameSize + n * EventSize;
        }

        /// OutSim (LFS). Vectors map (x, z, y), heading negates; optional 4-byte id.
        public static int WriteOutSim(Span<byte> b, in TelemetryFrame f, int id = 0)
        {
            // Metres become fixed point by scaling and rounding, so 1.5 m is written as 98304.
            int Fixed(double m) => (int)(long)System.Math.Round(m * 65536.0);      // fixed point, 1/65536 m
            var r = f.Rot;
            // Rebuilds the world angular velocity from the body rates on the swapped axes.
            Vector3 w = f.Rates.X * ToLfs(r.Right) - f.Rates.Y * ToLfs(r.Up) + f.Rates.Z * ToLfs(r.Forward);
            Vector3 e = Attitude(r);          // heading, pitch, roll
            BinaryPrimitives.WriteUInt32LittleEndian(b, f.Ms);
            V(b, 4, w);
            F(b, 16, -e.X); F(b, 20, e.Y); F(b, 24, e.Z);     // heading, pitch, roll
            V(b, 28, ToLfs(f.Accel));
            V(b, 40, ToLfs(f.Vel));
            // Z is written before Y here, which matches the swap done by ToLfs.
            BinaryPrimitives.WriteInt32LittleEndian(b[52..], Fixed(f.Pos.X));
            BinaryPrimitives.WriteInt32LittleEndian(b[56..], Fixed(f.Pos.Z));
            BinaryPrimitives.WriteInt32LittleEndian(b[60..], Fixed(f.Pos.Y));
            // An id of 0 means no id is appended, so 0 itself can never be sent.
            if (id == 0) return OutSimSize;
            BinaryPrimitives.WriteInt32LittleEndian(b[OutSimSize..], id);
            return OutSimSize + 4;
        }

        /// OutGauge, 92 bytes, optional 4-byte id. display1/2 cut to 15 chars, NUL-kept.
        public static int WriteOutGauge(Span<byte> b, in TelemetryFrame f, string display1 = "", string display2 = "", int id = 0)
        {
            // Clearing first leaves the unset fields zero and pads the strings with NUL.
            b[..OutGaugeSize].Clear();
            BinaryPrimitives.WriteUInt32LittleEndian(b, f.Ms);
            // A null car name is written as four NUL bytes.
            Ascii(b.Slice(4, 4), f.Car ?? "");
            bool engineOn = (f.Status & TelemetryStatus.EngineOn) != 0;
            BinaryPrimitives.WriteUInt16LittleEndian(b[8..], 0);  // flags
            // Neutral (gear 0) stays 0. With the engine on, gear g is sent as g+1, so 3 becomes 4.
            // With the engine off, any other gear is sent as 1.
            b[10] = (byte)(f.Gear == 0 ? 0 : engineOn ? f.Gear + 1 : 1);
            b[11] = 0;
            F(b, 12, f.Speed);
            F(b, 16, f.Rpm);
            F(b, 20, 0f);
            F(b, 24, 90f); F(b, 28, 1f); F(b, 32, 0f);
            F(b, 36, 90f);
            // The oil warning is lit only when health is below 0.25 and the Present flag is set.
            uint dash = (((f.Status & TelemetryStatus.Lights) != 0 ? DlFullBeam : 0)
                             | ((f.Status & TelemetryStatus.Handbrake) != 0 ? DlHandbrake : 0)
                             | (f.Health < 0.25f && (f.Status & TelemetryStatus.Present) != 0 ? DlOilWarn : 0));
            // Offset 40 lists every light this encoder can report, and offset 44 holds the ones
            // that are on.
            BinaryPrimitives.WriteUInt32LittleEndian(b[40..], DlFullBeam | DlHandbrake | DlOilWarn);
            BinaryPrimitives.WriteUInt32LittleEndian(b[44..], dash);
            F(b, 48, f.Throttle); F(b, 52, f.Brake); F(b, 56, 0f);   // throttle, brake, clutch
            Ascii(b.Slice(60, 16), display1);
            Ascii(b.Slice(76, 16), display2);
            if (id == 0) return OutGaugeSize;
            BinaryPrimitives.WriteInt32LittleEndian(b[OutGaugeSize..], id);
            return OutGaugeSize + 4;
        }

        /// NUL padded ASCII, truncated, NUL not forced into a 4-byte field.
        static void Ascii(Span<byte> field, string s)
        {
            field.Clear();
            // A 4-byte field may be filled completely with no NUL, so "ABCDE" becomes "ABCD".
            // Longer fields keep their last byte as NUL, so a 16-byte field holds at most 15
            // characters, and any character outside printable ASCII is written as '?'.
            int max = field.Length == 4 ? 4 : field.Length - 1;
            for (int i = 0; i < s.Length && i < max; i++)
                field[i] = s[i] >= 32 && s[i] < 127 ? (byte)s[i] : (byte)'?';
        }

        /// Dispatch over the three formats, one UDP datagram's payload each.
        public static int Write(TelemetryFormat format, Span<byte> b, in TelemetryFrame f,
                                ReadOnlySpan<TelemetryEvent> events, string display1 = "", int id = 0)
            => format switch
            {
                TelemetryFormat.OutSim => WriteOutSim(b, f, id),
                TelemetryFormat.OutGauge => WriteOutGauge(b, f, display1, id: id),
                _ => WriteI26(b, f, events),
            };

        /// "i26" (default), "outsim", "outgauge", case insensitive; null if unknown.
        public static TelemetryFormat? ParseFormat(string s) => s?.Trim().ToLowerInvariant() switch
        {
            null or "" or "i26" => TelemetryFormat.I26,
            "outsim" => TelemetryFormat.OutSim,
            "outgauge" => TelemetryFormat.OutGauge,
            _ => null,
        };
    }
}
