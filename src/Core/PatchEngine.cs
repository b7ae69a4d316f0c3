using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Comet.Patcher.Core
{
    /// <summary>
    /// Brings a game folder up to the patch site's signed manifest: checks the files, downloads
    /// what changed into a staging folder, installs it only once every download has passed, and
    /// keeps the manifest for the next run and for offline starts.
    /// </summary>
    public sealed class PatchEngine
    {
        const string SavedManifest = "SyviRia.manifest", Staging = "SyviRia.staging";
        const int ManifestLimit = 4 << 20, SignatureLimit = 1024;

        readonly string folder;
        readonly IPatchSource source;
        readonly string[] keys;
        readonly PatchLog log;
        /// <summary>
        /// The running patcher. Installing over it renames it to SelfPath + ".old" first.
        /// </summary>
        public string SelfPath;
        /// <summary>
        /// Called with the stage, the work done and the whole: files while checking and
        /// installing, bytes while downloading.
        /// </summary>
        public Action<string, long, long> Progress = delegate { };

        /// <summary>
        /// The key signs the site's manifest now; the next key lets the site move to it without
        /// stranding installed patchers. A null source can only tell what is installed.
        /// </summary>
        public PatchEngine(string folder, IPatchSource source, string key, string nextKey, PatchLog log)
        {
            this.folder = folder;
            this.source = source;
            keys = new[] { key, nextKey };
            this.log = log;
        }

        /// <summary>
        /// Every failure is a PatchException for the player, logged before it is thrown.
        /// </summary>
        public PatchResult Run(bool repair)
        {
            try { return Update(repair); }
            catch (PatchException error)
            {
                log.Write("ERROR: " + error.Message);
                throw;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                throw Fail("The game files could not be updated (" + error.Message + ").");
            }
        }

        PatchResult Update(bool repair)
        {
            if (SelfPath != null) File.Delete(SelfPath + ".old");
            byte[] text = source.GetSmall("manifest", ManifestLimit);
            byte[] signature = source.GetSmall("manifest.sig", SignatureLimit);
            PatchManifest manifest = PatchManifest.Verified(text, signature, keys);

            // A file whose size matches and whose hash the saved manifest already lists is
            // current without hashing it, unless this is a repair.
            PatchManifest installed = Installed();
            HashSet<string> known = new HashSet<string>();
            if (installed != null && !repair)
                foreach (PatchManifest.Entry entry in installed.Files) known.Add(entry.Hash + " " + entry.Path);
            List<PatchManifest.Entry> stale = new List<PatchManifest.Entry>();
            long total = 0;
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                Progress("Checking files", i, manifest.Files.Count);
                PatchManifest.Entry entry = manifest.Files[i];
                FileInfo file = new FileInfo(Path.Combine(folder, entry.Path));
                if (file.Exists && file.Length == entry.Size
                    && (known.Contains(entry.Hash + " " + entry.Path) || Hash(file.FullName) == entry.Hash)) continue;
                stale.Add(entry);
                total += entry.Size;
            }
            log.Write("Checked " + manifest.Files.Count + " files against " + source + (repair ? " for a repair" : "")
                + "; " + stale.Count + " to update.");

            string staging = Path.Combine(folder, Staging);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            long done = 0;
            for (int i = 0; i < stale.Count; i++) done = Download(stale[i], Path.Combine(staging, i.ToString()), done, total);

            PatchResult result = new PatchResult { Run = manifest.Run };
            for (int i = 0; i < stale.Count; i++)
            {
                Progress("Installing", i, stale.Count);
                result.SelfReplaced |= Install(stale[i], Path.Combine(staging, i.ToString()));
            }
            Directory.Delete(staging, true);
            File.WriteAllBytes(Path.Combine(folder, SavedManifest), text);
            File.WriteAllBytes(Path.Combine(folder, SavedManifest + ".sig"), signature);
            return result;
        }

        /// <summary>
        /// Unzips one object into the staging file and checks it against its size and hash.
        /// Returns the bytes done so far.
        /// </summary>
        long Download(PatchManifest.Entry entry, string staged, long done, long total)
        {
            try
            {
                using (Stream body = source.OpenObject(entry.Hash))
                using (GZipStream unzipped = new GZipStream(body, CompressionMode.Decompress))
                using (FileStream file = File.Create(staged))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] chunk = new byte[65536];
                    long size = 0;
                    int read;
                    // Stops once the object outgrows its size, so a wrong one cannot fill the disk.
                    while (size <= entry.Size && (read = unzipped.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        sha.TransformBlock(chunk, 0, read, null, 0);
                        file.Write(chunk, 0, read);
                        size += read;
                        Progress("Downloading", done + size, total);
                    }
                    sha.TransformFinalBlock(chunk, 0, 0);
                    if (size != entry.Size || PatchManifest.Hex(sha.Hash) != entry.Hash)
                        throw new PatchException("The download site sent a damaged copy of " + entry.Path + ". Nothing was changed.");
                }
            }
            catch (Exception error) when (error is IOException || error is InvalidDataException)
            {
                throw new PatchException("The download of " + entry.Path + " failed (" + error.Message + "). Nothing was changed.");
            }
            return done + entry.Size;
        }

        /// <summary>
        /// Moves a staged file into place. Returns true when it replaced the running patcher.
        /// </summary>
        bool Install(PatchManifest.Entry entry, string staged)
        {
            string target = Path.GetFullPath(Path.Combine(folder, entry.Path));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // A running program can be renamed but not overwritten.
            bool self = SelfPath != null && string.Equals(target, Path.GetFullPath(SelfPath), StringComparison.OrdinalIgnoreCase);
            if (self) File.Move(SelfPath, SelfPath + ".old");
            else if (File.Exists(target)) File.Delete(target);
            File.Move(staged, target);
            log.Write("Updated " + entry.Path + ".");
            return self;
        }

        static string Hash(string path)
        {
            using (FileStream file = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return PatchManifest.Hex(sha.ComputeHash(file));
        }

        /// <summary>
        /// The manifest saved by the last update, while it still verifies; null otherwise.
        /// </summary>
        PatchManifest Installed()
        {
            string text = Path.Combine(folder, SavedManifest), signature = text + ".sig";
            if (!File.Exists(text) || !File.Exists(signature)) return null;
            try { return PatchManifest.Verified(File.ReadAllBytes(text), File.ReadAllBytes(signature), keys); }
            catch (PatchException) { return null; }
        }

        public string InstalledRun()
        {
            PatchManifest installed = Installed();
            return installed == null ? null : installed.Run;
        }

        /// <summary>
        /// Starts a run line's program from the game folder, with its arguments.
        /// </summary>
        public void Launch(string run)
        {
            string[] parts = run.Split(new[] { ' ' }, 2);
            try
            {
                using (Process.Start(new ProcessStartInfo(Path.Combine(folder, parts[0]), parts.Length > 1 ? parts[1] : "")
                    { WorkingDirectory = folder, UseShellExecute = false })) { }
            }
            catch (Exception error) when (error is Win32Exception || error is IOException)
            {
                throw Fail("The game could not be started (" + error.Message + ").");
            }
        }

        PatchException Fail(string message)
        {
            log.Write("ERROR: " + message);
            return new PatchException(message);
        }
    }
}
