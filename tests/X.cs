/*
 * Reads screen state and fakes pointer input on an X display for tests. Every method shares one
 * display connection, opened when the class is first used. Geometry and Above call XSync first so
 * that queued requests reach the server before they read. Click reads the window's geometry,
 * raises the window, then moves the pointer and presses and releases the button through XTest.
 */
using System;
using System.Runtime.InteropServices;

namespace Tandem.Tests
{
    // Reads the screen and clicks on it as a person would, through Xlib and XTest.
    static class X
    {
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XSync(IntPtr display, bool discard);
        [DllImport("libX11.so.6")] static extern int XRaiseWindow(IntPtr display, IntPtr window);
        [DllImport("libX11.so.6")] static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint width, uint height, ulong planes, int format);
        [DllImport("libX11.so.6")] static extern ulong XGetPixel(IntPtr image, int x, int y);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint count);
        [DllImport("libX11.so.6")] static extern int XGetGeometry(IntPtr display, IntPtr drawable, out IntPtr root, out int x, out int y, out uint width, out uint height, out uint border, out uint depth);
        [DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, ulong delay);
        [DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, ulong delay);

        /// <summary>
        /// A null name makes Xlib open the display named by the DISPLAY environment variable.
        /// </summary>
        static readonly IntPtr display = XOpenDisplay(IntPtr.Zero);

        // x, y, width, height and border width of a top-level window
        public static int[] Geometry(IntPtr window)
        {
            IntPtr root; int x, y; uint width, height, border, depth;
            XSync(display, false);
            XGetGeometry(display, window, out root, out x, out y, out width, out height, out border, out depth);
            return new[] { x, y, (int)width, (int)height, (int)border };
        }

        // The colour on the screen at x, y, as 0xRRGGBB
        public static int Pixel(int x, int y)
        {
            // Format 2 is ZPixmap and an all-ones plane mask reads every plane of a 1×1 image; the
            // mask keeps only the low 24 bits of the pixel.
            return (int)(XGetPixel(XGetImage(display, XDefaultRootWindow(display), x, y, 1, 1, ulong.MaxValue, 2), 0, 0) & 0xFFFFFF);
        }

        // The top-level window stacked highest of the two
        public static IntPtr Above(IntPtr a, IntPtr b)
        {
            IntPtr root, parent, children; uint count;
            XSync(display, false);
            XQueryTree(display, XDefaultRootWindow(display), out root, out parent, out children, out count);
            // XQueryTree lists children from bottom to top of the stacking order, so scanning from
            // the end finds the higher window first; if neither is a child of the root, the result
            // is IntPtr.Zero.
            for (int i = (int)count - 1; i >= 0; i--)
            {
                IntPtr w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                if (w == a || w == b) return w;
            }
            return IntPtr.Zero;
        }

        // A left click at x, y inside the window, which is raised first
        public static void Click(IntPtr window, int x, int y)
        {
            int[] at = Geometry(window);
            XRaiseWindow(display, window);
            // Screen -1 means the current screen; the point is offset by the window origin plus
            // its border, so a window at 100,50 with border 2 turns a click at 10,5 into 112,57.
            XTestFakeMotionEvent(display, -1, at[0] + at[4] + x, at[1] + at[4] + y, 0);
            XTestFakeButtonEvent(display, 1, true, 0);
            XTestFakeButtonEvent(display, 1, false, 0);
            // XFlush sends the queued events without waiting for the server to handle them.
            XFlush(display);
        }
    }
}
