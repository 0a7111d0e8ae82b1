/*
 * Lets the user drop top-level windows of other processes into per-display zones by dragging them,
 * and keeps those windows in their zones afterwards. WinEvent hooks report move/size start and
 * end, window destruction and location changes, and each event is handled on the UI thread through
 * Dispatch. A move-size start is paired with the latest mouse-down from InputHooks. While the
 * mouse drags, a 16 ms timer classifies the drag and previews the target zone. On release, a move
 * is finished after a delay: the window is placed in a zone, or it gets back the free size it had
 * before it was snapped. The epoch counter and window identity stamps make delayed work drop out
 * once anything newer happened or the window handle changed owner.
 */
using System.Drawing;

namespace Melnevan.ScreenVerteiler;

internal sealed class Engine : IDisposable
{
    /// <summary>
    /// Window property name. It holds a per-engine stamp that tells a tracked window apart from a
    /// later window that reuses the same handle.
    /// </summary>
    private const string Property = "Melnevan.ScreenVerteiler.WindowIdentity";
    private const uint MoveSizeStart = 10, MoveSizeEnd = 11, ObjectDestroy = 0x8001, LocationChange = 0x800B;
    private const int Style = -16;
    private const uint QuietPosition = 0x0214;
    /// <summary>
    /// Process id, thread id and the stamp written to the window property; Alive compares all three
    /// against the live window.
    /// </summary>
    private sealed record Identity(uint Pid, uint Thread, nint Stamp);
    /// <summary>
    /// Zone a window was snapped into, plus its pre-snap rectangle (Free), which is used to size it
    /// again when it is dragged out of the zone.
    /// </summary>
    private sealed class Assignment
    {
        public string Display = "";
        public int Zone;
        public Rectangle Free;
        public required Identity Identity;
        public bool WasMax;
    }
    /// <summary>
    /// State of one native move-size loop, from MoveSizeStart until it ends or is cancelled.
    /// </summary>
    private sealed class Drag
    {
        public nint Window;
        public required Identity Identity;
        public Rectangle Before;
        public Point Start;
        public int Hit;
        public uint Dpi;
        /// <summary>
        /// Event time of MoveSizeStart; a MoveSizeEnd with an earlier time is ignored.
        /// </summary>
        public uint NativeStart;
        public bool WasMax, WasArranged, Moved, MouseDrag;
        public DragKind Kind;
        /// <summary>
        /// Escape counter captured at start; any change later cancels the drag.
        /// </summary>
        public int Escape;
        public long DownSequence;
    }
    /// <summary>
    /// Snapshot taken at release so the delayed Finish works from the release-time values rather
    /// than the live drag.
    /// </summary>
    private sealed record Drop(nint Window, Identity Identity, Rectangle Before, Rectangle End,
        Point Start, Point Release, bool Free, DisplayInfo? Display, Rectangle[] Zones,
        int Zone, long Epoch, int Escape, bool NativeIntent, long ReleaseSequence);

    private readonly Form host;
    private readonly Settings settings;
    private readonly Action<string> status;
    private readonly Overlay overlay = new();
    /// <summary>
    /// Drives Tick during mouse drags only; started on an attached MoveSizeStart and stopped at the
    /// end or on cancel.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 16 };
    /// <summary>
    /// Kept in a field so the delegate handed to the native hooks stays reachable for the engine's
    /// lifetime.
    /// </summary>
    private readonly N.WinEvent eventProc;
    private readonly List<nint> hooks = [];
    private readonly InputHooks input;
    /// <summary>
    /// Thread that built the engine; Dispatch and Dispose compare against it to decide whether to
    /// marshal.
    /// </summary>
    private readonly int uiThread = Environment.CurrentManagedThreadId;
    internal List<DisplayInfo> Monitors = Displays.Read();
    private readonly Dictionary<nint, Assignment> assigned = [];
    private readonly Dictionary<nint, Identity> identities = [];
    /// <summary>
    /// One-shot timers made by Delay; Invalidate disposes them, so their actions never run.
    /// </summary>
    private readonly List<System.Windows.Forms.Timer> pending = [];
    private Drag? drag;
    /// <summary>
    /// Bumped by Invalidate and at each release; delayed callbacks capture it and give up once it
    /// has moved on.
    /// </summary>
    private long epoch;
    /// <summary>
    /// consumedDown is the highest mouse-down sequence already used by a drag or cancel, so one
    /// press cannot start two drags.
    /// </summary>
    private long downSequence, stamp, consumedDown;
    private int seenEscape;
    private bool disposed;
    private bool suspended;
    private bool licensed = true;

    /// <summary>
    /// Facts about the window under the most recent mouse-down, gathered in DrainInput for the
    /// MoveSizeStart that may follow.
    /// </summary>
    private InputHooks.MouseSample? down;
    private Identity? downIdentity;
    private nint downWindow;
    private int downHit;
    private uint downDpi;
    private bool downMax, downArranged;

    /// <summary>
    /// Any of licence, user setting or suspension stops the engine reacting.
    /// </summary>
    internal bool Paused => !licensed || settings.Paused || suspended;
    internal void SetLicensed(bool allowed) => Dispatch(() =>
    {
        licensed = allowed;
        input.Enabled = !Paused;
        Cancel();
    });
    internal Engine(Form host, Settings settings, Action<string> status, bool licensed = true)
    {
        this.licensed = licensed;
        this.host = host;
        this.settings = settings;
        this.status = status;
        eventProc = OnEvent;
        // Reading Handle forces the host window to exist before InputHooks and BeginInvoke need
        // it.
        _ = host.Handle;
        input = new InputHooks(host.Handle) { Enabled = !Paused };
        foreach ((uint low, uint high) in new[] { (MoveSizeStart, MoveSizeEnd),
            (ObjectDestroy, ObjectDestroy), (LocationChange, LocationChange) })
            hooks.Add(N.SetWinEventHook(low, high, 0, eventProc, 0, 0,
                N.Outofcontext | N.SkipOwnprocess));
        // All three hooks are required; on any failure the ones already made are released by
        // Dispose before throwing.
        if (hooks.Any(h => h == 0))
        {
            Dispose();
            throw new InvalidOperationException("Windows-Ereignisse konnten nicht registriert werden.");
        }
        timer.Tick += (_, _) => Tick();
    }

    internal void Dispatch(Action action)
    {
        // Work arriving after disposal is dropped. Calls from other threads are posted and the
        // disposal checks run again, because the host can go away before the post runs.
        if (disposed || host.IsDisposed || host.Disposing) return;
        if (Environment.CurrentManagedThreadId != uiThread)
        {
            try { if (host.IsHandleCreated) host.BeginInvoke(new Action(() =>
            {
                if (!disposed && !host.IsDisposed && !host.Disposing) action();
            })); }
            catch (InvalidOperationException) { }
            return;
        }
        action();
    }

    /// <summary>
    /// Runs action once after ms on the UI thread, unless Invalidate or disposal comes first.
    /// </summary>
    private void Delay(int ms, Action action)
    {
        System.Windows.Forms.Timer t = new() { Interval = ms };
        pending.Add(t);
        t.Tick += (_, _) => { t.Stop(); pending.Remove(t); t.Dispose(); if (!disposed) action(); };
        t.Start();
    }

    private void Invalidate()
    {
        epoch++;
        overlay.Hide();
        overlay.Opacity = .30;
        foreach (System.Windows.Forms.Timer t in pending) t.Dispose();
        pending.Clear();
    }

    /// <summary>
    /// Best-effort activity log; once it exceeds 512,000 bytes it replaces the .old copy and starts
    /// again, and every failure is swallowed.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            string path = Path.Combine(Settings.Folder, "activity.log");
            if (new FileInfo(path).Exists && new FileInfo(path).Length > 512 * 1000)
                File.Move(path, path + ".old", true);
            File.AppendAllText(path, $"{DateTime.Now:O} {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// True only when the handle still names a window on the same thread and process and carrying
    /// our stamp, which guards against handle reuse.
    /// </summary>
    private bool Alive(nint h, Identity id) => N.IsWindow(h)
        && N.GetWindowThreadProcessId(h, out uint pid) == id.Thread && pid == id.Pid
        && N.GetProp(h, Property) == id.Stamp;

    /// <summary>
    /// Reuses a cached identity while it is still alive. Otherwise it stamps the window with a
    /// fresh counter value, and returns null when the thread lookup or SetProp fails.
    /// </summary>
    private Identity? IdentifyWindow(nint h)
    {
        if (identities.TryGetValue(h, out Identity? known) && Alive(h, known)) return known;
        uint thread = N.GetWindowThreadProcessId(h, out uint pid);
        nint mark = (nint)(++stamp);
        if (thread == 0 || !N.SetProp(h, Property, mark)) return null;
        Identity value = new(pid, thread, mark);
        identities[h] = value;
        return value;
    }

    /// <summary>
    /// Consumes input from the hooks: a changed Escape counter cancels, and a new mouse-down
    /// records the root window under it. A new mouse-down also invalidates pending delayed work.
    /// </summary>
    internal void DrainInput()
    {
        if (disposed) return;
        int escape = input.Escape;
        if (escape != seenEscape) { seenEscape = escape; Cancel(); }
        InputHooks.MouseSample? sample = input.Down;
        // The same down sequence is handled only once; while paused, downs are not recorded.
        if (Paused || sample == null || sample.Sequence == downSequence) return;
        downSequence = sample.Sequence;
        Invalidate();
        down = sample;
        downIdentity = null;
        downWindow = N.GetAncestor(
            N.WindowFromPoint(new N.P { X = sample.Point.X, Y = sample.Point.Y }), N.Root);
        downHit = 0;
        downMax = N.IsZoomed(downWindow);
        downArranged = N.Arranged(downWindow);
        downDpi = N.PhysicalDpi(downWindow);
        if (!Suitable(downWindow)) return;
        downIdentity = IdentifyWindow(downWindow);
        if (downIdentity == null) return;
        nint target = downWindow;
        long seq = downSequence;
        Identity identity = downIdentity;
        // The hit test runs on the thread pool. Its result is applied on the UI thread only if no
        // newer down arrived and the window is still the same. If a drag already started from this
        // down, its Hit is updated too.
        _ = Task.Run(() => Alive(target, identity) ? N.Hit(target, sample.Point) : 0)
            .ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully) Dispatch(() =>
                {
                    if (!disposed && downSequence == seq && downWindow == target
                        && Alive(target, identity))
                    {
                        downHit = t.Result;
                        if (drag?.Window == target && drag.DownSequence == seq) drag.Hit = t.Result;
                    }
                });
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Accepts only visible, unowned, top-level, resizable, non-tool windows of other, non-elevated
    /// processes that are not cloaked. Desktop, taskbar and dialog-class windows are excluded.
    /// </summary>
    private bool Suitable(nint h)
    {
        if (h == 0 || !N.IsWindowVisible(h) || N.GetAncestor(h, N.Root) != h
            || N.GetWindow(h, N.Owner) != 0)
            return false;
        N.GetWindowThreadProcessId(h, out uint pid);
        if ((int)pid == Environment.ProcessId) return false;
        long style = N.GetLong(h, Style).ToInt64(), ex = N.GetLong(h, N.ExStyle).ToInt64();
        if ((style & N.Thickframe) == 0 || (ex & N.Tool) != 0) return false;
        string family = N.Class(h);
        if (family is "Progman" or "WorkerW" or "Shell_TrayWnd"
            or "Shell_SecondaryTrayWnd" or "#32770") return false;
        if (N.DwmGetWindowAttribute(h, N.Cloaked, out int cloaked, 4) == 0 && cloaked != 0)
            return false;
        return !N.Elevated(pid);
    }

    /// <summary>
    /// Hook callback: it only forwards to HandleEvent through Dispatch; events with no window
    /// handle are ignored.
    /// </summary>
    private void OnEvent(nint hook, uint ev, nint hwnd, int obj, int child, uint thread,
        uint time)
    {
        if (disposed || hwnd == 0) return;
        Dispatch(() => HandleEvent(ev, hwnd, obj, time));
    }

    private void HandleEvent(uint ev, nint hwnd, int obj, uint time)
    {
        if (disposed) return;
        // Entries are dropped only when the stored identity no longer matches, so a destroy event
        // for a reused handle leaves the new window's state alone.
        if (ev == ObjectDestroy && obj == N.ObjWindow)
        {
            if (identities.TryGetValue(hwnd, out Identity? known) && !Alive(hwnd, known))
            {
                assigned.Remove(hwnd);
                identities.Remove(hwnd);
                if (drag?.Window == hwnd) Cancel();
            }
            return;
        }
        if (ev == MoveSizeStart)
        {
            // The mouse-down is drained first so the pairing below sees the press that started
            // this move.
            DrainInput();
            if (Paused || !Suitable(hwnd) || IdentifyWindow(hwnd) is not { } captureId) return;
            Invalidate();
            // The drag counts as a mouse drag only when the press hit this same window and
            // InputHooks.Begin accepts the press/release timing. The left button must still be
            // down, and the identity must match. Otherwise it is treated as a keyboard or other
            // move.
            bool attached = hwnd == downWindow && InputHooks.Begin(down, input.Up, time,
                consumedDown, N.GetAsyncKeyState(N.Left) < 0)
                && downIdentity == captureId && Alive(hwnd, captureId);
            // Marks this press as used so a later MoveSizeStart cannot attach to it again.
            if (attached) consumedDown = down!.Sequence;
            drag = new Drag
            {
                Window = hwnd, Identity = captureId, NativeStart = time,
                Before = N.Rect(hwnd), Start = attached ? down!.Point : N.Cursor,
                Hit = attached ? downHit : 0, Dpi = attached ? downDpi : N.PhysicalDpi(hwnd),
                WasMax = attached ? downMax : N.IsZoomed(hwnd),
                WasArranged = attached ? downArranged : N.Arranged(hwnd),
                Escape = input.Escape, DownSequence = attached ? down!.Sequence : 0,
                MouseDrag = attached
            };
            if (attached)
            {
                // Publishes the drag to InputHooks so the release can be matched to it; non-mouse
                // moves get no frame and no timer.
                input.Frame = new InputHooks.DragFrame(hwnd, drag.DownSequence,
                    DragKind.Unknown, false, N.Arranged(hwnd), time, captureId.Stamp);
                timer.Start();
            }
            else { input.Frame = null; timer.Stop(); }
            Log($"drag-start {hwnd} hit={drag.Hit} mouse={attached} start={time} down={down?.Time} up={input.Up?.Time}");
            return;
        }
        if (ev == MoveSizeEnd && drag?.Window == hwnd)
        {
            // The wraparound-safe time difference rejects an end event older than the current
            // start.
            if ((int)(time - drag.NativeStart) < 0) return;
            // For a non-mouse move, any change of the rectangle drops the zone assignment and
            // nothing is snapped.
            if (!drag.MouseDrag) { if (N.Rect(hwnd) != drag.Before) assigned.Remove(hwnd);
                CancelCore(); return; }
            InputHooks.MouseSample? up = input.Up;
            // The release must belong to this window, press, start time and stamp; otherwise the
            // drag is abandoned.
            if (!InputHooks.Release(up, drag.Window, drag.DownSequence, drag.NativeStart,
                drag.Identity.Stamp, time))
            {
                Log($"release-rejected start={drag.NativeStart} end={time} down={drag.DownSequence} "
                    + $"up={up?.Time} pair={up?.DownSequence} frame={up?.Frame}");
                CancelCore();
                return;
            }
            // A press newer than the release means the user has already moved on.
            if ((input.Down?.Sequence ?? 0) > up!.Sequence) { CancelCore(); return; }
            Point p = up.Point;
            bool shift = up.Shift;
            InputHooks.DragFrame frame = up.Frame!;
            // Prefers the kind and movement recorded by the hook at release; it falls back to
            // classifying from the current rectangle.
            if (frame.Kind != DragKind.Unknown) { drag.Kind = frame.Kind; drag.Moved = frame.Moved; }
            else Update(drag, p);
            var target = Target(p);
            DisplayInfo? display = target.Display;
            Rectangle[] zones = target.Zones;
            int zone = target.Zone;
            long release = ++epoch;
            // NativeIntent marks a Windows-driven snap. Either the window became arranged during
            // this drag, or the release landed within about 4 px of a monitor's left, right or top
            // edge with the window now maximized or arranged.
            Drop drop = new(hwnd, drag.Identity, drag.Before, N.Rect(hwnd), drag.Start, p,
                shift, display, zones, zone, release, drag.Escape,
                frame.Arranged && !drag.WasArranged
                    || (Monitors.Any(m => m.Screen.Bounds.Contains(p) && (p.X <= m.Screen.Bounds.Left + 4
                        || p.X >= m.Screen.Bounds.Right - 5 || p.Y <= m.Screen.Bounds.Top + 4))
                        && (N.IsZoomed(hwnd) || N.Arranged(hwnd))), up.Sequence);
            Log($"drop {hwnd} kind={drag.Kind} moved={drag.Moved} free={shift} native={drop.NativeIntent} restoring={drag.WasMax || drag.WasArranged} before={drag.Before} end={drop.End}");
            Drag ended = drag;
            drag = null;
            timer.Stop();
            overlay.Hide();
            // A resize ends any zone assignment; an unclassified drag that changed the window does
            // the same.
            if (ended.Kind == DragKind.Resize) { assigned.Remove(hwnd); return; }
            if (ended.Kind == DragKind.Unknown && N.Rect(hwnd) != ended.Before) assigned.Remove(hwnd);
            // Only a real move that was not escaped is finished. The 100 ms wait lets the native
            // loop settle, and the drop is skipped if a newer press, epoch change, pause, Escape,
            // dead window, minimize or fullscreen came first.
            if (ended.Moved && ended.Kind == DragKind.Move && input.Escape == ended.Escape)
                Delay(100, () =>
                {
                    if ((input.Down?.Sequence ?? 0) <= drop.ReleaseSequence
                        && DragDecision.Current(drop.Epoch, epoch, Paused,
                            input.Escape != drop.Escape, Alive(hwnd, drop.Identity))
                        && !N.IsIconic(hwnd) && !Fullscreen(hwnd))
                        Finish(drop);
                });
            return;
        }
        // Watches assigned windows outside drags: it remembers when one gets maximized. When it
        // later returns to a normal state, it is put back into its zone after 150 ms.
        if (ev == LocationChange && obj == N.ObjWindow && drag == null && !Paused
            && assigned.TryGetValue(hwnd, out Assignment? assignment))
        {
            if (!Alive(hwnd, assignment.Identity)) { assigned.Remove(hwnd); return; }
            if (N.IsZoomed(hwnd)) { assignment.WasMax = true; return; }
            if (N.IsIconic(hwnd) || !assignment.WasMax) return;
            // Leaving maximize for an arranged or fullscreen state clears the flag without
            // re-placing.
            if (N.Arranged(hwnd)) { assignment.WasMax = false; return; }
            if (Fullscreen(hwnd)) { assignment.WasMax = false; return; }
            assignment.WasMax = false;
            long token = epoch;
            Delay(150, () =>
            {
                // Every condition is checked again after the delay, including that the assignment
                // object is still the one captured.
                if (disposed || epoch != token || Paused || drag != null
                    || !Alive(hwnd, assignment.Identity)
                    || !assigned.TryGetValue(hwnd, out Assignment? current)
                    || !ReferenceEquals(current, assignment) || N.IsIconic(hwnd)
                    || N.IsZoomed(hwnd) || N.Arranged(hwnd) || Fullscreen(hwnd)) return;
                DisplayInfo? restore = Monitors.FirstOrDefault(m => m.Id == assignment.Display);
                if (restore != null && Config(restore).Enabled)
                {
                    Rectangle[] r = Zones(restore);
                    if (assignment.Zone >= 0 && assignment.Zone < r.Length)
                        Place(hwnd, r[assignment.Zone], assignment);
                }
            });
        }
    }

    /// <summary>
    /// Creates and stores a default config for a display that has none, so this lookup changes
    /// settings.
    /// </summary>
    private DisplayConfig Config(DisplayInfo d)
    {
        if (!settings.Displays.TryGetValue(d.Id, out DisplayConfig? c))
        {
            c = new DisplayConfig();
            settings.Displays[d.Id] = c;
        }
        return c;
    }

    internal Rectangle[] Zones(DisplayInfo d)
        => Layouts.Make(d.Screen.WorkingArea, Config(d).Layout, Config(d).Gap);

    /// <summary>
    /// Returns no target when the point is outside every working area or zoning is off for that
    /// display. A zone index past the zone list becomes -1.
    /// </summary>
    private (DisplayInfo? Display, Rectangle[] Zones, int Zone) Target(Point p)
    {
        DisplayInfo? display = Monitors.FirstOrDefault(d => d.Screen.WorkingArea.Contains(p));
        if (display == null || !Config(display).Enabled) return (null, [], -1);
        DisplayConfig c = Config(display);
        Rectangle[] zones = Zones(display);
        int zone = Layouts.Target(display.Screen.WorkingArea, c.Layout, p);
        return (display, zones, zone < zones.Length ? zone : -1);
    }

    private bool Fullscreen(nint h)
    {
        Rectangle visible = N.VisibleRect(h);
        // Fullscreen against any monitor counts.
        return Monitors.Any(d => DragDecision.Fullscreen(
            visible, d.Screen.Bounds, N.GetLong(h, Style).ToInt64()));
    }

    /// <summary>
    /// Classifies the drag from the window's change since start. Once the kind is Resize it stays
    /// Resize unless classification says Resize again.
    /// </summary>
    private void Update(Drag current, Point p)
    {
        Rectangle now = N.Rect(current.Window);
        DragKind kind = DragDecision.Classify(current.Before, now, current.Hit,
            current.WasMax || current.WasArranged, N.PhysicalDpi(current.Window) != current.Dpi,
            current.Kind);
        if (current.Kind != DragKind.Resize || kind == DragKind.Resize) current.Kind = kind;
        // Both the window and the cursor must have moved at least 8 px in summed X and Y distance;
        // for example, a shift of 5 and 3 just qualifies.
        if (Math.Abs(now.X - current.Before.X) + Math.Abs(now.Y - current.Before.Y) >= 8
            && Math.Abs(p.X - current.Start.X) + Math.Abs(p.Y - current.Start.Y) >= 8)
            current.Moved = true;
        // The frame is republished each update so the hook side holds the latest kind at release.
        input.Frame = new InputHooks.DragFrame(current.Window, current.DownSequence,
            current.Kind, current.Moved, N.Arranged(current.Window), current.NativeStart,
            current.Identity.Stamp);
    }

    private void Tick()
    {
        // Only mouse drags are polled; pause, a dead window or Escape cancel them.
        if (drag is not { MouseDrag: true } current) return;
        if (Paused || !Alive(current.Window, current.Identity)
            || input.Escape != current.Escape) { Cancel(); return; }
        Update(current, N.Cursor);
        // The preview is shown only for a real move without Shift, which requests free placement.
        if (current.Kind != DragKind.Move || !current.Moved || input.Shift)
        {
            overlay.Hide();
            return;
        }
        var (display, zones, zone) = Target(N.Cursor);
        if (display == null) { overlay.Hide(); return; }
        overlay.Preview(display.Screen.Bounds, zones, zone);
    }

    /// <summary>
    /// Applies a delayed drop: it follows a native snap, snaps into the chosen zone, or gives a
    /// window dragged out of its zone back its free size.
    /// </summary>
    private void Finish(Drop drop)
    {
        nint hwnd = drop.Window;
        if (!Suitable(hwnd) || !Alive(hwnd, drop.Identity) || Fullscreen(hwnd)) return;
        if (drop.NativeIntent)
        {
            // After a native maximize, WasMax is set so that leaving maximize later re-snaps the
            // window; any other native arrangement drops the assignment.
            if (N.IsZoomed(hwnd)) { if (assigned.TryGetValue(hwnd, out Assignment? native)) native.WasMax = true; }
            else assigned.Remove(hwnd);
            return;
        }
        // The window is restored first so zone sizing works on a normal window.
        if (N.IsZoomed(hwnd) || N.Arranged(hwnd)) N.ShowWindow(hwnd, N.Restore);
        if (!drop.Free && drop.Display is not null && drop.Zone >= 0)
        {
            // A new assignment keeps the pre-drag rectangle as the free size to return to later.
            if (!assigned.TryGetValue(hwnd, out Assignment? current) || !Alive(hwnd, current.Identity))
                current = new Assignment { Identity = drop.Identity, Free = drop.Before };
            current.Display = drop.Display.Id;
            current.Zone = drop.Zone;
            if (Place(hwnd, drop.Zones[drop.Zone], current))
            {
                assigned[hwnd] = current;
                status($"Fenster in Zone {drop.Zone + 1} eingepasst.");
                Log($"snap {hwnd} zone={drop.Zone + 1} target={drop.Zones[drop.Zone]} visible={N.VisibleRect(hwnd)}");
            }
            else status("Diese Zone ist für die Mindestgröße des Fensters zu klein.");
            return;
        }
        // Only a window leaving a zone is resized; an unassigned window keeps its dropped
        // position.
        if (assigned.Remove(hwnd, out Assignment? old))
        {
            Point p = drop.Release;
            // Keeps the grip point under the cursor. For example, a press 400 px into an 800 px
            // window gives ratio 0.5, so a 600 px free width puts the left edge 300 px left of the
            // release. The vertical offset is capped at 40 px.
            double ratio = Math.Clamp((double)(drop.Start.X - drop.Before.X) / Math.Max(1, drop.Before.Width), 0, 1);
            Rectangle area = Screen.FromPoint(p).WorkingArea;
            Rectangle r = new(p.X - (int)(old.Free.Width * ratio),
                p.Y - Math.Clamp(drop.Start.Y - drop.Before.Y, 0, 40), old.Free.Width,
                old.Free.Height);
            r = Reachable(r, area);
            N.SetWindowPos(hwnd, 0, r.X, r.Y, r.Width, r.Height, QuietPosition);
            Log($"free {hwnd}");
        }
    }

    /// <summary>
    /// Fits the window to zone z, with the gap-free zone also passed to FitZone. After 120 ms it
    /// refits if the visible rectangle has drifted by more than 1 px. The refit is skipped if the
    /// user pressed again or the epoch changed.
    /// </summary>
    private bool Place(nint h, Rectangle z, Assignment a)
    {
        DisplayInfo? display = Monitors.FirstOrDefault(d => d.Id == a.Display);
        if (display == null || !Alive(h, a.Identity) || Fullscreen(h)) return false;
        Rectangle[] zones = Layouts.Make(display.Screen.WorkingArea, Config(display).Layout, 0);
        if (a.Zone < 0 || a.Zone >= zones.Length
            || !N.FitZone(h, z, zones[a.Zone], out Rectangle achieved, () => Alive(h, a.Identity)))
            return false;
        long token = epoch;
        long pointer = input.Down?.Sequence ?? 0;
        Delay(120, () =>
        {
            if (disposed || Paused || drag != null || epoch != token
                || (input.Down?.Sequence ?? 0) != pointer || !Alive(h, a.Identity)
                || N.IsZoomed(h) || N.IsIconic(h) || N.Arranged(h) || Fullscreen(h)) return;
            Rectangle now = N.VisibleRect(h);
            if (Math.Abs(now.X - achieved.X) > 1 || Math.Abs(now.Y - achieved.Y) > 1
                || Math.Abs(now.Width - achieved.Width) > 1
                || Math.Abs(now.Height - achieved.Height) > 1)
                N.Fit(h, achieved, () => Alive(h, a.Identity));
        });
        return true;
    }

    /// <summary>
    /// Shrinks the rectangle to the area and shifts it inside. For example, X 1800 with width 600
    /// in a 1920-wide area starting at 0 becomes X 1320.
    /// </summary>
    internal static Rectangle Reachable(Rectangle r, Rectangle area)
        => new(Math.Clamp(r.X, area.Left, Math.Max(area.Left, area.Right - Math.Min(r.Width, area.Width))),
            Math.Clamp(r.Y, area.Top, Math.Max(area.Top, area.Bottom - Math.Min(r.Height, area.Height))),
            Math.Min(r.Width, area.Width), Math.Min(r.Height, area.Height));

    internal void Pause(bool pause) => Dispatch(() =>
    {
        settings.Paused = pause;
        input.Enabled = !Paused;
        Cancel();
        status(pause ? "Pausiert – Fenster frei verschieben." : "Aktiv – Fenster in eine Zone ziehen.");
    });

    /// <summary>
    /// Suspension turns input off at once and cancels without going through the Escape path.
    /// </summary>
    internal void Suspend() => Dispatch(() =>
    {
        suspended = true;
        input.Enabled = false;
        CancelCore();
    });

    internal void Resume() => Dispatch(() =>
    {
        suspended = false;
        Refresh();    // settle every window before mouse or Escape can start a drag
        input.Enabled = !Paused;
    });

    internal void Cancel() => Dispatch(CancelCore);

    /// <summary>
    /// Marks every press so far as used, clears the drag and its frame, invalidates pending delayed
    /// work and hides the preview.
    /// </summary>
    private void CancelCore()
    {
        consumedDown = Math.Max(consumedDown, input.Down?.Sequence ?? 0);
        drag = null;
        input.Frame = null;
        Invalidate();
        timer.Stop();
        overlay.Hide();
    }

    /// <summary>
    /// Rereads the monitors and settles each assigned window. Dead entries are removed, and windows
    /// showing less than 80 by 32 px on every working area are recovered. The rest are placed again
    /// in their zones when zoning is on.
    /// </summary>
    internal void Refresh() => Dispatch(() =>
    {
        CancelCore();
        Monitors = Displays.Read();
        foreach ((nint h, Assignment a) in assigned.ToArray())
        {
            if (!Alive(h, a.Identity)) { assigned.Remove(h); continue; }
            if (N.IsIconic(h) || N.IsZoomed(h) || N.Arranged(h) || Fullscreen(h)) continue;
            Rectangle visible = N.VisibleRect(h);
            if (!Monitors.Any(d => Rectangle.Intersect(d.Screen.WorkingArea, visible).Width >= 80
                && Rectangle.Intersect(d.Screen.WorkingArea, visible).Height >= 32))
            {
                Rectangle area = Screen.FromRectangle(visible).WorkingArea;
                N.Recover(h, area, () => Alive(h, a.Identity));
                continue;
            }
            DisplayInfo? target = Monitors.FirstOrDefault(d => d.Id == a.Display);
            if (target != null && Config(target).Enabled && !Paused)
            {
                Rectangle[] z = Zones(target);
                if (a.Zone >= 0 && a.Zone < z.Length) Place(h, z[a.Zone], a);
            }
        }
        status("Anzeigen neu erkannt.");
    });

    /// <summary>
    /// Shows a display's name for 1.8 s; any invalidation in between leaves hiding and opacity
    /// reset to whoever caused it.
    /// </summary>
    internal void Identify(DisplayInfo d) => Dispatch(() =>
    {
        CancelCore();
        overlay.Identify(d.Screen.Bounds, d.Name);
        long token = epoch;
        Delay(1800, () => { if (epoch == token) { overlay.Hide(); overlay.Opacity = .30; } });
    });

    public void Dispose()
    {
        if (disposed) return;
        // Teardown runs on the UI thread. It cancels before setting disposed, releases the hooks
        // and removes the stamp property from windows that still carry it.
        if (Environment.CurrentManagedThreadId != uiThread) { Dispatch(Dispose); return; }
        CancelCore();
        disposed = true;
        input.Dispose();
        foreach (nint hook in hooks) if (hook != 0) N.UnhookWinEvent(hook);
        timer.Dispose();
        foreach (KeyValuePair<nint, Identity> id in identities)
            if (Alive(id.Key, id.Value)) N.RemoveProp(id.Key, Property);
        identities.Clear();
        assigned.Clear();
        overlay.Dispose();
    }
}
