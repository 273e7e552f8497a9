/*
 * Fetches a shared creation's XML record and packed data.bin from a server, splits the bin into
 * the creation's data and its .CMD, rewrites the .CMD's ids, usernames and offsets from the
 * record, and writes the files under the game's download folder. Install drives the whole path: it
 * may ask a non-default server to import first, then calls Record, downloads data.bin, checks it
 * with Fits, runs Rebuild and Valid, clears old copies with Remove, and writes data, .CMD and a
 * best-effort preview. Both checksums share one table-driven CRC-64 and big-endian 32-bit field
 * helpers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace MNRLauncher.Core
{
    /// <summary>
    /// Getting a stranger's creation into the game.
    ///
    /// The server holds a plain XML record and a data.bin that packs the creation's
    /// data together with its .CMD. Rebuild() writes the record's ids and names into
    /// the .CMD and recomputes its checksum, and Install() puts the result where the
    /// game looks for downloaded creations.
    /// </summary>
    public static class CreationDownload
    {
        // The default server's address.
        public const string RevivalAddress = "203.0.113.10";

        /// <summary>
        /// Install and Installed both append DOWNLOAD and a kind folder to this root, so they must
        /// agree on it.
        /// </summary>
        static string DataDir => Path.Combine(Paths.CreationsDir, "1", "DATA");

        /// <summary>
        /// Builds the reflected, low-bit-first lookup table: each byte value is shifted right eight
        /// times, XOR-ing the polynomial in whenever the dropped bit was 1, so entry 0 stays 0.
        /// </summary>
        static ulong[] MakeTable()
        {
            var t = new ulong[256];
            for (uint i = 0; i < 256; i++)
            {
                var v = (ulong)i;
                for (int j = 0; j < 8; j++)
                    v = (v & 1) != 0 ? (v >> 1) ^ 0x95AC9329AC4BC9B5 : v >> 1;
                t[i] = v;
            }
            return t;
        }

        /// <summary>
        /// Built once during type initialization, before any Crc64 call can use it.
        /// </summary>
        static readonly ulong[] Table = MakeTable();

        /// <summary>
        /// No final XOR is applied, so a result can be passed back as crc to continue over more
        /// bytes; CmdCheck chains header, lists and strings this way. An empty span returns the
        /// seed unchanged.
        /// </summary>
        public static ulong Crc64(System.ReadOnlySpan<byte> d, ulong crc = 0xFFFFFFFFFFFFFFFF)
        {
            foreach (var b in d)
                crc = Table[(byte)(crc ^ b)] ^ (crc >> 8);
            return crc;
        }

        /// <summary>
        /// Big-endian read of four bytes at o; the caller keeps o+3 inside the array. Bytes 00 00
        /// 01 02 give 258.
        /// </summary>
        static uint U32(byte[] c, int o) => ((uint)c[o] << 24) | ((uint)c[o + 1] << 16) | ((uint)c[o + 2] << 8) | c[o + 3];

        static void Put32(byte[] c, int o, uint v) { c[o] = (byte)(v >> 24); c[o + 1] = (byte)(v >> 16); c[o + 2] = (byte)(v >> 8); c[o + 3] = (byte)v; }
        /// <summary>
        /// High half first, so eight bytes are big-endian, matching how Valid rebuilds a 64-bit
        /// check from two U32 reads.
        /// </summary>
        static void Put64(byte[] c, int o, ulong v) { Put32(c, o, (uint)(v >> 32)); Put32(c, o + 4, (uint)v); }

        // Offsets in the header are relative to the field that holds them; zero means none.
        static int? Rel(byte[] c, int o) { var r = U32(c, o); return r == 0 ? null : o + (int)r; }

        /// <summary>
        /// Copies from at up to but excluding the next zero byte; a null position gives an empty
        /// array. Fits checks that each string offset has a zero after it.
        /// </summary>
        static byte[] CString(byte[] c, int? at)
            => at is null ? [] : c.AsSpan(at.Value, System.Array.IndexOf(c, (byte)0, at.Value) - at.Value).ToArray();

        // Whether the header's lists and strings all lie inside the .CMD.
        static bool Fits(byte[] c)
        {
            // 184 is the header size Rebuild copies; the last offset field read below ends at 180.
            if (c.Length < 184) return false;
            // Each pair is (offset field, count field): the list at 144 counts at 124, the list at
            // 148 at 128, in 4-byte entries.
            foreach (var (rel, count) in new[] { (144, 124), (148, 128) })
            {
                uint r = U32(c, rel);
                long n = U32(c, count);
                // Long arithmetic keeps large values from wrapping; field 144 holding 40 with
                // count 2 needs 144 + 40 + 8 = 192 bytes.
                if (r != 0 && n > 0 && (long)rel + r + 4 * n > c.Length) return false;
            }
            for (int i = 0; i < 7; i++)
            {
                int o = 152 + 4 * i;
                uint r = U32(c, o);
                // A string offset must land inside the array and be followed by some zero byte, so
                // CString finds an end.
                if (r != 0 && ((long)o + r >= c.Length || System.Array.IndexOf(c, (byte)0, o + (int)r) < 0)) return false;
            }
            return true;
        }

        public static ulong CmdCheck(byte[] c)
        {
            var m = c.AsSpan(80, 64).ToArray();
            System.Array.Clear(m, 8, 8);  // the stored check itself
            // The 64 bytes hashed are 80–143, covering the data checksum, the ids and version
            // Rebuild writes, and the state; because 88–95 are cleared, writing the result there
            // afterward doesn't change it.
            var v = Crc64(m);

            foreach (var (rel, count) in new[] { (144, 124), (148, 128) })
            {
                var at = Rel(c, rel);
                int n = (int)U32(c, count);
                // Valid runs Fits before this, so these spans stay inside the array; absent or
                // empty lists add nothing.
                if (at is not null && n > 0) v = Crc64(c.AsSpan(at.Value, 4 * n), v);
            }
            // All seven strings are chained in order; absent ones add nothing because CString
            // returns empty.
            for (int i = 0; i < 7; i++) v = Crc64(CString(c, Rel(c, 152 + 4 * i)), v);
            return v;
        }

        /// <summary>Whether a pair is internally consistent.</summary>
        public static bool Valid(byte[] cmd, byte[] data)
            => Fits(cmd) && U32(cmd, 0) == 0xBFDB1ACD
               && Crc64(data) == ((ulong)U32(cmd, 80) << 32 | U32(cmd, 84))
               && CmdCheck(cmd) == ((ulong)U32(cmd, 88) << 32 | U32(cmd, 92));

        /// <summary>
        /// Returns a new .CMD without changing the input: the 184-byte header with record ids and
        /// state overwritten, then a freshly laid-out body of two lists and seven zero-terminated
        /// strings, with every offset, the length fields at 4 and 8, and the check at 88
        /// recomputed.
        /// </summary>
        public static byte[] Rebuild(byte[] cmd, IReadOnlyDictionary<string, string> rec, uint state)
        {
            // Missing or non-numeric keys give 0; the long is truncated to 32 bits, so
            // "4294967297" becomes 1.
            uint L(string k) { return rec.TryGetValue(k, out var v) && long.TryParse(v, out var l) ? (uint)l : 0; }

            byte[] head = cmd.AsSpan(0, 184).ToArray();
            Put32(head, 96, L("id")); Put32(head, 100, L("player_id"));
            Put32(head, 104, L("parent_creation_id")); Put32(head, 108, L("parent_player_id"));
            Put32(head, 112, L("original_player_id"));
            Put32(head, 120, L("version"));
            Put32(head, 136, state);

            var lists = new[] { (144, 124), (148, 128) }.Select(x =>
            {
                var o = Rel(cmd, x.Item1);
                int n = (int)U32(cmd, x.Item2);
                // Lists are read through the input's own offsets, which head's rewritten offsets
                // no longer match.
                return o is null || n <= 0 ? [] : cmd.AsSpan(o.Value, 4 * n).ToArray();
            }).ToArray();

            // Strings 0, 1 and 6 are kept from the input; 2–5 come from the record, a missing key
            // giving an empty string.
            var strs = Enumerable.Range(0, 7).Select(i => CString(cmd, Rel(cmd, 152 + 4 * i))).ToArray();
            string S(string k) => rec.TryGetValue(k, out var v) ? v : "";
            var latin = Encoding.Latin1;
            strs[2] = latin.GetBytes(S("username"));
            strs[3] = latin.GetBytes(S("parent_creation_name"));
            strs[4] = latin.GetBytes(S("parent_player_username"));
            strs[5] = latin.GetBytes(S("original_player_username"));

            var body = new List<byte>();
            for (int i = 0; i < 2; i++)
            {
                // Offsets are relative to their own field: the first list starts right after the
                // header, so field 144 gets 184 − 144 = 40.
                Put32(head, 144 + 4 * i, (uint)(184 + body.Count - (144 + 4 * i)));
                // An empty list still takes one zero byte of body; its count at 124 or 128 stays
                // as copied.
                body.AddRange(lists[i].Length > 0 ? lists[i] : new byte[1]);
            }
            for (int i = 0; i < 7; i++)
            {
                // With two 8-byte lists the body already holds 16 bytes, so string 0's offset is
                // 184 + 16 − 152 = 48.
                Put32(head, 152 + 4 * i, (uint)(184 + body.Count - (152 + 4 * i)));
                body.AddRange(strs[i]);
                body.Add(0);
            }

            while ((184 + body.Count) % 4 != 0) body.Add(0);
            // After padding to a 4-byte boundary, fields 4 and 8 both get the total length minus
            // 16, and the check is computed last, over the finished offsets and strings.
            var outp = head.Concat(body).ToArray();
            Put32(outp, 4, (uint)(outp.Length - 16));
            Put32(outp, 8, (uint)(outp.Length - 16));
            Put64(outp, 88, CmdCheck(outp));
            return outp;
        }

        /// <summary>
        /// One shared client serves every request; each times out after 30 seconds.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(30) };

        public static string ServerBase(Settings s)
            => "http://" + (s.ServerAddress.Trim().Length > 0 ? s.ServerAddress.Trim() : RevivalAddress) + ":"
               + (s.ServerPort > 0 ? s.ServerPort : 10050);

        /// <summary>On Revival the server holds it, or nothing does. A blank address means
        /// Revival, as in <see cref="ServerBase"/>.</summary>
        public static bool OnRevival(Settings s) => s.ServerAddress.Trim() is "" or RevivalAddress;

        /// <summary>Whether this server can fetch a creation it doesn't hold.</summary>
        public static async System.Threading.Tasks.Task<bool> CanImport(string server)
        {
            try
            {
                // Any failure, including a non-success status or timeout, counts as no import
                // support.
                return (await Http.GetStringAsync(server + "/mnrpc/caps")).StartsWith("mnrpc import");
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>The site's own description of a creation, as a flat name→value
        /// map. Null when the server doesn't have it.</summary>
        public static async System.Threading.Tasks.Task<Dictionary<string, string>> Record(string server, int id)
        {
            // Network errors and malformed XML throw; only a status id other than "0" or a missing
            // player_creation yields null.
            var doc = System.Xml.Linq.XDocument.Parse(await Http.GetStringAsync($"{server}/player_creations/{id}.xml"));
            if ((string)doc.Root?.Element("status")?.Element("id") != "0") return null;
            var c = doc.Root.Element("response")?.Element("player_creation");
            // Only player_creation's attributes are kept, keyed by local name; child elements are
            // ignored.
            return c?.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value);
        }

        /// <summary>Ask the remote server to import the creation itself.
        /// Returns whether the request succeeded.</summary>
        public static async System.Threading.Tasks.Task<bool> Import(string server, int id)
        {
            // The POST has no body; network failures throw rather than return false.
            using var r = await Http.PostAsync($"{server}/mnrpc/import?id={id}", null);
            return r.IsSuccessStatusCode;
        }

        // (type, folder, container extension)
        static readonly (string Type, string Folder, string Ext)[] Kinds =
        {
            ("KART",      "Vehicle",   ".SAV"),
            ("CHARACTER", "Character", ".SAV"),
            ("TRACK",     "Track",     ".TRK"),
        };

        /// <summary>
        /// Throws for an unlisted type; Install checks the type against Kinds first.
        /// </summary>
        static string FolderOf(string type) => Kinds.First(k => k.Type == type).Folder;

        public static string FileName(string name)
        {
            // "My Kart 2!" gives "MYKART2"; a name with no ASCII letters or digits becomes
            // "CREATION".
            string s = System.Text.RegularExpressions.Regex.Replace(name, @"[^A-Za-z0-9]", "").ToUpperInvariant();
            return s.Length > 0 ? s : "CREATION";
        }

        /// <summary>The creation's name as stored in its .CMD.</summary>
        public static string NameInCmd(byte[] cmd)
        {
            // String 0, reached through offset field 152, is the name.
            if (cmd.Length < 184) return "";
            var o = Rel(cmd, 152);
            return o is null ? "" : Encoding.Latin1.GetString(CString(cmd, o.Value));
        }

        /// <summary>The leading path (.CMD's stem) of an id-installed creation, found by
        /// scanning the per-kind folders on disk; null if it's not there.</summary>
        public static string Installed(int id)
        {
            foreach (var kind in Kinds)
            {
                var folder = Path.Combine(DataDir, "DOWNLOAD", kind.Folder);
                if (!Directory.Exists(folder)) continue;
                // Files start with the id as eight hex digits and an underscore, so id 255 matches
                // "000000FF_*.CMD"; the first match in Kinds order wins.
                var cmd = Directory.GetFiles(folder, $"{id:X8}_*.CMD").FirstOrDefault();
                if (cmd != null) return cmd[..^4];   // strip ".CMD"
            }
            return null;
        }

        /// <summary>Delete an id-installed creation by scanning its folder; no-op if absent.
        /// Removes every file sharing its stem — the .SAV/.TRK, the .CMD, and any preview
        /// with its "_SMALL" sibling.</summary>
        public static void Remove(int id)
        {
            string stem;
            // Searches again after each deletion until no .CMD for the id remains, so copies in
            // several folders are all removed.
            while ((stem = Installed(id)) != null)
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(stem), Path.GetFileName(stem) + "*"))
                    File.Delete(f);
        }

        /// <summary>Download a creation by id and install it as the game would.</summary>
        public static async System.Threading.Tasks.Task<string> Install(
            Settings s, int id, System.Action<string> status = null)
        {
            string server = ServerBase(s);

            // Import's result is ignored; whether Record then finds the creation decides.
            if (!OnRevival(s) && await CanImport(server))
            {
                status?.Invoke("Adding it to your server…");
                await Import(server, id);
            }

            status?.Invoke("Downloading…");
            // CanImport is asked again to pick the message: a default or importing server simply
            // lacks it.
            var rec = await Record(server, id)
                ?? throw new IOException(OnRevival(s) || await CanImport(server)
                    ? "The server doesn't have this creation."
                    : "The server you play on doesn't have this creation and can't fetch it from MNR Revival.");

            string type = rec.GetValueOrDefault("player_creation_type") ?? "";
            if (!Kinds.Any(k => k.Type == type))
                throw new IOException("Not a character, kart or track (" + type + ").");

            var raw = await Http.GetByteArrayAsync($"{server}/player_creations/{id}/data.bin");
            // data.bin is "CTH", one unchecked byte, big-endian data and .CMD lengths at 4 and 8,
            // then data and .CMD back to back from byte 12.
            if (raw.Length < 12 || raw[0] != 'C' || raw[1] != 'T' || raw[2] != 'H')
                throw new IOException("The server sent something that isn't a creation.");

            // Summed as long so two large lengths can't wrap past the check; trailing bytes after
            // both parts are allowed.
            if ((long)U32(raw, 4) + U32(raw, 8) > raw.Length - 12)
                throw new IOException("The server sent something that isn't a creation.");

            int dataLen = (int)U32(raw, 4), cmdLen = (int)U32(raw, 8);
            var data = raw.AsSpan(12, dataLen).ToArray();
            var cmd = raw.AsSpan(12 + dataLen, cmdLen).ToArray();
            // Rebuild reads lists and strings through these offsets, which Fits has just bounded.
            if (!Fits(cmd))
                throw new IOException("The server sent something that isn't a creation.");

            var newCmd = Rebuild(cmd, rec, 3);

            // The data checksum at 80 is carried over from the server's .CMD, so a mismatch means
            // data and .CMD don't belong together.
            if (!Valid(newCmd, data))
                throw new IOException("The creation's data doesn't match its own checksum; the game would delete it.");

            // Old copies of this id go first, whatever their kind or name.
            Remove(id);
            string folder = Path.Combine(DataDir, "DOWNLOAD", FolderOf(type));
            Directory.CreateDirectory(folder);

            string made = NameInCmd(newCmd);
            // Falls back to the record's name when the .CMD holds none.
            string stem = Path.Combine(folder, $"{id:X8}_" + FileName(made.Length > 0 ? made : rec.GetValueOrDefault("name") ?? ""));
            await File.WriteAllBytesAsync(stem + Kinds.First(k => k.Type == type).Ext, data);
            await File.WriteAllBytesAsync(stem + ".CMD", newCmd);

            // Best effort.
            try
            {
                string img = stem + ".PNG";
                var png = await Http.GetByteArrayAsync($"{server}/player_creations/{id}/preview_image.png");
                await File.WriteAllBytesAsync(img, png);
                // The small preview is made from the saved file; any failure here is swallowed,
                // leaving the creation installed.
                CreationInstaller.WriteSmallFrom(stem + ".PNG", stem + "_SMALL.PNG");
            }
            catch (System.Exception) { }

            // The stem without extension, the same form Installed returns.
            return stem;
        }
    }
}
