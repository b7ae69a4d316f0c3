/*
 * Declares the user32 and gdi32 entry points and sequential-layout structs that let managed code
 * build a 32-bit pixel buffer and push it to a layered window with per-pixel alpha. Under Win32
 * they are used together in order: a screen DC from GetDC, a memory DC from CreateCompatibleDC, a
 * DIB section selected into it, then UpdateLayeredWindow. The old object is then selected back,
 * and the bitmap, memory DC and screen DC are released.
 */
using System;
using System.Runtime.InteropServices;

namespace Comet.Patcher
{
    /// <summary>
    /// The user32 and gdi32 calls behind the splash's layered window.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// Usage flag for CreateDIBSection saying bmiColors holds literal RGB values rather than
        /// palette indices.
        /// </summary>
        public const uint DIB_RGB_COLORS = 0;
        /// <summary>
        /// AC_SRC_ALPHA tells UpdateLayeredWindow to use each source pixel's own alpha, which GDI
        /// expects already premultiplied into the colour channels.
        /// </summary>
        public const byte AC_SRC_OVER = 0x00, AC_SRC_ALPHA = 0x01;
        /// <summary>
        /// Passed as dwFlags so UpdateLayeredWindow blends with the BLENDFUNCTION instead of a
        /// colour key.
        /// </summary>
        public const int ULW_ALPHA = 0x00000002;

        /// <summary>
        /// A BITMAPINFOHEADER followed by one colour entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFO
        {
            public int biSize;
            public int biWidth;
            /// <summary>
            /// Under Win32 a negative height makes the DIB top-down, with the first row in memory
            /// at the top of the image.
            /// </summary>
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
            /// <summary>
            /// Single colour entry that completes the BITMAPINFO layout; it has no effect for
            /// 32-bit uncompressed pixels.
            /// </summary>
            public uint bmiColors;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE { public int cx, cy; }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int x, y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// SetLastError lets callers read the failure reason through Marshal.GetLastWin32Error when
        /// this returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// ppvBits receives a pointer to pixel memory owned by the returned section; it stays valid
        /// only until DeleteObject frees the bitmap.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint usage, out IntPtr ppvBits,
            IntPtr hSection, uint offset);

        /// <summary>
        /// Returns the object previously selected into the DC, which has to be selected back before
        /// the bitmap can be deleted.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr ho);
    }
}
