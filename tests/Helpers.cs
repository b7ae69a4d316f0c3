using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Comet.Patcher.Core;
using Xunit;

// The tests share ports, windows and the stand-in site's processes, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Comet.Patcher.Tests
{
    /// <summary>
    /// Game folders in the temporary folder, and the patcher's splash run to its end.
    /// </summary>
    static class Game
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        static readonly string Folders = Path.Combine(Path.GetTempPath(), "syviria-tests");

        static Game()
        {
            if (Directory.Exists(Folders)) Directory.Delete(Folders, true);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Folders, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A game folder holding the stand-in Conquer.exe, and with laidOut the built patcher
        /// beside it as stubs/start lays it out.
        /// </summary>
        public static string Folder(bool laidOut = false)
        {
            string folder = NewFolder();
            File.Copy(Path.Combine(Root, "stubs/Conquer.exe"), Path.Combine(folder, "Conquer.exe"));
            if (laidOut)
                foreach (string name in new[] { "SyviRia.exe", "SyviRia.exe.config", "libuser32.so", "libgdi32.so" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            return folder;
        }

        public static void Write(string folder, string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
            File.WriteAllText(Path.Combine(folder, path), text);
        }

        public static string Read(string folder, string path)
        {
            string file = Path.Combine(folder, path);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>
        /// Shows the splash on the game folder and pumps messages until it has finished.
        /// </summary>
        public static SplashForm Splash(string folder, string url, bool repair = false)
        {
            SplashForm splash = new SplashForm(folder, url, repair, new PatchLog(Path.Combine(folder, "patcher.log")));
            ApplicationContext loop = new ApplicationContext();
            splash.Finished += delegate { loop.ExitThread(); };
            splash.Show();
            Application.Run(loop);
            splash.Close();
            return splash;
        }

        /// <summary>
        /// Runs the laid-out patcher with mono and gives its exit code.
        /// </summary>
        public static int Patcher(string folder, string arguments)
        {
            using (Process patcher = Process.Start(new ProcessStartInfo("mono", "SyviRia.exe " + arguments)
                { WorkingDirectory = folder, UseShellExecute = false }))
            {
                Assert.True(patcher.WaitForExit(60000));
                return patcher.ExitCode;
            }
        }
    }

    /// <summary>
    /// stubs/patch-server on a folder of its own, on a port of its own.
    /// </summary>
    sealed class Site : IDisposable
    {
        static int nextPort = 18230;
        public readonly string Folder = Game.NewFolder();
        readonly int port = nextPort++;
        Process server;

        public string Url { get { return "http://127.0.0.1:" + port + "/"; } }

        public Site Start(string run = "Conquer.exe play", string key = "")
        {
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2} \"{3}\" {4}",
                Path.Combine(Game.Root, "stubs/patch-server"), Folder, port, run, key))
                { UseShellExecute = false, RedirectStandardOutput = true });
            // The site says where it serves once it listens.
            server.StandardOutput.ReadLine();
            return this;
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited) server.Kill();
            server = null;
        }
    }
}
