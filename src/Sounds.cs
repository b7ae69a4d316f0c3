/*
 * Loads four wave files from embedded resources into unmanaged memory once, when the class is
 * first used, and plays them asynchronously through winmm's PlaySound. A resource that is missing
 * or cannot be read becomes a null Sound. Play ignores null, so such a sound stays silent instead
 * of raising an error. Each Sound also carries its length in milliseconds, taken from the wave's
 * chunks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Comet.Patcher
{
    /// <summary>UI sounds: rollover, click, play and error.</summary>
    internal static class Sounds
    {
        const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004;

        [DllImport("winmm.dll", SetLastError = false)]
        static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);

        public sealed class Sound
        {
            /// <summary>
            /// The whole wave file sits here, since SND_MEMORY makes PlaySound read from this
            /// pointer. Asynchronous playback needs it to stay allocated, and nothing in this class
            /// frees it.
            /// </summary>
            internal IntPtr Memory;
            public int Milliseconds;
        }

        public static readonly Sound Hover = Load("hover.wav");
        public static readonly Sound Click = Load("click.wav");
        public static readonly Sound Start = Load("play.wav");
        public static readonly Sound Error = Load("error.wav");

        /// <summary>
        /// Plays the wave from memory without blocking; SND_NODEFAULT keeps the system
        /// sound from playing in its place.
        /// </summary>
        public static void Play(Sound sound)
        {
            if (sound == null) return;
            try { PlaySound(sound.Memory, IntPtr.Zero, SND_MEMORY | SND_ASYNC | SND_NODEFAULT); }
            catch (Exception) { }
        }

        static Sound Load(string name)
        {
            try
            {
                using (Stream stream = typeof(Sounds).Assembly.GetManifestResourceStream("Comet.Patcher.Art." + name))
                {
                    if (stream == null) return null;
                    byte[] wav = new byte[stream.Length];
                    // Read may return fewer bytes than asked, so it loops; a stream that ends
                    // early gives null.
                    for (int read = 0; read < wav.Length; )
                    {
                        int step = stream.Read(wav, read, wav.Length - read);
                        if (step <= 0) return null;
                        read += step;
                    }
                    Sound sound = new Sound { Memory = Marshal.AllocHGlobal(wav.Length), Milliseconds = Length(wav) };
                    Marshal.Copy(wav, 0, sound.Memory, wav.Length);
                    return sound;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Walks the RIFF chunks after the 12-byte file header. The fmt chunk's field at offset 8
        /// is bytes per second, so the data size divided by it gives the duration: 88200 bytes at
        /// 44100 bytes per second is 2000 ms. With no data chunk after fmt, the result is 0.
        /// </summary>
        static int Length(byte[] wav)
        {
            int rate = 0;
            for (int at = 12; at + 8 <= wav.Length; )
            {
                string tag = Encoding.ASCII.GetString(wav, at, 4);
                int size = BitConverter.ToInt32(wav, at + 4);
                if (tag == "fmt " && size >= 12) rate = BitConverter.ToInt32(wav, at + 16);
                if (tag == "data" && rate > 0) return (int)(size * 1000L / rate);
                // An odd-sized chunk is followed by one pad byte.
                at += 8 + size + (size & 1);
            }
            return 0;
        }
    }
}
