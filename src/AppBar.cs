using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ToolBelt
{
    /// <summary>Reserves a strip of the screen through the shell's appbar messages, so
    /// maximized windows stop below the belt.</summary>
    internal static class AppBar
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        [DllImport("shell32.dll")]
        private static extern UIntPtr SHAppBarMessage(int msg, ref APPBARDATA data);

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
        private static extern int NativeRegisterWindowMessage(string name);

        private const int ABM_NEW = 0;
        private const int ABM_REMOVE = 1;
        private const int ABM_QUERYPOS = 2;
        private const int ABM_SETPOS = 3;
        private const int ABM_ACTIVATE = 6;
        private const int ABM_WINDOWPOSCHANGED = 9;
        private const int ABE_TOP = 1;

        /// <summary>Returns 0 where there is no user32 to ask.</summary>
        public static int RegisterWindowMessage(string name)
        {
            try { return NativeRegisterWindowMessage(name); }
            catch { return 0; }
        }

        public static void Register(IntPtr hwnd, int callbackMsg)
        {
            APPBARDATA d = Data(hwnd);
            d.uCallbackMessage = callbackMsg;
            Send(ABM_NEW, ref d);
        }

        public static void Remove(IntPtr hwnd) { APPBARDATA d = Data(hwnd); Send(ABM_REMOVE, ref d); }
        public static void Activate(IntPtr hwnd) { APPBARDATA d = Data(hwnd); Send(ABM_ACTIVATE, ref d); }
        public static void WindowPosChanged(IntPtr hwnd) { APPBARDATA d = Data(hwnd); Send(ABM_WINDOWPOSCHANGED, ref d); }

        /// <summary>Asks for a strip of the given height along the top of the screen and
        /// returns the strip the shell grants; without a shell, the strip asked for.</summary>
        public static Rectangle DockTop(IntPtr hwnd, Rectangle screenBounds, int height)
        {
            APPBARDATA d = Data(hwnd);
            d.uEdge = ABE_TOP;
            d.rc.Left = screenBounds.Left;
            d.rc.Right = screenBounds.Right;
            d.rc.Top = screenBounds.Top;
            d.rc.Bottom = screenBounds.Top + height;
            if (!Send(ABM_QUERYPOS, ref d))
                return new Rectangle(screenBounds.Left, screenBounds.Top, screenBounds.Width, height);
            // QUERYPOS may move the top edge down below other bars; the height stays ours.
            d.rc.Bottom = d.rc.Top + height;
            Send(ABM_SETPOS, ref d);
            return Rectangle.FromLTRB(d.rc.Left, d.rc.Top, d.rc.Right, d.rc.Bottom);
        }

        private static APPBARDATA Data(IntPtr hwnd)
        {
            APPBARDATA d = new APPBARDATA();
            d.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            d.hWnd = hwnd;
            return d;
        }

        /// <summary>False when the shell can't be reached (no shell32, as under Mono).</summary>
        private static bool Send(int msg, ref APPBARDATA d)
        {
            try { SHAppBarMessage(msg, ref d); return true; }
            catch { return false; }
        }
    }
}
