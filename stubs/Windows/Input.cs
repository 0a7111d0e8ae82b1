// Windows stand-in (not the product): a user's mouse and keyboard, and what Windows does with them:
// the low-level hooks first, then its own move-size loop for a press on a caption or a border.
using System.Runtime.InteropServices;

namespace WindowsStandIn;

public static partial class Desktop
{
    private static uint clock = (uint)Environment.TickCount;
    private static Window? looping;
    private static int grabHit;
    private static Point grab;
    private static Rectangle grabbed;

    /// <summary>
    /// Windows' message time; it never repeats, so the order of events shows in their times.
    /// </summary>
    private static uint Now() { lock (Gate) return clock = Math.Max(clock + 1, (uint)Environment.TickCount); }

    private static Window? WindowAt(Point p) { lock (Gate) return windows.LastOrDefault(w => !w.Closed && w.Visible && !w.Minimized && w.Bounds.Contains(p)); }

    private static void CallHooks(int id, int message, Action<nint> fill)
    {
        Delegate[] procs;
        lock (Gate) procs = hooks.Values.Where(h => h.Id == id).Select(h => h.Proc).ToArray();
        var data = Marshal.AllocHGlobal(32);
        try
        {
            for (var i = 0; i < 32; i += 4) Marshal.WriteInt32(data, i, 0);
            fill(data);
            foreach (var proc in procs) proc.DynamicInvoke(0, (nint)message, data);
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    private static void Mouse(int message, Point p) => CallHooks(14, message, data =>
    {
        Marshal.WriteInt32(data, p.X); Marshal.WriteInt32(data, 4, p.Y); Marshal.WriteInt32(data, 16, (int)Now());
    });

    /// <summary>
    /// A press of the left button; on a caption or a sizing border Windows starts its move-size loop.
    /// </summary>
    public static void Press(Point p)
    {
        Cursor = p;
        // The low-level hooks see a button change before the asynchronous key state does.
        Mouse(0x201, p);
        lock (Gate) keys.Add(1);
        if (WindowAt(p) is not { } w) return;
        var hit = Hit(w, p);
        if (hit != 2 && hit is < 10 or > 17) return;
        looping = w; grabHit = hit; grab = p; grabbed = w.Bounds;
        Raise(10, w.Handle);
    }

    /// <summary>
    /// Moves the cursor; inside the loop the window follows, moved or sized by the distance from the press.
    /// </summary>
    public static void MoveTo(Point p)
    {
        Cursor = p;
        Mouse(0x200, p);
        if (looping is not { } w) return;
        int dx = p.X - grab.X, dy = p.Y - grab.Y;
        if (grabHit == 2) { Place(w.Handle, grabbed.X + dx, grabbed.Y + dy, 0, 0, 1); return; }
        var r = Rectangle.FromLTRB(grabbed.Left + (grabHit is 10 or 13 or 16 ? dx : 0), grabbed.Top + (grabHit is 12 or 13 or 14 ? dy : 0),
            grabbed.Right + (grabHit is 11 or 14 or 17 ? dx : 0), grabbed.Bottom + (grabHit is 15 or 16 or 17 ? dy : 0));
        Place(w.Handle, r.X, r.Y, r.Width, r.Height, 0);
    }

    public static void Release()
    {
        Mouse(0x202, Cursor);
        lock (Gate) keys.Remove(1);
        EndLoop();
    }

    private static void EndLoop()
    {
        if (looping is not { } w) return;
        looping = null;
        Raise(11, w.Handle);
    }

    /// <summary>
    /// A key press or release (virtual key codes); Escape inside the loop puts the window back and ends it.
    /// </summary>
    public static void Key(int vk, bool down)
    {
        lock (Gate)
        {
            if (down) keys.Add(vk); else keys.Remove(vk);
            if (keys.Contains(0xA0) || keys.Contains(0xA1)) keys.Add(0x10); else keys.Remove(0x10);
        }
        CallHooks(13, down ? 0x100 : 0x101, data =>
        {
            Marshal.WriteInt32(data, vk); Marshal.WriteInt32(data, 4, vk == 0xA1 ? 0x36 : vk == 0xA0 ? 0x2A : 0);
            Marshal.WriteInt32(data, 8, down ? 0 : 0x80); Marshal.WriteInt32(data, 12, (int)Now());
        });
        if (vk != 0x1B || !down || looping is not { } w) return;
        Place(w.Handle, grabbed.X, grabbed.Y, grabbed.Width, grabbed.Height, 0);
        EndLoop();
    }

    /// <summary>
    /// A move with the keyboard (Alt+Space, M, arrows, Enter): a loop without any press.
    /// </summary>
    public static void KeyboardMove(Window w, Point to)
    {
        Raise(10, w.Handle);
        Place(w.Handle, to.X, to.Y, 0, 0, 1);
        Raise(11, w.Handle);
    }

    public static void Maximize(Window w) => Show(w.Handle, 3);
    public static void Restore(Window w) => Show(w.Handle, 9);
    public static void Minimize(Window w) => Show(w.Handle, 6);

    public static void Close(Window w)
    {
        lock (Gate) w.Closed = true;
        Raise(0x8001, w.Handle);
    }

    /// <summary>
    /// How many hooks and WinEvent hooks are registered.
    /// </summary>
    public static int Hooks { get { lock (Gate) return hooks.Count + events.Count; } }
}
