/*
 * Captures a control's client area into a 32-bit bitmap by copying pixels from the window's device
 * context, and finds a control's first WebView2 child. The size, handle and device context are
 * read on the control's own thread through Invoke, while the bitmap is built and filled on the
 * calling thread.
 */
using MagicViewerCommon;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace MagicViewerApp.Extensions
{
    public static class ControlExtensions
    {
        /// Creates an Image that contains a snapshot of the Control
        public static Bitmap TakeSnapShot(this Control control)
        {
            int width = 0, height = 0;
            nint hwnd = System.IntPtr.Zero;
            nint dc = System.IntPtr.Zero;
            // Invoke blocks until the delegate has run on the control's thread, so all four locals
            // are set before the code below reads them.
            control.Invoke(new MethodInvoker(() =>
            {
                width = control.ClientSize.Width;
                height = control.ClientSize.Height;
                hwnd = control.Handle;
                dc = NativeMethods.GetDC(hwnd);
            }));
            Bitmap clientSnapShot;
            try
            {
                clientSnapShot = new(width, height, PixelFormat.Format32bppRgb);
            }
            catch (System.ArgumentException)
            {
                // A zero width or height (a minimized window) cannot make a bitmap; the DC is
                // still released before the error goes on.
                NativeMethods.ReleaseDC(hwnd, dc);
                throw;
            }
            // If GetDC returned no context, nothing is copied and the bitmap is returned blank.
            if (dc != System.IntPtr.Zero)
            {
                try
                {
                    using Graphics graphics = Graphics.FromImage(clientSnapShot);
                    var graphicsHdc = graphics.GetHdc();
                    try
                    {
                        // SRCCOPY copies the width by height client rectangle unchanged from the
                        // window's DC to the bitmap's DC, both starting at the origin.
                        NativeMethods.BitBlt(
                            graphicsHdc, 0, 0, width, height,
                            dc,
                            0, 0,
                            NativeMethods.TernaryRasterOperations.SRCCOPY
                        );
                    }
                    finally
                    {
                        // The HDC taken by GetHdc is handed back before the Graphics is disposed
                        // at the end of its using scope.
                        graphics.ReleaseHdc(graphicsHdc);
                    }
                }
                finally
                {
                    // Once acquired, the window DC is released even if the copy throws.
                    NativeMethods.ReleaseDC(hwnd, dc);
                }
            }
            return clientSnapShot;
        }

        public static WebView2 GetBrowser(this Control control)
        {
            // Only direct children are searched; null is returned when there is none.
            return control.Controls.OfType<WebView2>().FirstOrDefault();
        }
    }
}
