/*
 * Wraps three user32 calls behind a platform check so the same code runs where that library is
 * absent. Off Windows, each wrapper returns zero or false without calling native code. The structs
 * and the enum mirror the Win32 layouts and constants used with these calls.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace QuavaFen {
    /// <summary>
    /// User32
    /// The Win32 calls the library makes. Where there is no user32 (Mono on Linux or macOS) they do nothing and return 0.
    /// </summary>
    public static class User32 {
        /// <summary>
        /// Decided once, when the type is loaded. Only Win32NT counts as Windows.
        /// </summary>
        static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        static extern IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "WindowFromPoint")]
        static extern IntPtr WindowFromPointW(Point pt);
        [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
        static extern bool GetWindowPlacementW(IntPtr hWnd, ref WINDOWPLACEMENT placement);

        public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam) =>
            IsWindows ? SendMessageW(hWnd, msg, wParam, lParam) : IntPtr.Zero;
        /// <summary>
        /// The cast is unchecked, so a message number above int.MaxValue wraps to a negative int
        /// with the same bits.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) =>
            SendMessage(hWnd, (int)msg, wParam, lParam);
        /// <summary>
        /// The bool is passed in wParam as 1 or 0.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, int msg, bool wParam, int lParam) =>
            SendMessage(hWnd, msg, (IntPtr)(wParam ? 1 : 0), (IntPtr)lParam);

        public static IntPtr WindowFromPoint(Point pt) => IsWindows ? WindowFromPointW(pt) : IntPtr.Zero;

        /// <summary>
        /// Off Windows this returns false and leaves placement unchanged.
        /// </summary>
        public static bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT placement) =>
            IsWindows && GetWindowPlacementW(hWnd, ref placement);
    }

    /// <summary> WM_NCHITTEST results </summary>
    public enum HitTest {
        HTCLIENT = 1,
    }

    /// <summary>
    /// Sequential layout makes the fields marshal in declaration order, matching the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT {
        public int Length;
        public int Flags;
        public int ShowCmd;
        public Point MinPosition;
        public Point MaxPosition;
        public RECT NormalPosition;
    }

    /// <summary> A Win32 RECT: edges, not a size </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT {
        /// <summary>
        /// These are edge coordinates, so the width is Right minus Left.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }
}
