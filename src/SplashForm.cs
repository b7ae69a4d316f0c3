/*
 * Shows a borderless layered window that runs the update on a worker thread while a logo fills
 * from dim to gold. The worker reports stages to OnProgress, which turns them into a target fill
 * under a lock. A 15 ms timer runs Frame on the UI thread: it eases the fill toward that target,
 * sweeps a shine once the fill is full, then fades the window out and raises Finished. Each frame
 * is drawn with GDI+ into a premultiplied 32-bit DIB section and presented through
 * UpdateLayeredWindow, so per-pixel alpha shows. The Finished handler reads Engine, Patched,
 * Message and Outcome, which the worker sets.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Comet.Patcher.Core;

namespace Comet.Patcher
{
    internal sealed class SplashForm : Form
    {
        public enum Result { Ready, Failed, SelfReplaced }
        readonly string folder, url;
        readonly bool repair;
        readonly PatchLog log;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly System.Windows.Forms.Timer frames = new System.Windows.Forms.Timer();
        /// <summary>
        /// Guards target, finished and stage, which the worker writes and Frame reads.
        /// </summary>
        readonly object gate = new object();
        string stage = "";
        /// <summary>
        /// The three times are in seconds on clock, -1 until reached, and each is set once.
        /// </summary>
        float target, finishedAt = -1, shineAt = -1, fadeAt = -1;
        /// <summary>
        /// The fill shown on screen, from 0 to 1, which lags behind target; only the UI thread
        /// touches it.
        /// </summary>
        float fill;
        bool finished, done;
        public string Message;
        public PatchEngine Engine;
        public PatchResult Patched;
        public event EventHandler Finished;
        /// <summary>
        /// Starts as Failed, so any path out of Work that doesn't set it counts as a failure.
        /// </summary>
        public Result Outcome = Result.Failed;

        // Layout in pixels at 96 DPI, scaled for high-DPI screens.
        const int LayoutWidth = 820, LayoutHeight = 400;
        const int LogoX = 90, LogoY = 72, LogoWidth = 640;
        /// <summary>
        /// The fill never moves faster than the whole logo in 1.3 seconds.
        /// </summary>
        const float ShortestFill = 1.3f;
        const float ShineSeconds = .75f;
        const float FadeInSeconds = .45f;
        const float FadeOutSeconds = .35f;

        readonly float scale;
        readonly int width, height;
        readonly Rectangle logo;
        Bitmap gold, dim, shadow;
        byte[] letters;
        Embers embers;
        Font font;
        IntPtr screenDc, memoryDc, dib, oldBitmap, bits;
        Bitmap canvas;
        Graphics graphics;

        public SplashForm(string folder, string url, bool repair, PatchLog log)
        {
            this.folder = folder;
            this.url = url;
            this.repair = repair;
            this.log = log;
            // scale never drops below 1, so the layout doesn't shrink below 96 DPI; at 144 DPI,
            // 1.5 gives a 1230 x 600 window.
            using (Graphics pixels = Graphics.FromHwnd(IntPtr.Zero)) scale = Math.Max(1f, pixels.DpiX / 96f);
            width = (int)(LayoutWidth * scale);
            height = (int)(LayoutHeight * scale);

            Text = Program.Title;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            // Centred in the primary working area, then raised by a tenth of the window's height.
            Bounds = new Rectangle(screen.X + (screen.Width - width) / 2,
                screen.Y + (screen.Height - height) / 2 - height / 10, width, height);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            // The three letter variants share one silhouette: filling is a uniform colour
            // change plus an alpha mask, so a partially filled logo never reshapes.
            using (Bitmap picture = Art.Load("logo.png"))
            {
                // The height keeps the picture's aspect ratio at the scaled 640-pixel width.
                int logoWidth = (int)(LogoWidth * scale), logoHeight = logoWidth * picture.Height / picture.Width;
                logo = new Rectangle((int)(LogoX * scale), (int)(LogoY * scale), logoWidth, logoHeight);
                gold = Art.Scaled(picture, logoWidth, logoHeight);
            }
            // dim is the gold logo darkened, with its alpha multiplied by .62.
            dim = Art.Recoloured(gold, new System.Drawing.Imaging.ColorMatrix(new float[][]
            {
                new float[] {  .10f,  .07f, .040f, 0, 0 },
                new float[] {  .16f,  .11f, .060f, 0, 0 },
                new float[] {  .03f,  .02f, .010f, 0, 0 },
                new float[] {     0f,    0f,   0f, .62f, 0 },
                new float[] { .0900f, .0600f, .0350f, 0, 1 }
            }));
            // Each logo pixel's alpha, row-major at logo size, which Lighten uses to weight its
            // highlights.
            letters = Opacities(gold);
            shadow = Art.Shadow(gold, .55f, 12);

            // The source rectangle is in unscaled layout units, because embers are drawn after
            // ScaleTransform.
            embers = new Embers(scale) { Source = new RectangleF(130, 192, 560, 110), Rate = 18, Speed = 22 };
            font = new Font("Segoe UI Semibold", 13 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            frames.Interval = 15;
            frames.Tick += delegate { Frame(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                // A layered window takes its whole image from UpdateLayeredWindow in Present
                // rather than from painting.
                parameters.ExStyle |= 0x00080000; // WS_EX_LAYERED
                return parameters;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            screenDc = Native.GetDC(IntPtr.Zero);
            memoryDc = Native.CreateCompatibleDC(screenDc);
            // The negative height makes the DIB top-down, so row y starts at bits + y * width * 4,
            // the same addressing Lighten uses.
            Native.BITMAPINFO info = new Native.BITMAPINFO
            {
                biSize = Marshal.SizeOf(typeof(Native.BITMAPINFO)),
                biWidth = width, biHeight = -height,
                biPlanes = 1, biBitCount = 32
            };
            dib = Native.CreateDIBSection(screenDc, ref info, Native.DIB_RGB_COLORS, out bits, IntPtr.Zero, 0);
            oldBitmap = Native.SelectObject(memoryDc, dib);
            // The Bitmap wraps the DIB's own memory, so GDI+ drawing and Lighten's raw edits land
            // in the pixels that Present shows; its premultiplied format matches AC_SRC_ALPHA.
            canvas = new Bitmap(width, height, width * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
            graphics = Graphics.FromImage(canvas);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Draws and presents a first frame during load, before the timer runs.
            Frame();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            frames.Start();
            // As a background thread, the worker does not keep the process alive once the message
            // loop ends.
            Thread worker = new Thread(Work) { IsBackground = true };
            worker.Start();
        }

        void Work()
        {
            try
            {
                // Failures thrown as PatchException show their message to the user unchanged,
                // while other exceptions are also logged in full.
                if (!System.IO.File.Exists(System.IO.Path.Combine(folder, "Conquer.exe")))
                    throw new PatchException("Put this program in your Conquer folder, next to Conquer.exe, and start it from there.");
                if (url == null)
                {
                    Offline();
                    return;
                }
                PatchEngine engine = new PatchEngine(folder, new HttpSource(url),
                    "bbd9bb73dddc1af79c810f3582c3d02e03325d69a8c53963b92d3fdfd2459b10",
                    "e357c5baf72fc98b3fcc993e824bf968b0c72d5bc93114699bce81c02f0fd34f", log);
                engine.SelfPath = Application.ExecutablePath;
                engine.Progress = OnProgress;
                // Run blocks this thread, and progress comes back through OnProgress on it.
                PatchResult result = engine.Run(repair);
                Engine = engine;
                Patched = result;
                Outcome = result.SelfReplaced ? Result.SelfReplaced : Result.Ready;
            }
            catch (PatchException error)
            {
                Message = error.Message;
            }
            catch (Exception error)
            {
                log.Write("ERROR: " + error);
                Message = "Something unexpected went wrong: " + error.Message;
            }
            // A failure leaves target where progress left it, so Frame fades out without filling
            // or shining.
            lock (gate) { if (Outcome != Result.Failed) target = 1f; finished = true; }
        }

        /// <summary>
        /// With no update source, it shows 40 steps of 40 ms of checking, then reads the file to
        /// run from the engine, or uses Conquer.exe if there is none.
        /// </summary>
        void Offline()
        {
            log.Write("Offline: no update.");
            for (int ticks = 1; ticks <= 40; ticks++)
            {
                Thread.Sleep(40);
                OnProgress("Checking files", ticks, 40);
            }
            PatchEngine engine = new PatchEngine(folder, null,
                "bbd9bb73dddc1af79c810f3582c3d02e03325d69a8c53963b92d3fdfd2459b10",
                "e357c5baf72fc98b3fcc993e824bf968b0c72d5bc93114699bce81c02f0fd34f", log);
            Engine = engine;
            Patched = new PatchResult { Run = engine.InstalledRun() ?? "Conquer.exe" };
            Outcome = Result.Ready;
            lock (gate) { target = 1f; finished = true; }
        }

        /// <summary>
        /// Maps each stage to a band of the bar: checking 3 to 40%, downloading 40 to 90%,
        /// installing 90 to 100%, and any other stage 3%. Downloading half done gives .40 + .50 ×
        /// .5 = .65. Math.Max keeps the bar from moving backwards.
        /// </summary>
        void OnProgress(string stage, long done, long total)
        {
            float fraction = total > 0 ? Clamp((float)done / total) : 0;
            float value;
            if (stage.StartsWith("Checking files", StringComparison.Ordinal)) value = .03f + .37f * fraction;
            else if (stage.StartsWith("Downloading", StringComparison.Ordinal)) value = .40f + .50f * fraction;
            else if (stage.StartsWith("Installing", StringComparison.Ordinal)) value = .90f + .10f * fraction;
            else value = .03f;
            // A percentage is added unless the total is unknown or the stage is installing.
            string label = total > 0 && !stage.StartsWith("Installing", StringComparison.Ordinal)
                ? stage + "  " + (int)(fraction * 100) + "%" : stage;
            lock (gate) { target = Math.Max(target, value); this.stage = label; }
        }

        static float Clamp(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }

        void Frame()
        {
            if (graphics == null || done) return;
            float now = (float)clock.Elapsed.TotalSeconds;
            // Capping the step at 0.1 s keeps a stalled timer from making the animation jump.
            float delta = Math.Min(.1f, now - last);
            last = now;
            float wanted;
            bool isFinished;
            string status;
            lock (gate) { wanted = target; isFinished = finished; status = stage; }

            float gap = wanted - fill;
            if (gap > 0)
                fill += Math.Min(gap, Math.Min(delta / ShortestFill, Math.Max(gap * delta * 4, delta * .08f)));
            if (isFinished && finishedAt < 0) finishedAt = now;
            // A failure fades at once. A success waits for a full bar, sweeps the shine, and fades
            // ShineSeconds later.
            if (isFinished && fadeAt < 0)
            {
                if (Outcome == Result.Failed) fadeAt = now;
                else if (shineAt < 0 && fill >= .999f) shineAt = now;
                else if (shineAt >= 0 && now - shineAt >= ShineSeconds) fadeAt = now;
            }
            // The fade-in is measured from construction, when clock started.
            float opacity = Math.Min(1, now / FadeInSeconds);
            if (fadeAt >= 0) opacity = Math.Max(0, 1 - (now - fadeAt) / FadeOutSeconds);
            embers.Spawning = fadeAt < 0;
            embers.Step(delta);
            // Status text appears only after 1.5 s and only while the work is still running.
            Draw(now, opacity, now > 1.5f && !isFinished ? status : null);
            Present(opacity);
            // done makes this happen once, after the window is fully transparent; Finished's
            // handler closes the form.
            if (fadeAt >= 0 && opacity <= 0)
            {
                done = true;
                frames.Stop();
                if (Finished != null) Finished(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Clock time of the previous frame, in seconds.
        /// </summary>
        float last;

        void Draw(float now, float opacity, string text)
        {
            graphics.ResetTransform();
            graphics.ResetClip();
            graphics.Clear(Color.Transparent);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            graphics.DrawImage(shadow, logo.X, logo.Y + 4 * scale, logo.Width, logo.Height);
            graphics.DrawImage(dim, logo);
            float edge = logo.X + logo.Width * fill;
            if (fill > 0)
            {
                // The clip shows gold only left of the fill edge, over the dim copy.
                graphics.SetClip(new RectangleF(logo.X, 0, edge - logo.X, height));
                graphics.DrawImage(gold, logo);
                graphics.ResetClip();
            }

            // The highlights are read back from the gold band that was just composited, and
            // GDI+ may still have it in its own buffer: flush before looking at our pixels.
            graphics.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);
            // The gleam rises quadratically from 0 at 56 scaled pixels behind the edge to .65 at
            // the edge; halfway there it is .1625.
            if (fill > .002f && fill < .999f)
            {
                float gleam = 56 * scale;
                Lighten((int)(edge - gleam), (int)edge + 1, delegate(int x, int y)
                {
                    float ahead = (x - (edge - gleam)) / gleam;
                    return ahead > 0 && ahead <= 1 ? .65f * ahead * ahead : 0;
                });
            }
            if (shineAt >= 0)
            {
                float age = Math.Min(1, (now - shineAt) / ShineSeconds);
                float half = 55 * scale, slant = logo.Height * .45f;
                // Over ShineSeconds the band travels from just left of the logo to past its right
                // edge, slant included.
                float centre = logo.X - half + (logo.Width + half * 2 + slant) * age;
                Lighten((int)(centre - half - slant), (int)(centre + half) + 1, delegate(int x, int y)
                {
                    // The axis shifts left by up to slant from top to bottom, so the band leans,
                    // and its strength falls off quadratically to 0 at half from the axis.
                    float axis = centre - slant * (y - logo.Top) / logo.Height;
                    float offset = Math.Abs(x - axis) / half;
                    return offset < 1 ? .8f * (1 - offset) * (1 - offset) : 0;
                });
            }
            graphics.ScaleTransform(scale, scale);
            embers.Draw(graphics, 1);
            if (!string.IsNullOrEmpty(text))
            {
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
                using (SolidBrush dark = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                using (SolidBrush goldText = new SolidBrush(Color.FromArgb(235, 232, 210, 160)))
                {
                    // The font is already scaled, so text is drawn untransformed, with a dark copy
                    // 1.5 scaled pixels down and right.
                    graphics.ResetTransform();
                    RectangleF rect = new RectangleF(0, logo.Bottom + 18 * scale, width, 30 * scale);
                    rect.Offset(1.5f * scale, 1.5f * scale);
                    graphics.DrawString(text, font, dark, rect, format);
                    rect.Offset(-1.5f * scale, -1.5f * scale);
                    graphics.DrawString(text, font, goldText, rect, format);
                }
            }
            // Pending GDI+ drawing must reach the DIB before Present hands it to the window.
            graphics.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);
        }

        // Brightens the logo's pixels between the given columns by amount(x, y), weighted
        // by the letters' opacity.
        void Lighten(int left, int right, Func<int, int, float> amount)
        {
            // Columns are clamped to the logo and rows to the canvas, so the raw pointer stays
            // inside the DIB.
            left = Math.Max(left, logo.Left);
            right = Math.Min(right, logo.Right);
            if (right <= left) return;
            int span = right - left;
            int[] line = new int[span];
            int rows = Math.Min(height, logo.Bottom), firstRow = Math.Max(0, logo.Top);
            for (int y = firstRow; y < rows; y++)
            {
                IntPtr at = bits + (y * width + left) * 4;
                Marshal.Copy(at, line, 0, span);
                // With this offset, letters[shapeRow + canvas x] is the logo-local pixel for
                // canvas column x on row y.
                int shapeRow = (y - logo.Top) * logo.Width - logo.Left;
                for (int x = 0; x < span; x++)
                {
                    int opacity = letters[shapeRow + left + x];
                    if (opacity == 0) continue;
                    float brightness = amount(left + x, y) * opacity / 255f;
                    if (brightness <= 0) continue;
                    int pixel = line[x], alpha = (pixel >> 24) & 0xFF;
                    int r = (pixel >> 16) & 0xFF, g = (pixel >> 8) & 0xFF, b = pixel & 0xFF;
                    // In premultiplied form a channel equal to alpha is white at that opacity, so
                    // each channel moves toward alpha without changing transparency: alpha 200,
                    // red 100 and brightness .5 give 150.
                    r += (int)((alpha - r) * brightness);
                    g += (int)((alpha - g) * brightness);
                    b += (int)((alpha - b) * brightness);
                    line[x] = (alpha << 24) | (r << 16) | (g << 8) | b;
                }
                Marshal.Copy(line, 0, at, span);
            }
        }

        /// <summary>
        /// Copies the top byte, the alpha, of each pixel read as 32bpp ARGB, row by row using the
        /// stride.
        /// </summary>
        static byte[] Opacities(Bitmap picture)
        {
            byte[] value = new byte[picture.Width * picture.Height];
            System.Drawing.Imaging.BitmapData data = picture.LockBits(
                new Rectangle(0, 0, picture.Width, picture.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                int[] row = new int[picture.Width];
                for (int y = 0; y < picture.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, picture.Width);
                    for (int x = 0; x < picture.Width; x++) value[y * picture.Width + x] = (byte)(row[x] >> 24);
                }
            }
            finally { picture.UnlockBits(data); }
            return value;
        }

        void Present(float opacity)
        {
            Native.SIZE size = new Native.SIZE { cx = width, cy = height };
            Native.POINT zero = new Native.POINT();
            Native.POINT position = new Native.POINT { x = Left, y = Top };
            Native.BLENDFUNCTION blend = new Native.BLENDFUNCTION
            {
                BlendOp = Native.AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = (byte)(Clamp(opacity) * 255),
                AlphaFormat = Native.AC_SRC_ALPHA
            };
            Native.UpdateLayeredWindow(Handle, screenDc, ref position, ref size, memoryDc,
                ref zero, 0, ref blend, Native.ULW_ALPHA);
        }

        /// <summary>
        /// Managed objects are released only when disposing, but the GDI handles are always
        /// released. Each handle is zeroed afterwards so a second call skips it. The old bitmap is
        /// selected back into the DC before the DC and the DIB are deleted.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                frames.Dispose();
                if (graphics != null) graphics.Dispose();
                if (canvas != null) canvas.Dispose();
                if (gold != null) gold.Dispose();
                if (dim != null) dim.Dispose();
                if (shadow != null) shadow.Dispose();
                if (embers != null) embers.Dispose();
                if (font != null) font.Dispose();
            }
            if (memoryDc != IntPtr.Zero)
            {
                Native.SelectObject(memoryDc, oldBitmap);
                Native.DeleteDC(memoryDc);
                memoryDc = IntPtr.Zero;
            }
            if (dib != IntPtr.Zero) { Native.DeleteObject(dib); dib = IntPtr.Zero; }
            if (screenDc != IntPtr.Zero) { Native.ReleaseDC(IntPtr.Zero, screenDc); screenDc = IntPtr.Zero; }
            base.Dispose(disposing);
        }
    }
}
