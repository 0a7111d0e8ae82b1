using System.Runtime.InteropServices;
using System.Text;

namespace Melnevan.ScreenVerteiler;

/// <summary>
/// Win32 imports and the window-geometry helpers built on them.
/// </summary>
internal static class N
{
    internal delegate void WinEvent(nint hook, uint ev, nint hwnd, int obj, int child, uint thread, uint time);
    internal delegate nint HookProc(int code, nint wp, nint p);
    [StructLayout(LayoutKind.Sequential)]
    internal struct P { public int X, Y; public readonly Point Point => new(X, Y); }
    [StructLayout(LayoutKind.Sequential)]
    internal struct R
    {
        public int Left, Top, Right, Bottom;
        public R(Rectangle r) { Left = r.Left; Top = r.Top; Right = r.Right; Bottom = r.Bottom; }
        public readonly Rectangle Rectangle => Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DD
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    internal const uint Outofcontext = 0, SkipOwnprocess = 2, Root = 2, Owner = 4;
    internal const int ObjWindow = 0, ExStyle = -20, Cloaked = 14, Left = 1, Restore = 9;
    internal const long Thickframe = 0x40000, Tool = 0x80;
    private const uint NoZorderNoActivate = 0x0214, AbortIfHung = 2;

    [DllImport("user32.dll")] internal static extern nint SetWinEventHook(uint min, uint max, nint module, WinEvent proc, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")] internal static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")] internal static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] internal static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] internal static extern nint CallNextHookEx(nint hook, int code, nint wp, nint p);
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)] internal static extern nint GetModuleHandle(string? name);
    [DllImport("kernel32.dll")] internal static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", EntryPoint = "PostMessageW")] internal static extern bool PostMessage(nint h, int msg, nint wp, nint lp);
    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")] internal static extern bool PostThreadMessage(uint thread, int msg, nint wp, nint lp);
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] internal static extern nint WindowFromPoint(P p);
    [DllImport("user32.dll")] internal static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll")] internal static extern bool IsZoomed(nint h);
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] internal static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] internal static extern nint GetWindow(nint h, uint relation);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] internal static extern nint GetLong(nint h, int index);
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll", EntryPoint = "SetPropW", CharSet = CharSet.Unicode)] internal static extern bool SetProp(nint h, string name, nint value);
    [DllImport("user32.dll", EntryPoint = "GetPropW", CharSet = CharSet.Unicode)] internal static extern nint GetProp(nint h, string name);
    [DllImport("user32.dll", EntryPoint = "RemovePropW", CharSet = CharSet.Unicode)] internal static extern nint RemoveProp(nint h, string name);
    [DllImport("dwmapi.dll")] internal static extern int DwmGetWindowAttribute(nint h, int attribute, out int value, int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint h, int attribute, out R value, int size);
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)] internal static extern bool EnumDisplayDevices(string device, uint index, ref DD info, uint flags);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(nint h, int command);
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(nint h, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")] internal static extern nint SendMessageTimeout(nint h, uint msg, nint wp, nint lp, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(nint h);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out R r);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out P p);
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint h, StringBuilder name, int size);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint h, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint x, out uint y);
    [DllImport("user32.dll")] private static extern bool IsWindowArranged(nint h);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(nint token, int type, out int value, int size, out int length);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

    internal static Rectangle Rect(nint h) => GetWindowRect(h, out var r) ? r.Rectangle : Rectangle.Empty;
    /// <summary>
    /// The DWM frame bounds leave out the invisible resize borders, which is what a user sees.
    /// </summary>
    internal static Rectangle VisibleRect(nint h) => DwmGetWindowAttribute(h, 9, out R r, Marshal.SizeOf<R>()) == 0 ? r.Rectangle : Rect(h);
    internal static Point Cursor => GetCursorPos(out var p) ? p.Point : Point.Empty;
    internal static string Class(nint h) { var name = new StringBuilder(256); return GetClassName(h, name, name.Capacity) > 0 ? name.ToString() : ""; }

    /// <summary>
    /// Asks the window for its minimum tracking size (WM_GETMINMAXINFO); empty when it does not answer.
    /// </summary>
    internal static Size Minimum(nint h)
    {
        var info = Marshal.AllocHGlobal(40);
        try
        {
            for (var i = 0; i < 40; i += 4) Marshal.WriteInt32(info, i, 0);
            if (SendMessageTimeout(h, 0x24, 0, info, AbortIfHung, 200, out _) == 0) return Size.Empty;
            return new(Marshal.ReadInt32(info, 24), Marshal.ReadInt32(info, 28));
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>
    /// WM_NCHITTEST through SendMessageTimeout, so a hung window costs at most 200 ms; 0 on failure.
    /// </summary>
    internal static int Hit(nint h, Point p)
        => SendMessageTimeout(h, 0x84, 0, (nint)((p.Y << 16) | (p.X & 0xFFFF)), AbortIfHung, 200, out var result) != 0 ? (int)result : 0;

    internal static uint PhysicalDpi(nint h)
        => GetDpiForMonitor(MonitorFromWindow(h, 2), 0, out var x, out _) == 0 ? x : 96;

    /// <summary>
    /// Windows before 10 1903 has no IsWindowArranged; a window there is never snapped by Windows.
    /// </summary>
    internal static bool Arranged(nint h)
    {
        try { return h != 0 && IsWindowArranged(h); }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// A process whose token cannot be read counts as elevated, because its windows refuse our moves
    /// anyway.
    /// </summary>
    internal static bool Elevated(uint pid)
    {
        nint process = OpenProcess(0x1000, false, pid), token = 0;
        try { return process == 0 || !OpenProcessToken(process, 8, out token) || !GetTokenInformation(token, 20, out var elevated, 4, out _) || elevated != 0; }
        finally { if (token != 0) CloseHandle(token); if (process != 0) CloseHandle(process); }
    }

    /// <summary>
    /// Places the window so that its visible bounds equal r; the invisible frame margins are added
    /// back around it. The gate is asked last, right before the move.
    /// </summary>
    internal static bool Fit(nint h, Rectangle r, Func<bool>? gate)
    {
        Rectangle outer = Rect(h), visible = VisibleRect(h);
        Rectangle target = new(r.X - (visible.X - outer.X), r.Y - (visible.Y - outer.Y),
            r.Width + outer.Width - visible.Width, r.Height + outer.Height - visible.Height);
        if (gate is not null && !gate()) return false;
        return SetWindowPos(h, 0, target.X, target.Y, target.Width, target.Height, NoZorderNoActivate);
    }

    /// <summary>
    /// Fits the window into target; a window that keeps a larger (minimum) size is moved so that
    /// size lies inside the cell. Where even the cell is too small, the window goes back.
    /// </summary>
    internal static bool FitZone(nint h, Rectangle target, Rectangle cell, out Rectangle achieved, Func<bool>? gate)
    {
        Rectangle before = Rect(h);
        achieved = Rectangle.Empty;
        if (!Fit(h, target, gate)) return false;
        achieved = VisibleRect(h);
        if (achieved.Width <= target.Width && achieved.Height <= target.Height) return true;
        if (!TryExpand(target, cell, achieved.Size, out var inside))
        {
            SetWindowPos(h, 0, before.X, before.Y, before.Width, before.Height, NoZorderNoActivate);
            return false;
        }
        if (!Fit(h, inside, gate)) return false;
        achieved = VisibleRect(h);
        return true;
    }

    /// <summary>
    /// Keeps the placed origin where the size allows and otherwise shifts it back into the cell;
    /// false when the size is larger than the cell.
    /// </summary>
    internal static bool TryExpand(Rectangle placed, Rectangle cell, Size size, out Rectangle r)
    {
        r = new(Math.Max(cell.Left, Math.Min(placed.X, cell.Right - size.Width)),
            Math.Max(cell.Top, Math.Min(placed.Y, cell.Bottom - size.Height)), size.Width, size.Height);
        return size.Width <= cell.Width && size.Height <= cell.Height;
    }

    /// <summary>
    /// Moves an unreachable window into area; Windows keeps its minimum tracking size, so a larger
    /// window stays larger and starts at the area's origin.
    /// </summary>
    internal static bool Recover(nint h, Rectangle area, Func<bool>? gate) => Fit(h, Engine.Reachable(VisibleRect(h), area), gate);
}
