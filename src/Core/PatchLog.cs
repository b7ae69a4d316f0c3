using System;
using System.Globalization;
using System.IO;

namespace Comet.Patcher.Core
{
    /// <summary>
    /// Appends one timed line a call to patcher.log. The splash's worker and the UI thread write at
    /// once, so writes take turns; a log that cannot be written is skipped and never stops the
    /// patcher.
    /// </summary>
    public sealed class PatchLog
    {
        readonly string path;
        readonly object gate = new object();

        public PatchLog(string path) { this.path = path; }

        public void Write(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + message + Environment.NewLine;
            lock (gate)
            {
                try { File.AppendAllText(path, line); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
