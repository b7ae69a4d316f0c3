/*
 * Simulates and draws rising sparks. The constructor paints one soft round sprite and keeps faded
 * copies of it. Step is called with the elapsed time and spawns sparks inside Source at Rate a
 * second, moves them and drops expired ones. Draw then picks, for each spark, the copy that
 * matches its brightness. Clearing Spawning lets the live sparks die out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Comet.Patcher
{
    // Rising embers: a handful of small glowing motes, drawn from a set
    // of pre-faded sprites.
    internal sealed class Embers : IDisposable
    {
        /// <summary>
        /// Number of faded copies; a spark's brightness is rounded down to one of these steps.
        /// </summary>
        private const int Levels = 8;

        private readonly Bitmap[] sprites;
        private readonly List<Spark> sparks = new List<Spark>();
        private readonly Random random = new Random();
        /// <summary>
        /// Part-sparks carried between steps. At Rate 14, a 0.05 s step adds 0.7, which spawns
        /// nothing. The next adds up to 1.4, which spawns one and keeps 0.4.
        /// </summary>
        private float owed;

        public float Rate = 14f;     // motes a second
        public float Speed = 28f;    // rise, in pixels a second
        public RectangleF Source;
        public bool Spawning = true;

        public Embers(float scale)
        {
            // Sprite side in pixels, never below 8: scale 0.25 gives 6, which is raised to 8.
            int size = Math.Max(8, (int)(24 * scale));
            using (Bitmap blank = new Bitmap(size, size,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(blank))
            using (GraphicsPath path = new GraphicsPath())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                path.AddEllipse(0, 0, size, size);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = Color.FromArgb(255, 255, 214, 140);
                    brush.SurroundColors = new Color[] { Color.FromArgb(0, 255, 110, 20) };
                    brush.FocusScales = new PointF(0.3f, 0.3f);
                    g.FillEllipse(brush, 0, 0, size, size);
                }
                // The copies are made before blank is disposed; they are freed only by Dispose.
                sprites = Art.Fades(blank, Levels);
            }
        }

        public void Step(float seconds)
        {
            if (Spawning)
            {
                owed += Rate * seconds;
                while (owed >= 1f)
                {
                    owed -= 1f;
                    // Rise lies between Speed and twice Speed. Drift is within 7 pixels a second
                    // either way. Life is 1.6 to 3.8 seconds and size is 4 to 15 pixels.
                    sparks.Add(new Spark
                    {
                        X = Source.X + (float)random.NextDouble() * Source.Width,
                        Y = Source.Y + (float)random.NextDouble() * Source.Height,
                        Rise = Speed * (1f + (float)random.NextDouble()),
                        Drift = ((float)random.NextDouble() - 0.5f) * 14f,
                        Life = 1.6f + (float)random.NextDouble() * 2.2f,
                        //squared: most motes are pinpricks, a few are coals
                        Size = 4f + (float)(random.NextDouble() * random.NextDouble()) * 11f,
                        Phase = (float)random.NextDouble() * 6.28f
                    });
                }
            }
            // Runs backwards so that RemoveAt does not skip the spark after a removed one.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                Spark spark = sparks[i];
                spark.Age += seconds;
                if (spark.Age >= spark.Life)
                {
                    sparks.RemoveAt(i);
                    continue;
                }
                spark.Y -= spark.Rise * seconds;
                //twists as it climbs, so the ribbons are never straight
                spark.X += (spark.Drift +
                    (float)Math.Sin(spark.Age * 2.3f + spark.Phase) * 10f) * seconds;
                // Spark is a struct, so the changed copy must be stored back or the move is lost.
                sparks[i] = spark;
            }
        }

        public void Draw(Graphics g, float opacity)
        {
            foreach (Spark spark in sparks)
            {
                float life = spark.Age / spark.Life;
                //a quick flicker on top of the slow rise and fall
                float twinkle = 0.75f + 0.25f *
                    (float)Math.Sin(spark.Age * 17f + spark.Phase * 3f);
                float brightness = (float)Math.Sin(Math.PI * life) * twinkle * opacity;
                // Brightness peaks at mid-life through sin(pi * life), times a twinkle between 0.5
                // and 1. Brightness 0.6 gives index 4 and draws sprites[3] at half alpha. Anything
                // below 0.125 is skipped.
                int index = (int)(brightness * Levels);
                if (index <= 0) continue;
                float diameter = spark.Size * (1f - life * 0.4f);
                // Math.Min keeps the index in range when an opacity above 1 pushes brightness past
                // 1. The sprite is centred on the spark and shrinks to 60 percent of Size by the
                // end of its life.
                g.DrawImage(sprites[Math.Min(Levels, index) - 1],
                    spark.X - diameter / 2f, spark.Y - diameter / 2f,
                    diameter, diameter);
            }
        }

        public void Dispose()
        {
            Art.Dispose(sprites);
        }

        private struct Spark
        {
            public float X;
            public float Y;
            public float Rise;
            public float Drift;
            public float Age;
            public float Life;
            public float Size;
            public float Phase;
        }
    }
}
