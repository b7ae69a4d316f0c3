using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Comet.Patcher.Core
{
    /// <summary>
    /// The signed list of what the game folder holds: one line "run &lt;program&gt; [arguments]",
    /// then one line "&lt;sha256&gt; &lt;size&gt; &lt;path&gt;" a file, paths relative with '/'.
    /// </summary>
    public sealed class PatchManifest
    {
        public sealed class Entry
        {
            public string Hash, Path;
            public long Size;
        }

        public string Run;
        public readonly List<Entry> Files = new List<Entry>();

        /// <summary>
        /// 64 lowercase hex digits, a SHA-256.
        /// </summary>
        public static bool IsHash(string text)
        {
            if (text == null || text.Length != 64) return false;
            foreach (char c in text)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        /// <summary>
        /// Parses the manifest once its signature, the hex HMAC-SHA256 of its bytes, verifies
        /// under one of the keys (each 64 hex digits). Anything else is a PatchException.
        /// </summary>
        public static PatchManifest Verified(byte[] text, byte[] signature, params string[] keys)
        {
            string sent = Encoding.ASCII.GetString(signature).Trim();
            foreach (string key in keys)
                using (HMACSHA256 mac = new HMACSHA256(Bytes(key)))
                    if (string.Equals(Hex(mac.ComputeHash(text)), sent, StringComparison.OrdinalIgnoreCase))
                        return Parse(Encoding.UTF8.GetString(text));
            throw new PatchException("The update list from the download site is not signed by it. Nothing was changed.");
        }

        /// <summary>
        /// A broken line, a hash that is not one, or a path that is rooted or climbs out of the
        /// game folder refuses the whole manifest.
        /// </summary>
        public static PatchManifest Parse(string text)
        {
            PatchManifest manifest = new PatchManifest();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] parts = line.Split(new[] { ' ' }, 3);
                long size;
                if (parts[0] == "run" && parts.Length > 1 && manifest.Run == null && Inside(parts[1]))
                    manifest.Run = line.Substring(4);
                else if (parts.Length == 3 && IsHash(parts[0]) && Inside(parts[2])
                    && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out size))
                    manifest.Files.Add(new Entry { Hash = parts[0], Size = size, Path = parts[2] });
                else
                    throw new PatchException("The update list from the download site is damaged at '" + line + "'.");
            }
            if (manifest.Run == null) throw new PatchException("The update list from the download site names no program to run.");
            return manifest;
        }

        static bool Inside(string path)
        {
            string[] parts = path.Split('/', '\\');
            return parts[0].Length > 0 && path.IndexOf(':') < 0 && Array.IndexOf(parts, "..") < 0;
        }

        public static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        internal static byte[] Bytes(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
