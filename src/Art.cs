/*
 * Loads pictures embedded in the assembly and makes new bitmaps from them: resized copies, copies
 * run through a colour matrix, one-colour silhouettes, blurred shadows, and a set of copies that
 * grow more opaque. Each method returns a new bitmap that the caller owns and must dispose.
 * Dispose frees an array of them, such as one from Fades.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Comet.Patcher
{
    // Pictures embedded in the executable, and the derived copies the
    // screens draw with.
    internal static class Art
    {
        /// <summary>
        /// Returns null when no resource has this name, so callers must check for it. GDI+ needs
        /// the stream behind Image.FromStream to stay open while the image is used. Copying into a
        /// new Bitmap gives a picture that outlives both usings.
        /// </summary>
        public static Bitmap Load(string name)
        {
            using (Stream stream = typeof(Art).Assembly.GetManifestResourceStream(
                "Comet.Patcher.Art." + name))
            {
                if (stream == null) return null;
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
        }

        public static Bitmap Scaled(Image source, int width, int height)
        {
            // Each side is raised to at least one pixel, because a Bitmap of size zero cannot be
            // created.
            Bitmap result = new Bitmap(Math.Max(1, width), Math.Max(1, height),
                PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                using (ImageAttributes attributes = new ImageAttributes())
                {
                    //mirrored edges keep the border from blending with transparency
                    attributes.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(source, new Rectangle(0, 0, width, height),
                        0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                }
            }
            return result;
        }

        public static Bitmap Recoloured(Image source, ColorMatrix matrix)
        {
            Bitmap result = new Bitmap(source.Width, source.Height,
                PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(result))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(matrix);
                g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height),
                    0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            }
            return result;
        }

        // Keeps the source's shape and its transparency, scaled by the
        // opacity, filled with a single colour.
        public static Bitmap Silhouette(Image source, Color colour, float opacity)
        {
            // The three zero rows drop the source colour. The fourth row scales alpha by opacity.
            // The last row adds the colour's channels as fractions of 255. For example, opacity
            // 0.5 turns a pixel of alpha 200 into alpha 100.
            return Recoloured(source, new ColorMatrix(new float[][]
            {
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, opacity, 0 },
                new float[] { colour.R / 255f, colour.G / 255f, colour.B / 255f, 0, 1 }
            }));
        }

        // A black silhouette, blurred by shrinking it and scaling it back up.
        public static Bitmap Shadow(Image source, float opacity, int blur)
        {
            // blur divides the size, so it must be at least one. With a 120 by 60 source and blur
            // 4, the mask shrinks to 30 by 15 and then grows back. Both in-between bitmaps are
            // disposed here.
            using (Bitmap mask = Silhouette(source, Color.Black, opacity))
            using (Bitmap small = Scaled(mask,
                Math.Max(1, source.Width / blur), Math.Max(1, source.Height / blur)))
                return Scaled(small, source.Width, source.Height);
        }

        // Fade levels from near-transparent to fully opaque, so a picture
        // can fade without painting on top of what is behind it.
        public static Bitmap[] Fades(Image source, int levels)
        {
            Bitmap[] result = new Bitmap[levels];
            for (int level = 0; level < levels; level++)
            {
                ColorMatrix matrix = new ColorMatrix();
                // Copy i keeps (i + 1) / levels of the alpha. With 8 levels that is 0.125, 0.25,
                // up to 1.0, so no copy is fully clear. Zero levels gives an empty array.
                matrix.Matrix33 = (level + 1f) / levels;
                result[level] = Recoloured(source, matrix);
            }
            return result;
        }

        public static void Dispose(Bitmap[] bitmaps)
        {
            // Skips a null array and null entries, so a partly filled array can be passed.
            if (bitmaps == null) return;
            foreach (Bitmap bitmap in bitmaps)
            {
                if (bitmap == null) continue;
                bitmap.Dispose();
            }
        }
    }
}
