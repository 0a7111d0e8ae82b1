// Windows stand-in (not the product): a plain model of a Windows desktop that answers the
// program's Win32 calls under Mono, and starts the program inside it.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace WindowsStandIn;

/// <summary>
/// A window of another program on the modelled desktop.
/// </summary>
public sealed class Window
{
    /// <summary>
    /// Width of the invisible resize border that Windows 10 puts left, right and below a sizable window.
    /// </summary>
    public const int Frame = 7;
    public nint Handle { get; internal set; }
    public uint Pid = 4242, Thread = 4243;
    public string Class = "Notepad";
    public Rectangle Bounds, Normal;
    public long Style = 0x10CF0000, ExStyle;
    public bool Zoomed, Minimized, Visible = true, Elevated, Closed;
    public nint Owner;
    public Size Minimum = new(136, 39);
    internal readonly Dictionary<string, nint> Props = [];
    public bool Sizable => (Style & 0x40000) != 0;
    /// <summary>
    /// What a user sees: the bounds without the invisible resize border.
    /// </summary>
    public Rectangle Seen => Sizable && !Zoomed ? Rectangle.FromLTRB(Bounds.Left + Frame, Bounds.Top, Bounds.Right - Frame, Bounds.Bottom - Frame) : Bounds;
}

public static partial class Desktop
{
    private delegate nint Call(nint a, nint b, nint c, nint d, nint e, nint f, nint g, nint h);
    // Mono hands back the program's own delegate for its function pointers, so these types only
    // describe the calls; hooks are called through DynamicInvoke.
    private delegate void WinEventProc(nint hook, uint ev, nint hwnd, int obj, int child, uint thread, uint time);
    private delegate nint HookProc(int code, nint wp, nint lp);
    [DllImport("libdl.so.2")] private static extern nint dlopen(string path, int flags);
    [DllImport("libdl.so.2")] private static extern nint dlsym(nint library, string name);
    private delegate int Register(string name, Call target);

    private static readonly object Gate = new();
    private static readonly List<Window> windows = [];
    private static readonly Dictionary<nint, Dictionary<string, nint>> ownProps = [];
    private static readonly Dictionary<nint, (int Id, Delegate Proc)> hooks = [];
    private static readonly Dictionary<nint, (uint Min, uint Max, uint Flags, Delegate Proc)> events = [];
    private static readonly Dictionary<uint, nint> threadWindows = [];
    private static readonly Dictionary<string, uint> messages = [];
    private static readonly HashSet<int> keys = [];
    // Keeps the registered delegates alive for as long as the libraries call them.
    private static readonly List<Call> calls = [];
    private static nint next = 0x7F000000, awareness = -1;
    private static bool installed;
    private static string Folder => Path.GetDirectoryName(new Uri(typeof(Desktop).Assembly.CodeBase).LocalPath)!;
    public static Point Cursor { get; set; }
    public static nint Foreground { get; private set; }
    public static IReadOnlyList<Window> Windows { get { lock (Gate) return windows.ToArray(); } }
    private static readonly Type XplatUI = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")!;
    private static readonly Type Msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg")!;

    [STAThread]
    public static int Main(string[] args)
    {
        Install();
        // Windows starts a program with its own folder as the base directory.
        AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", Folder + Path.DirectorySeparatorChar);
        var program = Assembly.LoadFrom(Path.Combine(Folder, "ScreenVerteiler.exe"));
        return (int)program.EntryPoint!.Invoke(null, [args])!;
    }

    /// <summary>
    /// Loads the Win32 libraries, points every entry point at this model, and sets up what a Windows
    /// machine already has: its machine id and an ECDsa.
    /// </summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (installed) return;
            installed = true;
        }
        // Mono's input-method contexts are made and filtered without a lock, which crashes Xlib
        // when a second thread runs a message loop (the program's input thread); Windows has none.
        Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
        var table = Table();
        calls.AddRange(table.Values);
        foreach (var dll in new[] { "user32", "kernel32", "dwmapi", "shcore", "advapi32", "crypt32" })
        {
            var library = dlopen(Path.Combine(Folder, $"lib{dll}.so"), 0x102);
            if (library == 0) throw new DllNotFoundException($"lib{dll}.so");
            var register = Marshal.GetDelegateForFunctionPointer<Register>(dlsym(library, "shim_register"));
            foreach (var entry in table) register(entry.Key, entry.Value);
        }
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            if (key.GetValue("MachineGuid") is null) key.SetValue("MachineGuid", Guid.NewGuid().ToString());
        CryptoConfig.AddAlgorithm(typeof(BouncyECDsa), "ECDsa");
    }

    /// <summary>
    /// Opens a window of another program and tells the WinEvent hooks, as Windows does.
    /// </summary>
    public static Window Open(Window window)
    {
        lock (Gate) { window.Handle = next += 4; window.Normal = window.Bounds; windows.Add(window); }
        Raise(0x8002, window.Handle);
        return window;
    }

    private static Window? Find(nint h) { lock (Gate) return windows.FirstOrDefault(w => w.Handle == h && !w.Closed); }
    private static Control? Own(nint h) => h == 0 || h >= 0x7F000000 && h < 0x7FFFFFFF ? null : Control.FromHandle(h) is { IsDisposed: false } c ? c : null;
    private static bool Exists(nint h) => Find(h) is not null || Own(h) is not null;

    private static void OnUi(Control c, Action action)
    {
        if (c.InvokeRequired) c.Invoke(action); else action();
    }

    private static Rectangle OwnBounds(Control c) => c.Parent is null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds);

    private static MethodInfo Queue(string name)
        => XplatUI.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic, null, [typeof(nint), Msg, typeof(nint), typeof(nint)], null)!;
    private static readonly MethodInfo PostMessage = Queue("PostMessage"), SendMessage = Queue("SendMessage");

    private static bool Post(nint h, int msg, nint wp, nint lp) => (bool)PostMessage.Invoke(null, [h, Enum.ToObject(Msg, msg), wp, lp])!;

    private static nint Send(nint h, int msg, nint wp, nint lp) => (nint)SendMessage.Invoke(null, [h, Enum.ToObject(Msg, msg), wp, lp])!;

    /// <summary>
    /// Tells every WinEvent hook whose range holds the event; out-of-context hooks that skip their
    /// own process never hear of its windows.
    /// </summary>
    public static void Raise(uint ev, nint hwnd, int obj = 0)
    {
        (uint Min, uint Max, uint Flags, Delegate Proc)[] targets;
        lock (Gate) targets = events.Values.Where(e => e.Min <= ev && ev <= e.Max && !((e.Flags & 2) != 0 && Own(hwnd) is not null)).ToArray();
        // Each hook is called at once on the raising thread, whereas Windows queues out-of-context
        // events to the thread that set the hook and delivers them through that thread's message
        // loop.
        foreach (var target in targets) target.Proc.DynamicInvoke((nint)0, ev, hwnd, obj, 0, 0u, Now());
    }

    private static Screen ScreenAt(Point p) => Screen.AllScreens.FirstOrDefault(s => s.Bounds.Contains(p)) ?? Screen.FromPoint(p);
    private static nint Monitor(Screen s) => Array.IndexOf(Screen.AllScreens, Screen.AllScreens.First(x => x.DeviceName == s.DeviceName)) + 1;
    private static Rectangle RectOf(nint h) => Find(h)?.Bounds ?? (Own(h) is { } c ? OwnBounds(c) : Rectangle.Empty);
    private static void WriteRect(nint at, Rectangle r) { Marshal.WriteInt32(at, r.Left); Marshal.WriteInt32(at, 4, r.Top); Marshal.WriteInt32(at, 8, r.Right); Marshal.WriteInt32(at, 12, r.Bottom); }
    private static Point PointOf(nint packed) => new((int)(packed & 0xFFFFFFFF), (int)((long)packed >> 32));
    private static void WriteString(nint at, int offset, string s, int chars) { var b = System.Text.Encoding.Unicode.GetBytes(s + "\0"); Marshal.Copy(b, 0, at + offset, Math.Min(b.Length, chars * 2)); }

    /// <summary>
    /// The hit test of a plain window: borders and corners of the resize frame, a 30 pixel caption,
    /// and client area below it.
    /// </summary>
    private static int Hit(Window w, Point p)
    {
        if (!w.Bounds.Contains(p)) return 0;
        if (!w.Sizable || w.Zoomed) return p.Y < w.Seen.Top + 30 && (w.Style & 0xC00000) == 0xC00000 ? 2 : 1;
        Rectangle s = w.Seen;
        bool left = p.X < s.Left + 1, right = p.X >= s.Right - 1, top = p.Y < s.Top + 4, bottom = p.Y >= s.Bottom - 1;
        if (top) return left ? 13 : right ? 14 : 12;
        if (bottom) return left ? 16 : right ? 17 : 15;
        if (left) return 10;
        if (right) return 11;
        return p.Y < s.Top + 30 ? 2 : 1;
    }

    private static Dictionary<string, Call> Table() => new()
    {
        ["SetWinEventHook"] = (min, max, module, proc, pid, thread, flags, _) =>
        {
            // Windows limits an event hook to the given process and thread ids; here those ids and
            // the module are ignored, and Raise honours only the skip-own-process flag.
            lock (Gate) { events[next += 4] = ((uint)min, (uint)max, (uint)flags, Marshal.GetDelegateForFunctionPointer(proc, typeof(WinEventProc))); return next; }
        },
        ["UnhookWinEvent"] = (hook, _, _, _, _, _, _, _) => { lock (Gate) return events.Remove(hook) ? 1 : 0; },
        ["SetWindowsHookExW"] = (id, proc, module, thread, _, _, _, _) =>
        {
            lock (Gate) { hooks[next += 4] = ((int)id, Marshal.GetDelegateForFunctionPointer(proc, typeof(HookProc))); return next; }
        },
        ["UnhookWindowsHookEx"] = (hook, _, _, _, _, _, _, _) => { lock (Gate) return hooks.Remove(hook) ? 1 : 0; },
        ["CallNextHookEx"] = (_, _, _, _, _, _, _, _) => 0,
        ["GetModuleHandleW"] = (_, _, _, _, _, _, _, _) => 0x400000,
        // Each thread that asks gets a hidden window, so a message posted to the thread reaches its loop.
        ["GetCurrentThreadId"] = (_, _, _, _, _, _, _, _) =>
        {
            // Gives the managed thread id, not the operating system's thread id that Windows
            // returns.
            var id = (uint)Environment.CurrentManagedThreadId;
            lock (Gate) if (!threadWindows.ContainsKey(id)) threadWindows[id] = new Control().Handle;
            return (nint)id;
        },
        ["PostThreadMessageW"] = (thread, msg, wp, lp, _, _, _, _) =>
        {
            // The message goes to the thread's hidden window, so it arrives carrying that window's
            // handle, whereas on Windows a thread message carries no window handle.
            nint window; lock (Gate) threadWindows.TryGetValue((uint)thread, out window);
            return window != 0 && Post(window, (int)msg, wp, lp) ? 1 : 0;
        },
        ["PostMessageW"] = (h, msg, wp, lp, _, _, _, _) =>
        {
            // A broadcast reaches the windows that exist; a form without a handle has none yet.
            if (h == 0xFFFF) { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.IsHandleCreated).ToArray()) Post(f.Handle, (int)msg, wp, lp); return 1; }
            // A modelled window of another program reports the post as done, but it never receives
            // the message.
            return Own(h) is not null ? (Post(h, (int)msg, wp, lp) ? 1 : 0) : Find(h) is not null ? 1 : 0;
        },
        ["GetAsyncKeyState"] = (vk, _, _, _, _, _, _, _) => { lock (Gate) return keys.Contains((int)vk) ? 0x8000 : 0; },
        ["WindowFromPoint"] = (packed, _, _, _, _, _, _, _) =>
        {
            var p = PointOf(packed);
            // Among the program's own forms this gives the last visible form that holds the point,
            // never a child control, which Windows would return.
            return WindowAt(p)?.Handle ?? Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Bounds.Contains(p))?.Handle ?? (nint)0;
        },
        ["GetAncestor"] = (h, _, _, _, _, _, _, _) => Find(h) is not null ? h : Own(h)?.TopLevelControl?.Handle ?? (nint)0,
        ["IsZoomed"] = (h, _, _, _, _, _, _, _) => (Find(h)?.Zoomed ?? (Own(h) as Form)?.WindowState == FormWindowState.Maximized) ? 1 : 0,
        ["IsIconic"] = (h, _, _, _, _, _, _, _) => (Find(h)?.Minimized ?? (Own(h) as Form)?.WindowState == FormWindowState.Minimized) ? 1 : 0,
        ["IsWindow"] = (h, _, _, _, _, _, _, _) => Exists(h) ? 1 : 0,
        ["IsWindowVisible"] = (h, _, _, _, _, _, _, _) => (Find(h)?.Visible ?? Own(h)?.Visible ?? false) ? 1 : 0,
        ["GetWindow"] = (h, relation, _, _, _, _, _, _) => relation != 4 ? 0 : Find(h)?.Owner ?? (Own(h) as Form)?.Owner?.Handle ?? (nint)0,
        ["GetWindowLongPtrW"] = (h, index, _, _, _, _, _, _) =>
        {
            // Only the style and extended style indexes are answered; any other index gives 0,
            // unlike Windows.
            if (Find(h) is { } w) return (nint)(index == -16 ? w.Style : index == -20 ? w.ExStyle : 0);
            if (Own(h) is not { } c) return 0;
            var p = (CreateParams)typeof(Control).GetProperty("CreateParams", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(c)!;
            return index == -16 ? p.Style : index == -20 ? p.ExStyle : 0;
        },
        ["GetWindowThreadProcessId"] = (h, pid, _, _, _, _, _, _) =>
        {
            var w = Find(h);
            if (w is null && Own(h) is null) return 0;
            if (pid != 0) Marshal.WriteInt32(pid, (int)(w?.Pid ?? (uint)Environment.ProcessId));
            // Every window of the program itself reports thread 1, not its real thread.
            return (nint)(w?.Thread ?? 1);
        },
        ["SetPropW"] = (h, name, value, _, _, _, _, _) =>
        {
            lock (Gate)
            {
                var props = Find(h)?.Props ?? (Own(h) is not null ? ownProps.TryGetValue(h, out var o) ? o : ownProps[h] = [] : null);
                if (props is null) return 0;
                props[Marshal.PtrToStringUni(name)!] = value; return 1;
            }
        },
        ["GetPropW"] = (h, name, _, _, _, _, _, _) =>
        {
            lock (Gate) return (Find(h)?.Props ?? ownProps.GetValueOrDefault(h))?.GetValueOrDefault(Marshal.PtrToStringUni(name)!) ?? 0;
        },
        ["RemovePropW"] = (h, name, _, _, _, _, _, _) =>
        {
            lock (Gate) return (Find(h)?.Props ?? ownProps.GetValueOrDefault(h)) is { } props && props.Remove(Marshal.PtrToStringUni(name)!, out var v) ? v : 0;
        },
        ["DwmGetWindowAttribute"] = (h, attribute, value, size, _, _, _, _) =>
        {
            // Only the extended frame bounds and the cloak state are answered, and the cloak state
            // is always 0, so no window counts as cloaked.
            if (!Exists(h)) return unchecked((int)0x80070006);
            if (attribute == 9) WriteRect(value, Find(h)?.Seen ?? RectOf(h));
            else if (attribute == 14) Marshal.WriteInt32(value, 0);
            else return unchecked((int)0x80070057);
            return 0;
        },
        ["EnumDisplayDevicesW"] = (device, index, info, _, _, _, _, _) =>
        {
            var screens = Screen.AllScreens;
            var at = Array.FindIndex(screens, s => s.DeviceName == Marshal.PtrToStringUni(device));
            if (at < 0 || index != 0) return 0;
            WriteString(info, 4, screens[at].DeviceName + @"\Monitor0", 32);
            WriteString(info, 68, "Generischer PnP-Monitor", 128);
            Marshal.WriteInt32(info, 324, 3);
            WriteString(info, 328, $@"\\?\DISPLAY#XVF000{at}#{at + 1}&0&UID{at}#{{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}}", 128);
            return 1;
        },
        ["ShowWindow"] = (h, command, _, _, _, _, _, _) => Show(h, (int)command) ? 1 : 0,
        ["SetWindowPos"] = (h, after, x, y, cx, cy, flags, _) => Place(h, (int)x, (int)y, (int)cx, (int)cy, (uint)flags) ? 1 : 0,
        ["SetForegroundWindow"] = (h, _, _, _, _, _, _, _) => { Foreground = h; return Exists(h) ? 1 : 0; },
        ["SendMessageTimeoutW"] = (h, msg, wp, lp, flags, timeout, result, _) =>
        {
            nint answer;
            if (Find(h) is { } w)
            {
                if (msg == 0x84) answer = Hit(w, new((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                else if (msg == 0x24) { Marshal.WriteInt32(lp, 24, w.Minimum.Width); Marshal.WriteInt32(lp, 28, w.Minimum.Height); answer = 0; }
                else answer = 0;
            }
            else if (Own(h) is { } c)
            {
                // WM_GETMINMAXINFO: Mono's forms do not fill it, so the form's minimum size answers.
                if (msg == 0x24 && c is Form f) { Marshal.WriteInt32(lp, 24, f.MinimumSize.Width); Marshal.WriteInt32(lp, 28, f.MinimumSize.Height); answer = 0; }
                else answer = Send(h, (int)msg, wp, lp);
            }
            else return 0;
            if (result != 0) Marshal.WriteIntPtr(result, answer);
            return 1;
        },
        ["GetDpiForWindow"] = (h, _, _, _, _, _, _, _) => Exists(h) ? 96 : 0,
        ["GetWindowRect"] = (h, rect, _, _, _, _, _, _) => { if (!Exists(h)) return 0; WriteRect(rect, RectOf(h)); return 1; },
        ["GetCursorPos"] = (point, _, _, _, _, _, _, _) => { Marshal.WriteInt32(point, Cursor.X); Marshal.WriteInt32(point, 4, Cursor.Y); return 1; },
        ["GetClassNameW"] = (h, buffer, size, _, _, _, _, _) =>
        {
            var name = Find(h)?.Class ?? (Own(h) is not null ? "WindowsForms10.Window.8.app.0.1" : null);
            if (name is null || size <= 0) return 0;
            name = name.Substring(0, Math.Min(name.Length, (int)size - 1));
            WriteString(buffer, 0, name, (int)size);
            return name.Length;
        },
        ["MonitorFromWindow"] = (h, _, _, _, _, _, _, _) => Monitor(Screen.FromRectangle(RectOf(h))),
        ["MonitorFromPoint"] = (packed, _, _, _, _, _, _, _) => Monitor(ScreenAt(PointOf(packed))),
        ["GetDpiForMonitor"] = (monitor, type, x, y, _, _, _, _) => { Marshal.WriteInt32(x, 96); Marshal.WriteInt32(y, 96); return 0; },
        ["GetScaleFactorForMonitor"] = (monitor, scale, _, _, _, _, _, _) => { Marshal.WriteInt32(scale, 100); return 0; },
        ["IsWindowArranged"] = (_, _, _, _, _, _, _, _) => 0,
        // Process and token handles carry the process id, so the token can say whether it runs elevated.
        ["OpenProcess"] = (access, inherit, pid, _, _, _, _, _) => (nint)((long)(uint)pid | 0x100000000),
        ["OpenProcessToken"] = (process, access, token, _, _, _, _, _) => { Marshal.WriteIntPtr(token, (nint)((long)process | 0x200000000)); return 1; },
        ["GetTokenInformation"] = (token, type, value, size, length, _, _, _) =>
        {
            // The information class is ignored: any query writes 1 when any modelled window of
            // that process is marked elevated, and 0 otherwise, whereas Windows answers according
            // to the class asked for.
            var pid = (uint)(token & 0xFFFFFFFF);
            lock (Gate) Marshal.WriteInt32(value, windows.Any(w => w.Pid == pid && w.Elevated) ? 1 : 0);
            if (length != 0) Marshal.WriteInt32(length, 4);
            return 1;
        },
        ["CloseHandle"] = (_, _, _, _, _, _, _, _) => 1,
        ["RegisterWindowMessageW"] = (name, _, _, _, _, _, _, _) =>
        {
            var text = Marshal.PtrToStringUni(name)!;
            lock (Gate) return (nint)(messages.TryGetValue(text, out var id) ? id : messages[text] = 0xC000 + (uint)messages.Count);
        },
        ["SetProcessDpiAwarenessContext"] = (context, _, _, _, _, _, _, _) => { awareness = context; return 1; },
        ["GetThreadDpiAwarenessContext"] = (_, _, _, _, _, _, _, _) => awareness,
        ["AreDpiAwarenessContextsEqual"] = (a, b, _, _, _, _, _, _) => a == b ? 1 : 0,
        ["CryptProtectData"] = (input, _, entropy, _, _, _, output, _) => Protect(input, entropy, output, true),
        ["CryptUnprotectData"] = (input, _, entropy, _, _, _, output, _) => Protect(input, entropy, output, false),
        ["LocalFree"] = (h, _, _, _, _, _, _, _) => { Marshal.FreeHGlobal(h); return 0; },
    };

    private static byte[] Blob(nint blob) { var b = new byte[Marshal.ReadInt32(blob)]; Marshal.Copy(Marshal.ReadIntPtr(blob, 8), b, 0, b.Length); return b; }

    /// <summary>
    /// DPAPI through Mono's ProtectedData, for the current user; the output is freed with LocalFree.
    /// </summary>
    private static nint Protect(nint input, nint entropy, nint output, bool encrypt)
    {
        try
        {
            var data = encrypt ? ProtectedData.Protect(Blob(input), entropy == 0 ? null : Blob(entropy), DataProtectionScope.CurrentUser)
                : ProtectedData.Unprotect(Blob(input), entropy == 0 ? null : Blob(entropy), DataProtectionScope.CurrentUser);
            var memory = Marshal.AllocHGlobal(Math.Max(1, data.Length));
            Marshal.Copy(data, 0, memory, data.Length);
            Marshal.WriteInt32(output, data.Length); Marshal.WriteIntPtr(output, 8, memory);
            return 1;
        }
        catch (CryptographicException) { return 0; }
    }

    /// <summary>
    /// Only maximise (3), minimise (6) and restore (9) change a window's state, and any existing
    /// window gives true, while Windows returns whether the window was visible before the call.
    /// </summary>
    private static bool Show(nint h, int command)
    {
        if (Own(h) is Form f)
        {
            OnUi(f, () => f.WindowState = command == 3 ? FormWindowState.Maximized : command == 6 ? FormWindowState.Minimized : FormWindowState.Normal);
            return true;
        }
        if (Find(h) is not { } w) return false;
        lock (Gate)
        {
            if (command == 3 && !w.Zoomed) { if (!w.Minimized) w.Normal = w.Bounds; w.Zoomed = true; w.Minimized = false; w.Bounds = ScreenAt(Center(w.Normal)).WorkingArea; }
            else if (command == 6) w.Minimized = true;
            else if (command == 9 && (w.Zoomed || w.Minimized)) { if (w.Minimized) w.Minimized = false; else { w.Zoomed = false; w.Bounds = w.Normal; } }
        }
        Raise(0x800B, h);
        return true;
    }

    private static Point Center(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>
    /// SetWindowPos: a window never gets smaller than its minimum tracking size.
    /// </summary>
    private static bool Place(nint h, int x, int y, int cx, int cy, uint flags)
    {
        // Only the no-size and no-move flags are honoured; the z-order argument and the activation
        // flags are ignored.
        Rectangle Moved(Rectangle r, Size min)
        {
            if ((flags & 2) == 0) r.Location = new(x, y);
            if ((flags & 1) == 0) r.Size = new(Math.Max(cx, min.Width), Math.Max(cy, min.Height));
            return r;
        }
        if (Own(h) is { } c)
        {
            OnUi(c, () => c.Bounds = Moved(c.Bounds, (c as Form)?.MinimumSize ?? Size.Empty));
            return true;
        }
        if (Find(h) is not { } w) return false;
        lock (Gate)
        {
            w.Bounds = Moved(w.Bounds, w.Minimum);
            if (!w.Zoomed && !w.Minimized) w.Normal = w.Bounds;
        }
        Raise(0x800B, h);
        return true;
    }
}
