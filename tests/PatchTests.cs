/*
 * Runs the patcher end to end against a local test site, as a separate process or through the
 * splash form, and checks the manifest and download source directly. The tests cover exit codes,
 * which files get rewritten, repair of same-size damage, signature and object checks that must
 * leave the game untouched, and self-update with relaunch. They also cover the offline fallback to
 * a saved run line. The last two tests build signed manifests by hand and feed malformed lines and
 * hostile paths to the parser and the HTTP source.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Comet.Patcher.Core;
using Xunit;

namespace Comet.Patcher.Tests
{
    public class PatchTests
    {
        [Fact]
        public void CheckEndsZeroWithTheSitesFilesAndOneWithoutConquer()
        {
            using (Site site = new Site())
            {
                Game.Write(site.Folder, "data/notes.txt", "notes");
                site.Start();
                string game = Game.Folder(laidOut: true);
                File.WriteAllText(Path.Combine(game, "SyviRia.ini"), "Url=" + site.Url + "\n");
                // --check exits 0 after installing the site's files into the laid-out game.
                Assert.Equal(0, Game.Patcher(game, "--check"));
                Assert.Equal("notes", Game.Read(game, "data/notes.txt"));
                File.Delete(Path.Combine(game, "Conquer.exe"));
                // Without Conquer.exe the same check exits 1.
                Assert.Equal(1, Game.Patcher(game, "--check"));
            }
        }

        [Fact]
        public void UpdateInstallsNewAndChangedFilesAndGivesTheRunLine()
        {
            using (Site site = new Site())
            {
                string game = Game.Folder();
                Game.Write(game, "same.txt", "same");
                Game.Write(game, "changed.txt", "old");
                // An old timestamp makes a rewrite of the unchanged file visible in the final
                // assertion.
                File.SetLastWriteTimeUtc(Path.Combine(game, "same.txt"), new DateTime(2020, 1, 1));
                Game.Write(site.Folder, "same.txt", "same");
                Game.Write(site.Folder, "changed.txt", "new!");
                Game.Write(site.Folder, "data/new.txt", "new file");
                // The argument becomes the manifest's run line.
                site.Start("Conquer.exe play fast");

                SplashForm splash = Game.Splash(game, site.Url);
                Assert.Equal(SplashForm.Result.Ready, splash.Outcome);
                Assert.Equal("Conquer.exe play fast", splash.Patched.Run);
                Assert.Equal("new!", Game.Read(game, "changed.txt"));
                Assert.Equal("new file", Game.Read(game, "data/new.txt"));
                // The timestamp is kept, so identical files are not downloaded again.
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(Path.Combine(game, "same.txt")));
            }
        }

        [Fact]
        public void RepairMendsSameSizeDamageOnlyWhenAsked()
        {
            using (Site site = new Site())
            {
                string game = Game.Folder();
                Game.Write(site.Folder, "data.bin", "good");
                site.Start();
                Assert.Equal(SplashForm.Result.Ready, Game.Splash(game, site.Url).Outcome);
                // Same length as "good", so the ordinary pass leaves it alone and only the repair
                // pass restores it.
                Game.Write(game, "data.bin", "evil");
                Assert.Equal(SplashForm.Result.Ready, Game.Splash(game, site.Url).Outcome);
                Assert.Equal("evil", Game.Read(game, "data.bin"));
                Assert.Equal(SplashForm.Result.Ready, Game.Splash(game, site.Url, repair: true).Outcome);
                Assert.Equal("good", Game.Read(game, "data.bin"));
            }
        }

        [Fact]
        public void ForeignSignatureAndDamagedObjectChangeNothing()
        {
            string game = Game.Folder();
            Game.Write(game, "a.txt", "old");
            using (Site site = new Site())
            {
                Game.Write(site.Folder, "a.txt", "new");
                Game.Write(site.Folder, "b.txt", "b");
                // A key other than the site's own, so the manifest's signature cannot verify.
                site.Start(key: "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff");
                SplashForm splash = Game.Splash(game, site.Url);
                Assert.Equal(SplashForm.Result.Failed, splash.Outcome);
                Assert.Contains("not signed", splash.Message);
            }
            using (Site site = new Site())
            {
                Game.Write(site.Folder, "a.txt", "new");
                Game.Write(site.Folder, "b.txt", "b");
                site.Start();
                // The site's manifest was made at its start, so the object no longer matches it.
                Game.Write(site.Folder, "b.txt", "x");
                SplashForm splash = Game.Splash(game, site.Url);
                Assert.Equal(SplashForm.Result.Failed, splash.Outcome);
                Assert.Contains("damaged copy of b.txt", splash.Message);
            }
            // Neither failure installs anything: a.txt keeps its old content and b.txt is never
            // created.
            Assert.Equal("old", Game.Read(game, "a.txt"));
            Assert.Null(Game.Read(game, "b.txt"));
            Assert.Contains("ERROR: The download site sent a damaged copy", Game.Read(game, "patcher.log"));
        }

        [Fact]
        public void SelfUpdateInstallsTheNewPatcherAndStartsItWithTheSameArguments()
        {
            using (Site site = new Site())
            {
                // The laid-out folder holds the built patcher as SyviRia.exe, the file the site
                // offers a replacement for.
                string game = Game.Folder(laidOut: true), self = Path.Combine(game, "SyviRia.exe");
                File.WriteAllText(Path.Combine(game, "SyviRia.ini"), "Url=" + site.Url + "\n");
                // The new patcher is the built one with a byte more, so it runs and its hash differs.
                File.WriteAllBytes(Path.Combine(site.Folder, "SyviRia.exe"), File.ReadAllBytes(self).Concat(new byte[] { 2 }).ToArray());
                site.Start();
                Assert.Equal(0, Game.Patcher(game, "--repair"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(site.Folder, "SyviRia.exe")), File.ReadAllBytes(self));
                // The new one checks again for a repair, finds all current, removes the old one and
                // opens the launcher.
                for (int wait = 0; wait < 300 && !Game.Read(game, "patcher.log").Contains("repair; 0 to update"); wait++)
                    System.Threading.Thread.Sleep(100);
                // pkill stops the relaunched patcher, found by its command line, so it does not
                // outlive the test.
                Process.Start("pkill", "-f " + self).WaitForExit();
                Assert.Contains("for a repair; 0 to update", Game.Read(game, "patcher.log"));
                Assert.False(File.Exists(self + ".old"));
            }
        }

        [Fact]
        public void OfflineStartsTheSavedRunLineWhileItVerifies()
        {
            string game = Game.Folder();
            Assert.Equal("Conquer.exe", Game.Splash(game, null).Patched.Run);
            using (Site site = new Site())
            {
                Game.Write(site.Folder, "a.txt", "a");
                site.Start("Conquer.exe saved");
                Assert.Equal(SplashForm.Result.Ready, Game.Splash(game, site.Url).Outcome);
            }
            Assert.Equal("Conquer.exe saved", Game.Splash(game, null).Patched.Run);
            // The appended line no longer matches the saved manifest's signature, so the run line
            // falls back to plain Conquer.exe.
            File.AppendAllText(Path.Combine(game, "SyviRia.manifest"), "run Conquer.exe forged\n");
            Assert.Equal("Conquer.exe", Game.Splash(game, null).Patched.Run);
        }

        [Fact]
        public void ManifestTakesEitherKeyAndRefusesBrokenLines()
        {
            // 64 hex characters give a 32-byte key for each of the current and next keys.
            string key = new string('1', 64), next = new string('2', 64), hash = new string('a', 64);
            // CRLF endings are accepted, and the path is the rest of the line after the size, so
            // "data/a b.txt" keeps its space.
            byte[] text = Encoding.UTF8.GetBytes("run Conquer.exe play\r\n" + hash + " 5 data/a b.txt\n");
            // Signed with the second key, and still accepted because either key may match.
            PatchManifest manifest = PatchManifest.Verified(text, Signature(text, next), key, next);
            Assert.Equal("Conquer.exe play", manifest.Run);
            Assert.Equal("data/a b.txt", manifest.Files[0].Path);
            Assert.Equal(5, manifest.Files[0].Size);
            // A third key matches neither, so verification throws.
            Assert.Throws<PatchException>(() => PatchManifest.Verified(text, Signature(text, new string('3', 64)), key, next));

            foreach (string broken in new[]
            {
                hash + " 5 a.txt",                          // no run line
                "run ../Conquer.exe",
                "run Conquer.exe\n" + hash.ToUpperInvariant() + " 5 a.txt",
                "run Conquer.exe\n" + hash + " -5 a.txt",
                "run Conquer.exe\n" + hash + " 5",
                "run Conquer.exe\n" + hash + " 5 /etc/passwd",
                "run Conquer.exe\n" + hash + " 5 \\windows\\a.dll",
                "run Conquer.exe\n" + hash + " 5 C:a.dll",
                "run Conquer.exe\n" + hash + " 5 data/../../a.dll",
            })
                Assert.Throws<PatchException>(() => PatchManifest.Parse(broken));
        }

        /// <summary>
        /// HMAC-SHA256 of the manifest bytes under the given hex key, returned as lowercase hex in
        /// ASCII, the shape the manifest's signature takes.
        /// </summary>
        static byte[] Signature(byte[] text, string key)
        {
            using (HMACSHA256 mac = new HMACSHA256(PatchManifest.Bytes(key)))
                return Encoding.ASCII.GetBytes(PatchManifest.Hex(mac.ComputeHash(text)));
        }

        [Fact]
        public void HttpSourceRefusesOtherSchemesMissingFilesAndOversizedOnes()
        {
            // Only HTTP-style URLs are taken, so a file URL throws when the source is built.
            Assert.Throws<PatchException>(() => new HttpSource("file:///etc/"));
            using (Site site = new Site())
            {
                Game.Write(site.Folder, "a.txt", "a");
                site.Start();
                // The trailing slash is trimmed to show the source joins paths onto a base URL
                // without one.
                HttpSource source = new HttpSource(site.Url.TrimEnd('/'));
                Assert.StartsWith("run Conquer.exe", Encoding.UTF8.GetString(source.GetSmall("manifest", 1000)));
                Assert.Contains("404", Assert.Throws<PatchException>(() => source.GetSmall("missing", 1000)).Message);
                // The 10-byte limit is smaller than the manifest, so the read is refused.
                Assert.Contains("too large", Assert.Throws<PatchException>(() => source.GetSmall("manifest", 10)).Message);
                // Object names that climb out of the site folder are refused.
                Assert.Throws<PatchException>(() => source.OpenObject("../manifest"));
            }
        }
    }
}
