/*
 * Starts the patcher and runs its windows one after another under a single message loop. It takes
 * the update address from the Url line of the ini beside the executable, which a --url argument
 * overrides, and takes a session-local mutex so only one instance runs. It then hands control to
 * Flow. Flow shows the splash check first, then does one of three things: ends the loop in check
 * mode, restarts a replaced executable, or shows the launcher. A Retry from the launcher runs a
 * new check. Main returns Flow's ExitCode, or 1 when another instance holds the mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Comet.Patcher.Core;

namespace Comet.Patcher
{
    public static class Program
    {
        public const string DefaultUrl = "https://downloads.example/updates/";
        public const string Title = "SyviRia Conquer";

        [STAThread]
        public static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string url = IniUrl(Path.Combine(folder, "SyviRia.ini")) ?? DefaultUrl;
            bool repair = false, checkOnly = false, offline = false;
            // Arguments that are not recognised are skipped here, but the whole array still goes
            // to Flow, so a restarted patcher gets the same command line.
            for (int i = 0; i < args.Length; i++)
            {
                // The value after --url is consumed and skipped; a trailing --url with nothing
                // after it is ignored.
                if (args[i] == "--url" && i + 1 < args.Length) url = args[++i];
                else if (args[i] == "--repair") repair = true;
                else if (args[i] == "--check") checkOnly = true;
                else if (args[i] == "--offline") offline = true;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The patcher rewrites game files; let only one instance do so.
            using (Mutex guard = new Mutex(false, @"Local\SyviRiaPatcher"))
            {
                bool held;
                // The wait matters when the patcher restarts itself: the new process starts while
                // this one still holds the mutex, which it releases only after Application.Run
                // returns.
                try { held = guard.WaitOne(TimeSpan.FromSeconds(8)); }
                catch (AbandonedMutexException) { held = true; }
                if (!held)
                {
                    MessageBox.Show("The patcher is already running.", Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 1;
                }
                try
                {
                    // A null url puts the splash into offline mode.
                    Flow flow = new Flow(folder, offline ? null : url, repair, checkOnly, args);
                    Application.Run(flow);
                    return flow.ExitCode;
                }
                finally { guard.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Returns the trimmed text after the first line that starts with Url= (in any case) and
        /// has something after the prefix. A missing file, a file over 4096 bytes or a read error
        /// gives null, so the caller falls back to the default.
        /// </summary>
        static string IniUrl(string path)
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
                foreach (string line in File.ReadAllLines(path))
                    if (line.StartsWith("Url=", StringComparison.OrdinalIgnoreCase) && line.TrimEnd().Length > 4)
                        return line.Substring(4).Trim();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        // Runs the window chain without ever nesting message loops.
        sealed class Flow : ApplicationContext
        {
            /// <summary>
            /// Stays 1 until a splash check ends without failure; each later check sets it again.
            /// </summary>
            public int ExitCode = 1;
            readonly string folder, url;
            readonly bool repair, check;
            readonly string[] args;
            readonly PatchLog log;

            public Flow(string folder, string url, bool repair, bool check, string[] args)
            {
                this.folder = folder;
                this.url = url;
                this.repair = repair;
                this.check = check;
                this.args = args;
                log = new PatchLog(Path.Combine(folder, "patcher.log"));
                Check();
            }

            void Check()
            {
                SplashForm splash = new SplashForm(folder, url, repair, log);
                splash.Finished += Checked;
                splash.Show();
            }

            /// <summary>
            /// Runs once the splash has faded out and raised Finished.
            /// </summary>
            void Checked(object sender, EventArgs e)
            {
                SplashForm splash = (SplashForm)sender;
                splash.Close();
                ExitCode = splash.Outcome == SplashForm.Result.Failed ? 1 : 0;
                if (check) { ExitThread(); return; }

                if (splash.Outcome == SplashForm.Result.SelfReplaced)
                {
                    try
                    {
                        // The replaced executable gets the original arguments joined with spaces.
                        // If it starts, this instance ends; if starting fails, the flow falls
                        // through to the launcher with the result it already has.
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args))
                        { WorkingDirectory = folder, UseShellExecute = false });
                        log.Write("The patcher was updated; started it again.");
                        ExitThread();
                        return;
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is IOException)
                    {
                        log.Write("ERROR: could not start the new patcher: " + ex.Message);
                    }
                }
                bool ready = splash.Outcome != SplashForm.Result.Failed;
                // After a failure the launcher gets no engine or result, only the message and a
                // pointer to the log.
                LauncherForm launcher = new LauncherForm(folder, log, ready ? splash.Engine : null,
                    ready ? splash.Patched : null,
                    ready ? null : splash.Message + " Details are in patcher.log in your game folder.");
                launcher.FormClosed += delegate(object s, FormClosedEventArgs a)
                {
                    // A retry builds a new SplashForm; otherwise ending the thread ends
                    // Application.Run and returns Main's exit code.
                    if (launcher.RetryAsked) Check(); else ExitThread();
                };
                launcher.Show();
            }
        }
    }
}
