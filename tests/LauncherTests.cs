/*
 * Drives the launcher window through real WinForms message pumping to check how it works with the
 * settings file and the run line. Settings must be written back as soon as a choice changes,
 * keeping unrelated lines. Play must start the program and close the form, or stay open with an
 * error when the start fails. A saved size must be refitted to the desktop, and Retry inside the
 * program's own window chain must patch again once the site answers. Controls are located by type
 * and position, so tests depend on the form's control order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Comet.Patcher.Core;
using Xunit;

namespace Comet.Patcher.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Tests index these by position: 0 switches screen mode, 1 holds the size and 2 the frame
        /// rate.
        /// </summary>
        static ComboBox[] Choices(Form form) { return form.Controls.OfType<ComboBox>().ToArray(); }

        /// <summary>
        /// Single throws unless the form has exactly one button, which is the Play or Retry action.
        /// </summary>
        static Button Action(Form form) { return form.Controls.OfType<Button>().Single(); }

        /// <summary>
        /// Pumps messages until the condition holds or five seconds have passed.
        /// </summary>
        static void Until(Func<bool> condition)
        {
            // 250 rounds of 20 ms give the five-second cap; reaching it is not an error, so
            // callers assert the condition afterwards.
            for (int wait = 0; wait < 250 && !condition(); wait++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void PlaySavesChangedSettingsStartsTheRunLineAndCloses()
        {
            string game = Game.Folder();
            // CRLF endings, a blank line, a comment and an unrelated section check that saving
            // keeps everything it does not own.
            Game.Write(game, "ini/GameSetUp.ini", "[ScreenMode]\r\nScreenModeRecord=2\r\n\r\n; note\r\n[Other]\r\nKey=Value\r\n");
            PatchLog log = new PatchLog(Path.Combine(game, "patcher.log"));
            PatchEngine engine = new PatchEngine(game, null, null, null, log);
            LauncherForm launcher = new LauncherForm(game, log, engine, new PatchResult { Run = "Conquer.exe play now" }, null);
            launcher.Show();
            // Index 1 here turns ScreenModeRecord 2 into 3, as the expected file shows.
            Choices(launcher)[0].SelectedIndex = 1;
            Choices(launcher)[2].SelectedItem = 144;
            Rectangle desktop = Screen.PrimaryScreen.Bounds;
            // The file is already rewritten before Play is pressed, with missing sections appended
            // after the existing text.
            Assert.Equal("[ScreenMode]\r\nScreenModeRecord=3\r\n\r\n; note\r\n[Other]\r\nKey=Value\r\n[SyviRia]\r\nFps=144\r\n"
                + "[Group]\r\nGroupRecord=0\r\n[Server]\r\nServerRecord=0\r\n", Game.Read(game, "ini/GameSetUp.ini"));
            // With fullscreen chosen, the size box shows the fullscreen size derived from the
            // primary screen.
            Assert.Equal(GameSettings.FullscreenSize(desktop.Width, desktop.Height), Choices(launcher)[1].SelectedItem);

            Action(launcher).PerformClick();
            Until(() => launcher.IsDisposed);
            Assert.True(launcher.IsDisposed);
            // The first word of the run line is the program and the rest, "play now", reaches it
            // as arguments.
            Assert.Equal("play now\n", Game.Read(game, "Conquer.exe.args"));

            using (LauncherForm failing = new LauncherForm(game, log, engine, new PatchResult { Run = "Missing.exe" }, null))
            {
                failing.Show();
                Action(failing).PerformClick();
                // Here the wait runs its full five seconds, because a failed start must leave the
                // form open.
                Until(() => failing.IsDisposed);
                Assert.False(failing.IsDisposed);
                // Controls[0] is the message label, which now holds the start error.
                Assert.StartsWith("The game could not be started", failing.Controls[0].Text);
            }
        }

        [Fact]
        public void SavedWindowThatNoLongerFitsGivesTheBiggestThatDoes()
        {
            string game = Game.Folder();
            // 3840x2160 is saved in windowed mode; on a smaller desktop the launcher falls back to
            // the last, largest fitting window size.
            Game.Write(game, "ini/GameSetUp.ini", "[ScreenMode]\nScreenModeRecord=2\n[SyviRia]\nWidth=3840\nHeight=2160\n");
            Rectangle desktop = Screen.PrimaryScreen.Bounds;
            using (LauncherForm launcher = new LauncherForm(game, new PatchLog(Path.Combine(game, "patcher.log")), null, null, "Failed."))
                Assert.Equal(GameSettings.WindowSizes(desktop.Width, desktop.Height).Last(), Choices(launcher)[1].SelectedItem);
        }

        [Fact]
        public void SettingsRecordsRatesAndSavedLines()
        {
            string game = Game.Folder();
            // Mode 1 loads as fullscreen at the Small size, and 50 is not an offered rate, so it
            // loads as the default.
            Game.Write(game, "ini/GameSetUp.ini", "[ScreenMode]\nScreenModeRecord=1\n[SyviRia]\nWidth=1280\nHeight=800\nFps=50\n[Group]\nGroupRecord=4\n");
            GameSettings settings = GameSettings.Load(game, 2560, 1440);
            Assert.True(settings.Fullscreen);
            Assert.Equal(GameSettings.Small, settings.Size);
            Assert.Equal(GameSettings.DefaultFps, settings.Fps);
            settings.Size = GameSettings.FullscreenSize(2560, 1440);
            settings.Save(game);
            // Only ScreenModeRecord and Fps change; Width and Height keep 1280x800, and the
            // missing Server section is appended.
            Assert.Equal("[ScreenMode]\nScreenModeRecord=3\n[SyviRia]\nWidth=1280\nHeight=800\nFps=60\n[Group]\nGroupRecord=4\n"
                + "[Server]\nServerRecord=0\n", Game.Read(game, "ini/GameSetUp.ini"));
            // On a 2560x1440 desktop the fullscreen choice reloads as 1920x1080.
            Assert.Equal(new ScreenSize(1920, 1080), GameSettings.Load(game, 2560, 1440).Size);
        }

        [Fact]
        public void RetryPatchesOnceTheSiteIsBack()
        {
            using (Site site = new Site())
            {
                string game = Game.Folder();
                Game.Write(site.Folder, "a.txt", "a");
                // The program's own window chain, as Main runs it.
                ApplicationContext flow = (ApplicationContext)Activator.CreateInstance(
                    typeof(Program).GetNestedType("Flow", BindingFlags.NonPublic), game, site.Url, false, false, new string[0]);
                LauncherForm last = null;
                string[] shown = new string[2];
                // The timer fires every 100 ms, so the 600-tick limit ends the run after about a
                // minute if the launchers never appear.
                int ticks = 0, launchers = 0;
                using (System.Windows.Forms.Timer driver = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    driver.Tick += delegate
                    {
                        if (++ticks > 600) flow.ExitThread();
                        LauncherForm launcher = Application.OpenForms.OfType<LauncherForm>().FirstOrDefault();
                        // last keeps each launcher from being handled twice while it stays open
                        // across ticks.
                        if (launcher == null || launcher == last || !launcher.Visible) return;
                        last = launcher;
                        shown[launchers++] = launcher.Controls[0].Text;
                        if (launchers == 1)
                        {
                            // The site is still stopped when the first launcher appears, so its
                            // text is the unreachable error; starting the site before clicking
                            // makes the retry succeed.
                            site.Start();
                            Action(launcher).PerformClick();
                        }
                        else launcher.Close();
                    };
                    driver.Start();
                    Application.Run(flow);
                }
                Assert.Equal(2, launchers);
                Assert.StartsWith("The download site could not be reached", shown[0]);
                Assert.Equal("The game is up to date and ready to play.", shown[1]);
                Assert.Equal("a", Game.Read(game, "a.txt"));
            }
        }
    }
}
