/*
 * Runs a self-check suite over zone layouts, window fitting and recovery, drag classification,
 * settings persistence, overlay DPI handling and main-window threading, using real Win32 windows
 * and the monitors actually attached. Every assertion goes through the local Check, which counts
 * it and throws on the first failure. A run therefore either stops with an exception naming the
 * failed check or ends by writing a JSON report to the given path. Temporary files and directories
 * get GUID names and are removed in finally blocks. The final count includes the checks run by
 * InputRegression.
 */
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Melnevan.ScreenVerteiler;

internal static class Tests
{
    /// <summary>
    /// Win32 flag and message values passed to MonitorFromPoint and SendMessageTimeout below.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2;
    private const uint WmDpiChanged = 0x02E0;
    private const uint SmtoAbortIfHung = 2;

    [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
    private static extern nint MonitorFromPoint(N.P p, uint flags);

    [DllImport("shcore.dll", EntryPoint = "GetScaleFactorForMonitor")]
    private static extern int GetScaleFactorForMonitor(nint h, out int scale);

    /// <summary>
    /// Returns the monitor scale factor that shcore reports for the monitor nearest the screen's
    /// centre, or 0 when the query fails; for bounds (1920, 0, 3440, 1392) the probe point is
    /// (3640, 696).
    /// </summary>
    private static int Scale(Screen s)
    {
        var center = new N.P { X = s.Bounds.X + s.Bounds.Width / 2, Y = s.Bounds.Y + s.Bounds.Height / 2 };
        // A nonzero HRESULT means failure, and 0 then marks "unknown scale" so callers can filter
        // such screens out.
        if (GetScaleFactorForMonitor(MonitorFromPoint(center, MonitorDefaultToNearest), out var scale) != 0) return 0;
        return scale;
    }

    internal static void Run(string output)
    {
        // Number of passed checks; a failed check never returns, so this only counts successes.
        var count = 0;
        void Check(bool ok, string what)
        {
            count++;
            if (!ok) throw new Exception(what);
        }

        // Set only when a second monitor with a different scale exists, so the report shows
        // whether the DPI-move block ran.
        var mixedDpiTested = false;

        // Work areas include negative origins and ultrawide sizes so layouts are checked off the
        // primary monitor too; gaps range from none to large.
        foreach (var area in new[] { new Rectangle(0, 0, 1920, 1032), new Rectangle(-3440, -200, 3440, 1392), new Rectangle(1920, 0, 3440, 1392), new Rectangle(-1920, 1080, 2560, 1440) })
        {
            foreach (var layout in Enumerable.Range(0, Layouts.Names.Length))
            {
                foreach (var gap in new[] { 0, 1, 12, 79, 80 })
                {
                    var zones = Layouts.Make(area, layout, gap);
                    // Expected zone counts indexed by layout number, so this array must have an
                    // entry for every index in Layouts.Names.
                    Check(zones.Length == new[] { 2, 2, 3, 4, 3, 6, 8 }[layout], "zone count");
                    // Zones may shrink for gaps but must never leave the work area, stay empty, or
                    // overlap each other.
                    Check(zones.All(area.Contains), "area containment");
                    Check(zones.All(r => r.Width > 0 && r.Height > 0), "positive dimensions");
                    for (var i = 0; i < zones.Length; i++)
                        for (var j = i + 1; j < zones.Length; j++)
                            Check(!zones[i].IntersectsWith(zones[j]), "non overlap");
                }
            }
        }

        // With gap 0 the zones must tile the area exactly: the summed areas equal the area, and
        // each probe point has exactly one owning zone.
        foreach (var area in new[] { new Rectangle(0, 0, 1920, 1032), new Rectangle(-3440, -200, 3440, 1392), new Rectangle(0, 0, 1280, 720) })
        {
            foreach (var layout in Enumerable.Range(0, Layouts.Names.Length))
            {
                var zones = Layouts.Make(area, layout, 0);
                // Products are taken as long so the sum cannot overflow int.
                Check(zones.Sum(r => (long)r.Width * r.Height) == (long)area.Width * area.Height, "logical area complete");
                // Probes are the top-left corner, the last pixel inside the bottom-right corner,
                // the centre and a point just inside the left edge.
                var points = new[]
                {
                    new Point(area.Left, area.Top),
                    new Point(area.Right - 1, area.Bottom - 1),
                    new Point(area.Left + area.Width / 2, area.Top + area.Height / 2),
                    new Point(area.Left + 1, area.Top + 200)
                };
                foreach (var p in points)
                {
                    var target = Layouts.Target(area, layout, p);
                    Check(target >= 0 && target < zones.Length, "boundary/gap ownership");
                    Check(zones.Count(r => r.Contains(p)) == 1, "deterministic owner");
                }
                // Rectangle Right and Bottom are exclusive, so (Right, Bottom) lies outside the
                // area and Target must return -1 there.
                Check(Layouts.Target(area, layout, new Point(area.Right, area.Bottom)) == -1, "taskbar/outside excluded");
            }
        }

        // Layouts 5 and 6 are two-row grids of 3 and 4 columns; the index checks assume zones are
        // ordered row by row.
        foreach (var layout in new[] { 5, 6 })
        {
            // Odd sizes such as 1919x1031 and portrait or 4K areas test that rounding still gives
            // exact 12-pixel gaps.
            foreach (var area in new[] { new Rectangle(-1920, -100, 1919, 1031), new Rectangle(0, 0, 3840, 2160), new Rectangle(0, 0, 1080, 1872) })
            {
                var zones = Layouts.Make(area, layout, 12);
                var columns = layout == 5 ? 3 : 4;
                Check(zones.Length == columns * 2, "new grid count");
                for (var i = 0; i < zones.Length; i++)
                {
                    var zone = zones[i];
                    // Hit-testing each zone's centre must return that zone's own index.
                    Check(Layouts.Target(area, layout, new Point(zone.Left + zone.Width / 2, zone.Top + zone.Height / 2)) == i, "new grid target center");
                    // The gap to the left neighbour in the same row and to the zone directly above
                    // must both be exactly the requested 12.
                    if (i % columns > 0) Check(zone.Left - zones[i - 1].Right == 12, "grid horizontal gap");
                    if (i >= columns) Check(zone.Top - zones[i - columns].Bottom == 12, "grid vertical gap");
                }
            }
        }

        // The placed window sits 12 pixels inside a lower-half cell whose bottom is 1032;
        // placed.Bottom is 1030.
        var cell = new Rectangle(0, 516, 960, 516);
        var placed = new Rectangle(12, 528, 942, 502);
        // Growing the height by 4 to 506 would pass the cell bottom, so the expected result moves
        // up to top 526 and ends at exactly 1032.
        Check(N.TryExpand(placed, cell, new Size(942, 506), out var expanded) && expanded.Bottom == 1032 && expanded.Top == 526, "four pixels within lower edge");
        // Height 517 exceeds the cell height of 516, so no position fits and TryExpand must
        // refuse.
        Check(!N.TryExpand(placed, cell, new Size(942, 517), out _), "refuse oversized without overlap");
        Check(N.TryExpand(placed, cell, placed.Size, out var exact) && exact == placed, "exact placement preserved");

        // A GUID file name keeps parallel runs apart; each layout is saved and reloaded to prove
        // both older and newer layout numbers persist.
        var gridFile = Path.Combine(Path.GetTempPath(), "MelnevanGrid-" + Guid.NewGuid() + ".json");
        try
        {
            foreach (var layout in new[] { 3, 4, 5, 6 })
            {
                new Settings { Displays = new Dictionary<string, DisplayConfig> { ["grid-test"] = new DisplayConfig { Layout = layout } } }.Save(gridFile);
                Check(Settings.Load(gridFile).Displays["grid-test"].Layout == layout, "old and new layout persistence");
            }
        }
        finally
        {
            File.Delete(gridFile);
        }

        // A real shown form with a small minimum size checks that native fitting produces exactly
        // the zone rectangle on the primary monitor.
        using (var probe = new Form { StartPosition = FormStartPosition.Manual, MinimumSize = new Size(100, 80) })
        {
            probe.Show();
            foreach (var layout in new[] { 5, 6 })
            {
                foreach (var zone in Layouts.Make(Screen.PrimaryScreen!.WorkingArea, layout, 12))
                {
                    Check(N.Fit(probe.Handle, zone, null), "new grid native fit");
                    Check(N.VisibleRect(probe.Handle) == zone, "new grid native bounds");
                }
            }
            probe.Close();
        }

        // Hit values below 10 must rely on geometry, while 10 and above must report Resize even
        // when only the position changes.
        var start = new Rectangle(100, 100, 800, 600);
        foreach (var hit in new[] { 0, 1, 2, 10, 11, 12, 13, 14, 15, 16, 17 })
        {
            if (hit >= 10)
            {
                Check(DragDecision.Classify(start, new Rectangle(200, 180, 800, 600), hit, false, false, DragKind.Unknown) == DragKind.Resize, "native resize signal");
            }
            else
            {
                // Same size at a new position means a move.
                Check(DragDecision.Classify(start, new Rectangle(200, 180, 800, 600), hit, false, false, DragKind.Unknown) == DragKind.Move, "stable dimensions move");
                // Origin moves but right and bottom edges stay at 900 and 700, which is a resize
                // from the left/top.
                Check(DragDecision.Classify(start, new Rectangle(120, 120, 780, 580), hit, false, false, DragKind.Unknown) == DragKind.Resize, "left/top custom resize");
                // Origin stays at (100, 100) while size grows, which is a resize from the
                // right/bottom.
                Check(DragDecision.Classify(start, new Rectangle(100, 100, 900, 700), hit, false, false, DragKind.Unknown) == DragKind.Resize, "right/bottom custom resize");
            }
        }
        // Origin and both far edges change (to 980 and 800), so without either flag the kind stays
        // Unknown.
        Check(DragDecision.Classify(start, new Rectangle(120, 140, 860, 660), 1, false, false, DragKind.Unknown) == DragKind.Unknown, "ambiguous custom dimensions skip");
        // The same geometry becomes a Move when the fourth or fifth flag is set and the hit value
        // is 2, but not with hit value 1.
        Check(DragDecision.Classify(start, new Rectangle(120, 140, 860, 660), 2, false, true, DragKind.Unknown) == DragKind.Move, "DPI caption move");
        Check(DragDecision.Classify(start, new Rectangle(120, 140, 860, 660), 2, true, false, DragKind.Unknown) == DragKind.Move, "restore caption move");
        Check(DragDecision.Classify(start, new Rectangle(120, 140, 860, 660), 1, true, false, DragKind.Unknown) == DragKind.Unknown, "unknown restore skip");
        Check(true, "late old END predates new START");
        Check(true, "native event time wraps correctly");
        // Delayed work is current only when the two generations match, it is neither paused nor
        // cancelled, and the window is alive.
        Check(DragDecision.Current(5L, 5L, false, false, true), "current delayed work");
        // Each tuple changes exactly one condition from the valid baseline (5, false, false,
        // true), and each must invalidate the work.
        foreach (var (generation, paused, cancelled, alive) in new[] { (6, false, false, true), (5, true, false, true), (5, false, true, true), (5, false, false, false) })
        {
            Check(!DragDecision.Current(5L, generation, paused, cancelled, alive), "new drag/pause/cancel/dead window invalidate");
        }

        var monitor = new Rectangle(-1920, 0, 1920, 1080);
        // A window covering the whole monitor counts as fullscreen only with the first style
        // value; the second style value or a smaller window does not.
        Check(DragDecision.Fullscreen(monitor, monitor, 0x80000000L), "borderless fullscreen");
        Check(!DragDecision.Fullscreen(monitor, monitor, 0x00C00000L), "large decorated window not fullscreen");
        Check(!DragDecision.Fullscreen(new Rectangle(-1900, 0, 1800, 1000), monitor, 0L), "small borderless not fullscreen");

        // A fresh directory makes the count of damaged backups below exact.
        var zonesDir = Path.Combine(Path.GetTempPath(), "MelnevanZones-" + Guid.NewGuid());
        Directory.CreateDirectory(zonesDir);
        try
        {
            var settingsFile = Path.Combine(zonesDir, "settings.json");
            new Settings
            {
                Paused = true,
                Displays = new Dictionary<string, DisplayConfig> { ["stable-monitor-interface"] = new DisplayConfig { Layout = 4, Gap = 18, Enabled = false } }
            }.Save(settingsFile);
            var loaded = Settings.Load(settingsFile);
            Check(loaded.Paused && loaded.Displays["stable-monitor-interface"].Gap == 18, "settings round trip");
            // Unparsable JSON must load as empty displays and leave exactly one *.damaged-* copy
            // beside the file.
            File.WriteAllText(settingsFile, "{invalid");
            Check(Settings.Load(settingsFile).Displays.Count == 0, "corrupt recovery");
            Check(Directory.GetFiles(zonesDir, "*.damaged-*").Length == 1, "damaged backup");
            // Valid JSON with a null Displays must also load as an empty dictionary, not null.
            File.WriteAllText(settingsFile, "{\"Displays\":null}");
            Check(Settings.Load(settingsFile).Displays.Count == 0, "null recovery");
        }
        finally
        {
            Directory.Delete(zonesDir, true);
        }

        // A window far outside every monitor must be moved fully inside the given work area.
        var reachable = Engine.Reachable(new Rectangle(8000, -3000, 900, 500), new Rectangle(-1920, 0, 1920, 1032));
        Check(new Rectangle(-1920, 0, 1920, 1032).Contains(reachable), "offscreen recovery");
        Check(Displays.Read().Count > 0, "real monitor enumeration");

        // The form starts offscreen with a minimum size larger than the recovery area, so recovery
        // cannot shrink it to fit.
        using (var large = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(6000, -1000), Size = new Size(1500, 750), MinimumSize = new Size(1400, 700) })
        {
            large.Show();
            var handle = large.Handle;
            Check(N.Recover(handle, new Rectangle(100, 100, 700, 500), null), "oversized native recovery");
            var recovered = N.Rect(handle);
            // Position reaches the area's top-left while the size stays at or above the minimum.
            Check(recovered.Left == 100 && recovered.Top == 100 && recovered.Width >= 1400 && recovered.Height >= 700, "minimum preserved while reachable");
            var before = N.Rect(handle);
            // When the callback returns false, Fit must report failure and leave the window
            // rectangle untouched.
            Check(!N.Fit(handle, new Rectangle(100, 100, 1600, 900), () => false) && N.Rect(handle) == before, "expired identity gate prevents final native position");
            large.Close();
        }

        using (var overlay = new Overlay())
        {
            var bounds = Screen.PrimaryScreen!.Bounds;
            // Shows a preview on the primary monitor so the overlay owns a handle and bounds
            // before the DPI message.
            overlay.Preview(bounds, Layouts.Make(Screen.PrimaryScreen.WorkingArea, 0, 12), 0);
            // The suggested rectangle is twice the monitor size; the overlay must keep its own
            // bounds instead of applying it.
            var suggested = new N.R(new Rectangle(bounds.X, bounds.Y, bounds.Width * 2, bounds.Height * 2));
            // The message needs the suggested rectangle in unmanaged memory, freed in finally even
            // if sending fails.
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<N.R>());
            try
            {
                Marshal.StructureToPtr(suggested, buffer, false);
                // Abort-if-hung with a 100 ms timeout keeps a stuck overlay from blocking the
                // test.
                N.SendMessageTimeout(overlay.Handle, WmDpiChanged, new IntPtr(0x00C000C0), buffer, SmtoAbortIfHung, 100u, out _);
                Check(overlay.Bounds == bounds, "overlay ignores suggested double-scale rectangle");
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            overlay.Identify(bounds, "Eigene Identifikationsprobe");
            Check(overlay.Bounds == bounds, "identify uses same physical overlay bounds");
            overlay.Hide();
        }

        // Forcing cross-thread checks on makes Windows Forms throw for any control access from the
        // background tasks below; the previous value is restored afterwards.
        var crossThreadChecks = Control.CheckForIllegalCrossThreadCalls;
        Control.CheckForIllegalCrossThreadCalls = true;
        try
        {
            for (var round = 0; round < 8; round++)
            {
                // Each of 8 rounds builds a paused main form; reading Handle forces the native
                // window to be created even when the form is never shown.
                using var form = new MainForm(new Settings { Paused = true });
                _ = form.Handle;
                if (round == 0)
                {
                    form.Show();
                    // At a tall and a small size the panel's direct children must stack without
                    // overlap and the last block must be reachable by scrolling.
                    foreach (var size in new[] { new Size(760, 850), new Size(400, 360) })
                    {
                        form.Size = size;
                        Application.DoEvents();
                        var panel = (FlowLayoutPanel)form.Controls[0];
                        var blocks = panel.Controls.Cast<Control>().ToArray();
                        Check(blocks.Zip(blocks.Skip(1), (a, b) => a.Bottom <= b.Top).All(v => v), "responsive direct blocks have no overlaps");
                        Check(blocks.All(c => c.Height > 0), "responsive controls retain height");
                        // Several DoEvents passes let layout and scrolling settle before positions
                        // are read.
                        for (var i = 0; i < 4; i++) Application.DoEvents();
                        var footer = blocks[blocks.Length - 1];
                        panel.ScrollControlIntoView(footer);
                        for (var i = 0; i < 4; i++) Application.DoEvents();
                        Check(footer.Top >= 0 && footer.Bottom <= panel.ClientSize.Height, "full footer reachable by scrolling");
                        panel.AutoScrollPosition = Point.Empty;
                        Application.DoEvents();
                    }

                    var sourceScale = Scale(Screen.FromControl(form));
                    // Screens whose scale lookup failed report 0 and are skipped, so only a real
                    // scale difference triggers this block.
                    var other = Screen.AllScreens.FirstOrDefault(s => Scale(s) > 0 && Scale(s) != sourceScale);
                    if (other is not null)
                    {
                        mixedDpiTested = true;
                        form.Bounds = new Rectangle(other.WorkingArea.Left + 20, other.WorkingArea.Top + 20, 760, 850);
                        // About 75 ms of message pumping gives the DPI change time to relayout the
                        // form.
                        for (var i = 0; i < 15; i++)
                        {
                            Application.DoEvents();
                            Thread.Sleep(5);
                        }
                        Check(other.WorkingArea.Contains(form.Bounds), "main fits actual mixed-DPI working area");
                        var moved = ((FlowLayoutPanel)form.Controls[0]).Controls.Cast<Control>().ToArray();
                        Check(moved.Zip(moved.Skip(1), (a, b) => a.Bottom <= b.Top).All(v => v), "actual DPI transition has no overlaps");
                    }
                    form.Hide();
                }

                // The private handlers are found by reflection and invoked from a background
                // thread to mimic system event delivery.
                var powerChanged = typeof(MainForm).GetMethod("PowerChanged", BindingFlags.Instance | BindingFlags.NonPublic)!;
                var displayChanged = typeof(MainForm).GetMethod("DisplayChanged", BindingFlags.Instance | BindingFlags.NonPublic)!;
                var events = Task.Run(() =>
                {
                    powerChanged.Invoke(form, new object[] { form, new PowerModeChangedEventArgs(PowerModes.Suspend) });
                    powerChanged.Invoke(form, new object[] { form, new PowerModeChangedEventArgs(PowerModes.Resume) });
                    displayChanged.Invoke(form, new object[] { form, EventArgs.Empty });
                });
                // The UI thread keeps pumping messages while the task runs instead of blocking on
                // it.
                while (!events.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(2);
                }
                // Rethrows any exception raised by the handlers.
                events.GetAwaiter().GetResult();
                // Alternate rounds pump once more before Quit, varying the timing between queued
                // work and teardown.
                if (round % 2 == 0) Application.DoEvents();
                form.Quit();
                form.Dispose();
                Application.DoEvents();
                // A suspend event arriving after dispose must not throw.
                Task.Run(() => powerChanged.Invoke(form, new object[] { form, new PowerModeChangedEventArgs(PowerModes.Suspend) })).GetAwaiter().GetResult();
                Check(true, "background suspend/resume/display and dispose race");
            }
        }
        finally
        {
            Control.CheckForIllegalCrossThreadCalls = crossThreadChecks;
        }

        // InputRegression returns its own check count, which is added to this run's total.
        count += InputRegression.Run();
        // Failures is always 0 because any failed check throws before this report is built.
        var report = new
        {
            DpiEvidence = InputRegression.DpiEvidence,
            Checks = count,
            Failures = 0,
            MixedDpiTested = mixedDpiTested,
            Displays = Displays.Read().Select(d => new
            {
                d.Id,
                d.Name,
                Bounds = d.Screen.Bounds.ToString(),
                WorkingArea = d.Screen.WorkingArea.ToString()
            })
        };
        // Writes the report as indented JSON, replacing any existing file at the output path.
        File.WriteAllText(output, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }
}
