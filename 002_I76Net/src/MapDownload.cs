using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace I76.Net {

    /// <summary>One download: the host's map files, written piece by piece into a part folder and then moved into the cache.</summary>
    public sealed class MapDownload : IDisposable {
        private readonly string _part;
        private readonly long[] _have;
        private FileStream? _open;
        private int _openIndex = -1;

        public MapOffer       Offer { get; }
        public MapCache       Cache { get; }
        public long           Received => _have.Sum(bytes => bytes);
        public long           Total   => Offer.TotalSize;
        public bool           Complete => Done is not null;
        public string?        Done     { get; private set; }

        /// <summary>Starts one and picks up what the part folder already holds for each file. A file
        /// longer than the offer says is deleted and started again.</summary>
        public MapDownload(MapCache cache, MapOffer offer) {
            Cache = cache;
            Offer = offer;
            _part = cache.PartDir(offer.Hash);
            Directory.CreateDirectory(_part);
            _have = new long[offer.Files.Count];
            for (int i = 0; i < offer.Files.Count; i++) {
                string path = PathOf(offer.Files[i].Name);
                _have[i] = File.Exists(path) ? new FileInfo(path).Length : 0;
                // A file longer than offered cannot be a prefix of the right file, so it restarts
                // from zero; a shorter one is kept and resumed.
                if (_have[i] > offer.Files[i].Size) {
                    File.Delete(path);
                    _have[i] = 0;
                }
            }
        }

        /// <summary>What the next round asks for: the hash it asks with, and for each file the pieces not had.</summary>
        public MapRequest Request() {
            byte[] hash    = Offer.Hash;
            var    missing = new List<(int File, uint Offset)>();
            // The offset is cast to uint, so resuming relies on each file's bytes on disk fitting
            // in that range.
            foreach ((int i, uint have) in Enumerable.Range(0, _have.Length).Where(i => _have[i] < Offer.Files[i].Size).Select(i => (i, (uint)_have[i])))
                missing.Add((i, have));
            return new MapRequest(hash, missing.AsReadOnly());
        }

        /// <summary>Finishes the download once every file holds all of its bytes. Returns whether the
        /// download is complete.</summary>
        public bool TryFinish() {
            if (Complete) return true;
            // Every file must hold exactly its offered size; an offer with no files finishes at
            // once.
            if (Enumerable.Range(0, _have.Length).Any(i => _have[i] != Offer.Files[i].Size)) return false;
            Finish();
            return true;
        }

        public void Add(MapChunk c) {
            if (Complete) return;
            if (c.File < 0 || c.File >= _have.Length) throw new WireException($"map piece of file {c.File}");
            MapOfferFile f = Offer.Files[c.File];
            // Pieces must arrive in order: each starts exactly where the file's bytes on disk end,
            // so a resumed file continues from its current length.
            if (c.Offset != _have[c.File]) throw new WireException($"map piece at {c.Offset} of {f.Name}, expected {_have[c.File]}");
            // The sum is taken in long so an offset near uint's top plus the data length cannot
            // wrap past the size check.
            if ((long)c.Offset + c.Data.Length > f.Size) throw new WireException($"map piece past the end of {f.Name}");
            if (_openIndex != c.File) {
                _open?.Dispose();
                _open      = new FileStream(PathOf(f.Name), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                _openIndex = c.File;
            }
            _open.Seek(c.Offset, SeekOrigin.Begin);
            _open.Write(c.Data.Span);
            _have[c.File] += c.Data.Length;
            // The stream is closed as soon as a file is whole, so the hash check in Finish can
            // open it for reading.
            if (_have[c.File] == f.Size) {
                _open.Dispose();
                _open      = null;
                _openIndex = -1;
            }
            TryFinish();
        }

        /// <summary>Checks every file against the hash the host offered; only then does the part
        /// folder move into the cache.</summary>
        private void Finish() {
            _open?.Dispose();
            _open = null;
            // A file that never got a piece is created empty before it is checked.
            for (int i = 0; i < Offer.Files.Count; i++) {
                MapOfferFile f = Offer.Files[i];
                string path = PathOf(f.Name);
                if (!File.Exists(path)) File.WriteAllBytes(path, Array.Empty<byte>());
                using FileStream check = File.OpenRead(path);
                // A file that fails is deleted and its count cleared before throwing, so the next
                // round asks for it again from offset zero.
                if (!SHA256.HashData(check).AsSpan().SequenceEqual(f.Sha256)) {
                    check.Dispose();
                    File.Delete(path);
                    _have[i] = 0;
                    throw new InvalidDataException($"the host's {f.Name} failed its check");
                }
            }
            string dir = Cache.Dir(Offer.Hash);
            // When the cache already holds this map, the new copies are dropped rather than moved
            // over it; a cached copy that no longer checks out (a file changed) is replaced.
            if (Directory.Exists(dir) && Cache.Find(Offer) != null) {
                foreach (MapOfferFile f in Offer.Files) File.Delete(PathOf(f.Name));
                try { Directory.Delete(_part); } catch (IOException) { }
            } else {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.Move(_part, dir);
            }
            // Done is set only after the cache finds the map, so Complete stays false if this
            // lookup throws.
            Done = Cache.Find(Offer) ?? throw new InvalidDataException("the downloaded map does not check out");
        }

        public void Dispose() {
            _open?.Dispose();
            _open = null;
        }

        /// <summary>The full path of an offered file inside the part folder.</summary>
        private string PathOf(string name) {
            string root = Path.GetFullPath(_part);
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, name));
            // A name with ".." or a rooted path resolves outside the part folder and is refused;
            // the trailing separator keeps a sibling such as "abc2" from passing as inside "abc".
            if (!full.StartsWith(root, StringComparison.Ordinal))
                throw new WireException($"map file name {name} lies outside the download folder");
            return full;
        }
    }
}
