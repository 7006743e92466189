using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Tandem
{
    // The few Windows calls the program needs: the console, and finding, raising, placing and
    // bordering a process's windows. The libraries are named without ".dll"; Windows adds it.
    internal static class Win32
    {
        public const int STD_OUTPUT_HANDLE = -11;

        const uint GW_OWNER = 4;
        const int SW_RESTORE = 9;
        const int DWMWA_BORDER_COLOR = 34;

        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("kernel32")]
        public static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32")]
        public static extern bool AttachConsole(int dwProcessId);

        [DllImport("user32")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32")]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

        [DllImport("user32")]
        static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32")]
        static extern IntPtr GetWindow(IntPtr hwnd, uint command);

        [DllImport("user32")]
        static extern bool ShowWindow(IntPtr hwnd, int command);

        [DllImport("user32")]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("user32")]
        static extern bool MoveWindow(IntPtr hwnd, int x, int y, int width, int height, bool repaint);

        [DllImport("dwmapi")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // The visible top-level windows of one process
        public static List<IntPtr> WindowsOf(int pid)
        {
            List<IntPtr> found = new List<IntPtr>();
            EnumWindows(delegate(IntPtr hwnd, IntPtr lParam)
            {
                uint owner;
                GetWindowThreadProcessId(hwnd, out owner);
                if (owner == (uint)pid && IsWindowVisible(hwnd)) found.Add(hwnd);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        // The process's visible top-level window that no other window owns, or IntPtr.Zero
        public static IntPtr MainWindowOf(int pid)
        {
            foreach (IntPtr hwnd in WindowsOf(pid))
                if (GetWindow(hwnd, GW_OWNER) == IntPtr.Zero) return hwnd;
            return IntPtr.Zero;
        }

        // colour is 0x00BBGGRR; -1 (DWMWA_COLOR_DEFAULT) gives the standard border back.
        public static void SetBorder(IntPtr hwnd, int colour)
        {
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref colour, sizeof(int));
        }

        public static void Restore(IntPtr hwnd)
        {
            ShowWindow(hwnd, SW_RESTORE);
        }

        public static void Place(IntPtr hwnd, int x, int y, int width, int height)
        {
            Restore(hwnd);
            MoveWindow(hwnd, x, y, width, height, true);
        }
    }
}
