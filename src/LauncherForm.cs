using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Comet.Patcher.Core;

namespace Comet.Patcher
{
    /// <summary>
    /// Opens once the splash is done: the outcome of the check, the game's display settings, and
    /// Play when the game is ready or Retry after a failure.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        readonly string folder;
        readonly PatchLog log;
        readonly PatchEngine engine;
        readonly PatchResult patched;
        readonly string error;
        readonly Rectangle desktop = Screen.PrimaryScreen.Bounds;
        readonly GameSettings settings;
        readonly Label message = new Label();
        readonly ComboBox mode = new ComboBox(), size = new ComboBox(), rate = new ComboBox();
        /// <summary>
        /// Set while the size list is refilled, so the refill itself saves nothing.
        /// </summary>
        bool filling;
        /// <summary>
        /// Retry was pressed: the caller runs a fresh check.
        /// </summary>
        public bool RetryAsked;

        /// <summary>
        /// Engine and patched are set when the game is ready; otherwise error is the message.
        /// </summary>
        public LauncherForm(string folder, PatchLog log, PatchEngine engine, PatchResult patched, string error)
        {
            this.folder = folder;
            this.log = log;
            this.engine = engine;
            this.patched = patched;
            this.error = error;
            Text = Program.Title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 230);

            message.Bounds = new Rectangle(20, 16, 400, 48);
            message.Text = error ?? "The game is up to date and ready to play.";
            Controls.Add(message);
            settings = GameSettings.Load(folder, desktop.Width, desktop.Height);
            AddRow("Screen mode", mode, 76);
            AddRow("Size", size, 108);
            AddRow("Frame rate", rate, 140);
            mode.Items.AddRange(new object[] { "Window", "Full screen" });
            mode.SelectedIndex = settings.Fullscreen ? 1 : 0;
            FillSizes();
            foreach (int fps in GameSettings.FrameRates) rate.Items.Add(fps);
            rate.SelectedItem = settings.Fps;
            mode.SelectedIndexChanged += Changed;
            size.SelectedIndexChanged += Changed;
            rate.SelectedIndexChanged += Changed;

            Button action = new Button { Text = engine != null ? "Play" : "Retry", Bounds = new Rectangle(320, 180, 100, 32) };
            action.Click += engine != null ? (EventHandler)Play : Retry;
            action.MouseEnter += delegate { Sounds.Play(Sounds.Hover); };
            Controls.Add(action);
            AcceptButton = action;
        }

        void AddRow(string caption, ComboBox box, int top)
        {
            Controls.Add(new Label { Text = caption, Bounds = new Rectangle(20, top + 3, 110, 20) });
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Bounds = new Rectangle(140, top, 160, 24);
            Controls.Add(box);
        }

        /// <summary>
        /// Offers the sizes of the screen mode, keeping the chosen size where it is offered, and
        /// otherwise the desktop's size in full screen or the biggest fitting window.
        /// </summary>
        void FillSizes()
        {
            List<ScreenSize> sizes = settings.Fullscreen ? GameSettings.FullscreenSizes(desktop.Width, desktop.Height)
                : GameSettings.WindowSizes(desktop.Width, desktop.Height);
            int at = sizes.IndexOf(settings.Size);
            filling = true;
            size.Items.Clear();
            foreach (ScreenSize each in sizes) size.Items.Add(each);
            size.SelectedIndex = at >= 0 ? at : settings.Fullscreen ? 0 : sizes.Count - 1;
            filling = false;
        }

        void Changed(object sender, EventArgs e)
        {
            if (filling) return;
            if (sender == mode)
            {
                settings.Fullscreen = mode.SelectedIndex == 1;
                FillSizes();
            }
            settings.Size = (ScreenSize)size.SelectedItem;
            settings.Fps = (int)rate.SelectedItem;
            settings.Save(folder);
            log.Write("Display settings saved: " + mode.Text + ", " + settings.Size + ", " + settings.Fps + " fps.");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (error != null) Sounds.Play(Sounds.Error);
        }

        void Play(object sender, EventArgs e)
        {
            Sounds.Play(Sounds.Start);
            try { engine.Launch(patched.Run); }
            catch (PatchException failure)
            {
                message.Text = failure.Message;
                Sounds.Play(Sounds.Error);
                return;
            }
            log.Write("Started the game: " + patched.Run);
            // Closes once the start sound has played.
            Timer wait = new Timer { Interval = Math.Max(1, Sounds.Start == null ? 0 : Sounds.Start.Milliseconds) };
            wait.Tick += delegate { wait.Dispose(); Close(); };
            wait.Start();
        }

        void Retry(object sender, EventArgs e)
        {
            Sounds.Play(Sounds.Click);
            RetryAsked = true;
            Close();
        }
    }
}
