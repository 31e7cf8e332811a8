namespace I76.Game.Boot
{
    using System;
    using System.IO;
    using System.Text;
    using I76.Sim.Save;

    /// <summary>
    /// A mission's checkpoint: the world snapshot together with the resume
    /// state saved beside it (music position, chase camera, cockpit view,
    /// last preset, and the salvage when there is one), so that the menu can
    /// offer to start the mission from there.
    /// </summary>
    public sealed record Checkpoint(
        string Mission,
        byte[]? Snapshot,
        byte[]? Salvage,
        double? MusicAt,
        float[]? Chase,
        bool Cockpit,
        int LastPreset,
        string Why,
        int Tick)
    {
        /// <summary>
        /// Bumped when the record around the snapshot changes. The snapshot's
        /// own header is checked separately, and a mismatch there is reported
        /// as <see cref="Problem.OtherVersion"/> too.
        /// </summary>
        private const int FileVersion = 1;

        /// <summary>
        /// Eight bytes, the last one zero; Read compares exactly this many leading bytes before
        /// anything else.
        /// </summary>
        private static ReadOnlySpan<byte> Magic => "I26CKPT\0"u8;

        /// <summary>
        /// Writes the record: magic, version, the length-prefixed snapshot,
        /// then the resume fields, each optional one preceded by a flag.
        /// </summary>
        public byte[] ToBytes()
        {
            // The writer leaves the stream open so that ToArray below sees everything the writer
            // has flushed on disposal.
            using var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                w.Write(Magic);
                w.Write(FileVersion);
                // Snapshot is written without a null check, so a checkpoint without a snapshot
                // cannot be written; Read never yields one either.
                w.Write(Snapshot.Length);
                w.Write(Snapshot);
                // Strings go out length-prefixed in UTF-8, which is what ReadString expects back.
                w.Write(Mission);
                w.Write(Why);
                w.Write(Tick);
                w.Write(Cockpit);
                w.Write(LastPreset);
                // Each optional field is preceded by its flag, and Read takes the fields in
                // exactly this order, so a new field belongs at the end together with a
                // FileVersion bump.
                w.Write(MusicAt.HasValue);
                if (MusicAt is double at) w.Write(at);
                w.Write(Chase is not null);
                if (Chase is not null)
                {
                    // Read refuses a chase count above 64, so a longer array written here would
                    // not read back.
                    w.Write(Chase.Length);
                    foreach (float f in Chase) w.Write(f);
                }

                // The salvage travels only when it is present; a flag says
                // whether it follows.
                w.Write(Salvage is not null);
                if (Salvage is not null)
                {
                    w.Write(Salvage.Length);
                    w.Write(Salvage);
                }
            }

            // Disposal of the writer at the end of the block flushes it before the bytes are
            // taken.
            return stream.ToArray();
        }

        /// <summary>
        /// Reads a record, or <c>null</c> when there is none to be read.
        /// <paramref name="problem"/> then says why:
        /// <see cref="Problem.OtherVersion"/> for a record or snapshot from
        /// another version, <see cref="Problem.Unreadable"/> otherwise.
        /// </summary>
        public static Checkpoint? Read(byte[]? data, out Problem problem)
        {
            // Every early return below reports Unreadable unless it sets something else.
            problem = Problem.Unreadable;
            // Twelve bytes is the eight-byte magic plus the four-byte version, the least a record
            // can hold.
            if (data is not { Length: >= 12 } || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                return null;
            }

            try
            {
                // The reader starts after the magic, so its first Int32 is the version.
                using var stream = new MemoryStream(data, Magic.Length, data.Length - Magic.Length);
                using var r = new BinaryReader(stream);
                if (r.ReadInt32() != FileVersion)
                {
                    problem = Problem.OtherVersion;
                    return null;
                }

                int at = r.ReadInt32();
                // A length can never exceed the whole buffer; this stops a corrupt prefix from
                // asking ReadBytes for a huge array.
                if (at < 0 || at > data.Length)
                {
                    return null;
                }

                byte[] snapshot = r.ReadBytes(at);
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
                // short read is caught here.
                if (snapshot.Length != at)
                {
                    return null;
                }

                // The snapshot's header is checked here, so that one from
                // another version is refused rather than restored.
                try
                {
                    // Only the snapshot's header is read here; any exception other than a mismatch
                    // reaches the outer catch and reports Unreadable.
                    SnapshotHeader.Read(snapshot);
                }
                catch (SnapshotMismatchException)
                {
                    problem = Problem.OtherVersion;
                    return null;
                }

                string missionId = r.ReadString();
                string why = r.ReadString();
                int tick = r.ReadInt32();
                bool cockpit = r.ReadBoolean();
                int lastPreset = r.ReadInt32();
                double? music = r.ReadBoolean() ? r.ReadDouble() : null;
                float[]? chase = null;
                if (r.ReadBoolean())
                {
                    int n = r.ReadInt32();
                    // Bounding the count keeps a corrupt value from allocating a huge array.
                    if (n is < 0 or > 64)
                    {
                        return null;
                    }

                    chase = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        chase[i] = r.ReadSingle();
                    }
                }

                byte[]? salvage = null;
                if (r.ReadBoolean())
                {
                    int n = r.ReadInt32();
                    // Same bound as the snapshot: a negative length or one longer than the data is
                    // corrupt.
                    if (n is < 0 || n > data.Length)
                    {
                        return null;
                    }

                    salvage = r.ReadBytes(n);
                    if (salvage.Length != n)
                    {
                        return null;
                    }
                }

                // None is only ever reported together with a checkpoint.
                problem = Problem.None;
                return new Checkpoint(missionId, snapshot, salvage, music, chase, cockpit, lastPreset, why, tick);
            }
            catch (Exception)
            {
                // An end of stream or a bad string in the middle of the record lands here and
                // reports Unreadable.
                return null;
            }
        }

        /// <summary>
        /// The checkpoint the menu offers for this mission: one that reads and
        /// is about that mission. Otherwise <c>null</c>, with
        /// <paramref name="notice"/> saying why the mission starts from the
        /// beginning.
        /// </summary>
        public static Checkpoint? ForLaunch(string mission, byte[]? data, out string? notice)
        {
            var checkpoint = Read(data, out var problem);
            // A record that reads but belongs to another mission is treated as unreadable; mission
            // names compare without regard to case.
            if (checkpoint is { } found && !found.Mission.Equals(mission, StringComparison.OrdinalIgnoreCase))
            {
                checkpoint = null;
                problem = Problem.Unreadable;
            }

            // The notice is null exactly when a checkpoint is returned.
            notice = checkpoint is null ? Notice(problem) : null;
            return checkpoint;
        }

        /// <summary>
        /// What is said when the mission starts from the beginning instead.
        /// </summary>
        public static string Notice(Problem problem) => problem switch
        {
            Problem.OtherVersion => "This checkpoint is from another version;\nthe mission starts from the beginning.",
            _ => "This checkpoint could not be restored;\nthe mission starts from the beginning.",
        };

        public enum Problem
        {
            None,
            OtherVersion,
            Unreadable,
        }
    }
}
