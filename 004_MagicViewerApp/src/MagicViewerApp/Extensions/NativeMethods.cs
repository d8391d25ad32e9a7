using System.Runtime.InteropServices;

namespace MagicViewerApp.Extensions
{
    /// <summary>
    /// Win32 API
    /// </summary>
    internal static class NativeMethods
    {
        public enum TernaryRasterOperations : uint
        {
            SRCCOPY = 0x00CC0020,
        }

        [DllImport("user32.dll")]
        public static extern nint GetDC(nint hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(nint hWnd, nint hDC);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool BitBlt(nint hdcDest, int x, int y, int width, int height, nint hdcSrc, int xSrc, int ySrc, TernaryRasterOperations rop);
    }
}
