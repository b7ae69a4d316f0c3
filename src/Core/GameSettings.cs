using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Comet.Patcher.Core
{
    /// <summary>
    /// Value equality lets List.Contains match a saved size against the offered ones.
    /// </summary>
    public struct ScreenSize : IEquatable<ScreenSize>
    {
        public readonly int Width, Height;
        public ScreenSize(int width, int height) { Width = width; Height = height; }
        public bool Equals(ScreenSize other) { return Width == other.Width && Height == other.Height; }
        public override bool Equals(object obj) { return obj is ScreenSize && Equals((ScreenSize)obj); }
        public override int GetHashCode() { return Width * 31 + Height; }
        public override string ToString() { return Width + " x " + Height; }
    }

    /// <summary>
    /// The game's screen mode, window size and frame rate, kept in <c>ini/GameSetUp.ini</c>.
    /// </summary>
    public sealed class GameSettings
    {
        public const string FileName = "ini/GameSetUp.ini";
        /// <summary>
        /// The title bar height kept free when a window has to fit the desktop.
        /// </summary>
        public const int TitleBar = 20;
        public const int DefaultFps = 60;

        public static readonly ScreenSize Biggest = new ScreenSize(1920, 1080);
        public static readonly ScreenSize Small = new ScreenSize(800, 600);
        public static readonly ScreenSize Classic = new ScreenSize(1024, 768);
        public static readonly int[] FrameRates = { 40, 60, 75, 120, 144, 165, 240 };

        static readonly ScreenSize[] WindowCandidates =
        {
            Small, Classic, new ScreenSize(1280, 800), new ScreenSize(1366, 768),
            new ScreenSize(1440, 900), new ScreenSize(1600, 900),
            new ScreenSize(1680, 1050), Biggest
        };

        /// <summary>
        /// The sizes offered for a window: 800 x 600, 1024 x 768 and every larger size
        /// that fits the desktop, keeping room for its title bar. 800 x 600 is always
        /// offered, so a low resolution never leaves the list empty.
        /// </summary>
        public static List<ScreenSize> WindowSizes(int desktopWidth, int desktopHeight)
        {
            List<ScreenSize> sizes = new List<ScreenSize>();
            // Sizes up to 1024 wide are always offered. Larger ones must fit the desktop, minus
            // TitleBar in height. A 1366 x 768 desktop gets only 800 x 600 and 1024 x 768, because
            // 1366 x 768 needs a height of 788.
            foreach (ScreenSize candidate in WindowCandidates)
                if (candidate.Width <= Classic.Width
                    || (candidate.Width <= desktopWidth && candidate.Height <= desktopHeight - TitleBar))
                    sizes.Add(candidate);
            return sizes;
        }

        /// <summary>
        /// Fullscreen uses the desktop's own size, kept between 1024 x 768 and 1920 x 1080.
        /// </summary>
        public static ScreenSize FullscreenSize(int desktopWidth, int desktopHeight)
        {
            // Each side is clamped separately. A 2560 x 1440 desktop gives 1920 x 1080, and 1280 x
            // 720 gives 1280 x 768.
            return new ScreenSize(
                Math.Max(Classic.Width, Math.Min(Biggest.Width, desktopWidth)),
                Math.Max(Classic.Height, Math.Min(Biggest.Height, desktopHeight)));
        }

        /// <summary>
        /// Borderless fullscreen and the optional smaller window.
        /// </summary>
        public static List<ScreenSize> FullscreenSizes(int desktopWidth, int desktopHeight)
        {
            return new List<ScreenSize>
            {
                FullscreenSize(desktopWidth, desktopHeight),
                Small
            };
        }

        public bool Fullscreen;
        public ScreenSize Size = Classic;
        public int Fps = DefaultFps;

        /// <summary>
        /// 0 is windowed at 800 x 600, 1 fullscreen at 800 x 600, 2 windowed, 3 fullscreen.
        /// </summary>
        public int ScreenModeRecord
        {
            get
            {
                bool small = Size.Equals(Small);
                if (Fullscreen) return small ? 1 : 3;
                return small ? 0 : 2;
            }
        }

        /// <summary>
        /// Reads the settings from the client folder, falling back to defaults. A saved
        /// window size is only kept while it still fits the desktop.
        /// </summary>
        public static GameSettings Load(string clientFolder, int desktopWidth, int desktopHeight)
        {
            GameSettings settings = new GameSettings();
            IniFile ini = IniFile.Read(Path.Combine(clientFolder, FileName));
            // A missing or non-numeric record means windowed (2).
            int record = ini.GetInt("ScreenMode", "ScreenModeRecord", 2);
            ScreenSize saved = new ScreenSize(
                ini.GetInt("SyviRia", "Width", Classic.Width),
                ini.GetInt("SyviRia", "Height", Classic.Height));
            settings.Fps = ini.GetInt("SyviRia", "Fps", DefaultFps);
            // A rate not in FrameRates falls back to 60.
            if (Array.IndexOf(FrameRates, settings.Fps) < 0) settings.Fps = DefaultFps;

            switch (record)
            {
                case 0:
                    settings.Size = Small;
                    break;
                case 1:
                    settings.Fullscreen = true;
                    settings.Size = Small;
                    break;
                case 3:
                    settings.Fullscreen = true;
                    settings.Size = FullscreenSize(desktopWidth, desktopHeight);
                    break;
                // Also covers any unknown record. The size list is never empty, so the last entry
                // always exists.
                default:
                    // A saved window size when it still fits, the biggest one that fits otherwise.
                    List<ScreenSize> sizes = WindowSizes(desktopWidth, desktopHeight);
                    settings.Size = sizes.Contains(saved) ? saved : sizes[sizes.Count - 1];
                    break;
            }
            return settings;
        }

        /// <summary>
        /// Writes the settings back. Every other line of the ini stays as it was; missing
        /// keys are added at the end of their section and missing sections at the end.
        /// </summary>
        public void Save(string clientFolder)
        {
            string path = Path.Combine(clientFolder, FileName);
            IniFile ini = IniFile.Read(path);
            ini.Set("ScreenMode", "ScreenModeRecord", ScreenModeRecord.ToString(CultureInfo.InvariantCulture));
            // Width and Height are only written for a windowed, non-small size. Otherwise the
            // previously saved window size stays in the file.
            if (!Fullscreen && !Size.Equals(Small))
            {
                ini.Set("SyviRia", "Width", Size.Width.ToString(CultureInfo.InvariantCulture));
                ini.Set("SyviRia", "Height", Size.Height.ToString(CultureInfo.InvariantCulture));
            }
            ini.Set("SyviRia", "Fps", Fps.ToString(CultureInfo.InvariantCulture));
            // Missing, non-numeric or negative records are written as 0. Valid ones are left
            // alone.
            if (ini.GetInt("Group", "GroupRecord", -1) < 0) ini.Set("Group", "GroupRecord", "0");
            if (ini.GetInt("Server", "ServerRecord", -1) < 0) ini.Set("Server", "ServerRecord", "0");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            ini.Write(path);
        }
    }

    /// <summary>
    /// A line-preserving INI editor: only the keys it is given change, and every other
    /// line, blank lines and notes included, comes back exactly as it was read.
    /// </summary>
    public sealed class IniFile
    {
        // The client's ini files are single-byte, and decoding them that way round-trips every byte.
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        readonly List<string> lines;
        readonly string newLine;

        IniFile(List<string> lines, string newLine) { this.lines = lines; this.newLine = newLine; }

        public static IniFile Read(string path)
        {
            // A missing file, or one of 1 MiB or more, is read as empty.
            string text = File.Exists(path) && new FileInfo(path).Length < 1048576 ? File.ReadAllText(path, Latin1) : "";
            // CRLF is kept if the file has any, otherwise LF. A new or empty file gets CRLF.
            string newLine = text.Contains("\r\n") || text.Length == 0 ? "\r\n" : "\n";
            List<string> lines = new List<string>(text.Replace("\r\n", "\n").Split('\n'));
            // Drops the empty piece left by a trailing newline. Write adds the newline back.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return new IniFile(lines, newLine);
        }

        public void Write(string path)
        {
            File.WriteAllText(path, string.Join(newLine, lines) + newLine, Latin1);
        }

        public string Get(string section, string key)
        {
            int start, end;
            // The first matching key in the section wins, and its value is returned untrimmed.
            if (!FindSection(section, out start, out end)) return null;
            for (int i = start; i < end; i++)
            {
                string value;
                if (KeyOf(lines[i], key, out value)) return value;
            }
            return null;
        }

        public int GetInt(string section, string key, int fallback)
        {
            string value = Get(section, key);
            int number;
            return value != null && int.TryParse(value.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out number) ? number : fallback;
        }

        public void Set(string section, string key, string value)
        {
            string written = key + "=" + value;
            int start, end;
            if (!FindSection(section, out start, out end))
            {
                lines.Add("[" + section + "]");
                lines.Add(written);
                return;
            }
            // The new key goes after the section's last non-blank line, so blank lines before the
            // next section stay below it. In an empty section it goes right after the header.
            int last = start - 1;
            for (int i = start; i < end; i++)
            {
                string existing;
                if (KeyOf(lines[i], key, out existing)) { lines[i] = written; return; }
                if (lines[i].Trim().Length > 0) last = i;
            }
            lines.Insert(last + 1, written);
        }

        /// <summary>
        /// Start is the first line after the first matching header, and end is the next header or
        /// the end of the file. Headers match case-insensitively.
        /// </summary>
        bool FindSection(string section, out int start, out int end)
        {
            start = end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (!trimmed.StartsWith("[", StringComparison.Ordinal)) continue;
                if (start >= 0) { end = i; return true; }
                if (string.Equals(trimmed, "[" + section + "]", StringComparison.OrdinalIgnoreCase)) start = i + 1;
            }
            end = lines.Count;
            return start >= 0;
        }

        /// <summary>
        /// Compares the trimmed text before the first '=' case-insensitively. Lines without '='
        /// never match, and the value is everything after that '='.
        /// </summary>
        static bool KeyOf(string line, string key, out string value)
        {
            value = null;
            int cut = line.IndexOf('=');
            if (cut < 0 || !string.Equals(line.Substring(0, cut).Trim(), key, StringComparison.OrdinalIgnoreCase)) return false;
            value = line.Substring(cut + 1);
            return true;
        }
    }
}
