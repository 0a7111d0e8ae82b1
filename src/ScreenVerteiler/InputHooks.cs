/*
 * Watches mouse-button and keyboard input on a dedicated STA background thread and hands snapshots
 * to a host window. The hook callbacks record press and release samples, the Shift state and an
 * Escape count into volatile fields, then post Message to the host, which reads them through the
 * properties. The static Begin and Release predicates let callers decide whether a drag frame
 * matches those samples, using sequence numbers and wrap-safe tick comparisons. Dispose stops the
 * thread's message loop.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace Melnevan.ScreenVerteiler;

sealed class InputHooks : IDisposable
{
    internal const int Message = 0x8251;
    readonly nint host;
    readonly Thread thread;
    /// <summary>
    /// Held in fields so the delegates handed to native code stay reachable for the object's
    /// lifetime.
    /// </summary>
    readonly N.HookProc mouse, key;
    nint mh, kh;
    uint threadId;
    Exception? failure;
    volatile bool stopped;
    /// <summary>
    /// Written by the host and copied into each mouse sample, so a release carries the frame that
    /// was current when it happened.
    /// </summary>
    internal DragFrame Frame { get => Volatile.Read(ref frame); set => Volatile.Write(ref frame, value); }
    internal MouseSample Down => Volatile.Read(ref down);
    internal MouseSample Up => Volatile.Read(ref up);
    internal bool Shift => Volatile.Read(ref shift) != 0;
    internal int Escape => Volatile.Read(ref escape);
    readonly ManualResetEventSlim ready = new();
    internal volatile bool Enabled = true;
    int shift, escape;
    /// <summary>
    /// Increments once per recorded mouse event; activeDown holds the number of the latest press,
    /// so an Up sample's DownSequence names the press it follows.
    /// </summary>
    long sequence;
    long activeDown;
    MouseSample? down, up;
    DragFrame? frame;
    internal sealed record MouseSample(Point Point, uint Time, bool Shift, long Sequence, DragFrame? Frame, long DownSequence = 0);
    internal sealed record DragFrame(
        nint Window, long DownSequence, DragKind Kind, bool Moved, bool Arranged,
        uint NativeStart = 0, nint Identity = 0);
    internal InputHooks(nint host)
    {
        this.host = host;
        mouse = Mouse;
        key = Key;
        thread = new(Run) { IsBackground = true, Name = "Screen Verteiler input" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits up to 3000 ms for Run to signal; a timeout or a failure recorded by Run disposes
        // and throws, so a constructed instance has both hooks registered.
        if (!ready.Wait(3000)) { Dispose(); throw new InvalidOperationException("Eingabe konnte nicht gestartet werden."); }
        if (failure is not null) { Dispose(); throw new InvalidOperationException("Eingabe konnte nicht registriert werden.", failure); }
    }
    void Run()
    {
        try
        {
            threadId = N.GetCurrentThreadId();
            // Seeds shift from the async key state before the hooks start reporting.
            Reconcile();
            mh = N.SetWindowsHookEx(14, mouse, N.GetModuleHandle(null), 0);
            kh = N.SetWindowsHookEx(13, key, N.GetModuleHandle(null), 0);
            if (mh == 0 || kh == 0) throw new InvalidOperationException("Hook registration");
            using var context = new ApplicationContext();
            using var timer = new System.Windows.Forms.Timer { Interval = 32 };
            // Re-reads the shift state every 32 ms so a key change the hook missed gets corrected.
            timer.Tick += (_, _) => Reconcile();
            timer.Start();
            ready.Set();
            // The loop is skipped if Dispose already ran before this point.
            if (!stopped) Application.Run(context);
        }
        catch (Exception exception) { failure = exception; ready.Set(); }
        finally
        {
            if (mh != 0) N.UnhookWindowsHookEx(mh);
            if (kh != 0) N.UnhookWindowsHookEx(kh);
        }
    }
    nint Mouse(int code, nint wp, nint p)
    {
        if (code >= 0 && Enabled && !stopped && (wp.ToInt32() is 0x201 or 0x202))
        {
            var data = Marshal.PtrToStructure<MouseData>(p);
            // Refreshing shift first makes the sample's Shift flag match the key state at the
            // moment of the click.
            Reconcile();
            long next = Interlocked.Increment(ref sequence);
            // Only a 0x201 event starts a new press; the other kind keeps the last press's number
            // as its DownSequence.
            if (wp.ToInt32() == 0x201) activeDown = next;
            var sample = new MouseSample(data.Pt.Point, data.Time, Shift, next, Volatile.Read(ref frame), activeDown);
            if (wp.ToInt32() == 0x201) Volatile.Write(ref down, sample); else Volatile.Write(ref up, sample);
            N.PostMessage(host, Message, 0, 0);
        }
        return N.CallNextHookEx(mh, code, wp, p);
    }
    nint Key(int code, nint wp, nint p)
    {
        if (code >= 0 && !stopped)
        {
            var data = Marshal.PtrToStructure<KeyData>(p);
            // Flag bit 0x80 clear means the key went down.
            bool pressed = (data.Flags & 0x80) == 0;
            if (data.Vk is 0x10 or 0xa0 or 0xa1) Volatile.Write(ref shift, KeyShift(Volatile.Read(ref shift), data.Vk, data.Scan, pressed));
            if (Enabled && data.Vk == 0x1b && pressed) { Interlocked.Increment(ref escape); N.PostMessage(host, Message, 0, 0); }
        }
        return N.CallNextHookEx(kh, code, wp, p);
    }
    internal static int KeyShift(int flags, uint vk, uint scan, bool pressed)
    {
        // Example: flags 3 with vk 0xa0 released selects bit 1, and 3 & ~1 gives 2, leaving only
        // the right side set. Masking with 3 drops the generic bit 4 that Reconcile can set.
        int bit = vk == 0xa1 || (vk == 0x10 && scan == 0x36) ? 2 : 1;
        flags &= 3;
        return pressed ? flags | bit : flags & ~bit;
    }
    /// <summary>
    /// Uses shift observed by an asynchronous keyboard-state query (bit 0 left, bit 1 right,
    /// bit 2 generic Shift when neither side is reported).
    /// </summary>
    internal static int AsyncShift(bool left, bool right, bool generic)
    {
        return (left ? 1 : 0) | (right ? 2 : 0) | (!left && !right && generic ? 4 : 0);
    }

    void Reconcile()
    {
        Volatile.Write(ref shift, AsyncShift(
            N.GetAsyncKeyState(0xa0) < 0,
            N.GetAsyncKeyState(0xa1) < 0,
            N.GetAsyncKeyState(0x10) < 0));
    }
    /// <summary>
    /// Compares through the signed difference so a wrapped tick counter still orders correctly:
    /// value 5 against origin 0xFFFFFFFB gives a difference of 10, so the result is true.
    /// </summary>
    internal static bool AtOrAfter(uint value, uint origin) => unchecked((int)(value - origin)) >= 0;
    /// <summary>
    /// True when the latest press is unconsumed (its sequence is above consumed), is its own press,
    /// happened at or before start, and has no release from that press at or before start. With
    /// buttonDown false, a release from that press at or after start is required instead.
    /// </summary>
    internal static bool Begin(MouseSample? down, MouseSample? up, uint start, long consumed, bool buttonDown = true)
    {
        return down is { } d && d.DownSequence == d.Sequence && d.Sequence > consumed && AtOrAfter(start, d.Time)
            && (buttonDown || (up is { } attached && attached.DownSequence == d.Sequence && AtOrAfter(attached.Time, start)))
            && !(up is { } release && release.DownSequence == d.Sequence && AtOrAfter(start, release.Time));
    }
    /// <summary>
    /// Accepts the release only if it follows press down, falls between start and end, and its
    /// frame names the same window, press, start and identity.
    /// </summary>
    internal static bool Release(MouseSample? up, nint window, long down, uint start, nint identity, uint end)
    {
        return down > 0 && up is not null && up.DownSequence == down && up.Sequence > down && AtOrAfter(up.Time, start)
            && AtOrAfter(end, up.Time) && up.Frame is { } frame && frame.Window == window
            && frame.DownSequence == down && frame.NativeStart == start && frame.Identity == identity;
    }
    public void Dispose()
    {
        // Repeated calls return early.
        if (stopped) return;
        stopped = true;
        Enabled = false;
        if (threadId != 0) N.PostThreadMessage(threadId, 0x12, 0, 0);
        // Waits at most 500 ms, and skips the join when called from the input thread itself, which
        // would otherwise wait on itself.
        if (thread != Thread.CurrentThread) thread.Join(500);
    }
    struct MouseData { public N.P Pt; public uint Data, Flags, Time; public nuint Extra; }
    struct KeyData { public uint Vk, Scan, Flags, Time; public nuint Extra; }
}
