/*
 * Drags windows by their caption on the 1920 × 1080 screen while a licensed MainForm runs, and
 * checks where they land. A window may be snapped into the right-hand zone, left where the mouse
 * put it, refused, or placed again after a restore, a display change or a resume. The bounds of an
 * unsnapped window follow from the drag distance alone.
 */
using System.Reflection;
using Microsoft.Win32;
using WindowsStandIn;

namespace Melnevan.ScreenVerteiler.Tests;

/// <summary>
/// Snapping lies behind the licence check: these begin where Tests.cs begins, with a MainForm made as licensed.
/// </summary>
public sealed class SnapTests
{
    // Two columns with a 12 pixel gap on the 1920 x 1080 screen; cell 2 is the gapless right half.
    private static readonly Rectangle Right = new(966, 12, 942, 1056), Cell = new(960, 0, 960, 1080);

    private static Window Open(Window? w = null) => Desktop.Open(w ?? new Window { Bounds = new(100, 100, 600, 400) });

    /// <summary>
    /// Opens a 600 × 400 window and drops it on the right half. Returns once the window's visible
    /// bounds match Right.
    /// </summary>
    private static Window Snapped(App app)
    {
        var w = Open();
        app.Drag(App.Caption(w), new(1300, 300));
        App.Until(() => w.Seen == Right);
        return w;
    }

    /// <summary>
    /// Mono drops SystemEvents subscriptions, so the event reaches the form's handler as Tests.cs delivers it.
    /// </summary>
    private static void SystemEvent(App app, string handler, EventArgs e)
        => Task.Run(() => typeof(MainForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(app.Form, [app.Form, e])).Wait();

    [Fact]
    public void DragPreviewsTheZoneAndReleaseFitsTheWindowThere()
    {
        using var app = new App(licensed: true);
        var overlay = app.Field<Overlay>("overlay", app.Field<Engine>("engine"));
        var w = Open();
        app.Press(App.Caption(w)); Thread.Sleep(150);
        Desktop.MoveTo(new(1300, 300));
        // While the button is held, the overlay previews its zone 1, which the status later names
        // Zone 2, and shows no identification text.
        App.Until(() => overlay.Visible && overlay.Identification == null && app.Field<int>("zone", overlay) == 1);
        Desktop.Release();
        App.Until(() => w.Seen == Right);
        Assert.Equal("Fenster in Zone 2 eingepasst.", app.Status);
        Assert.Contains($" snap {w.Handle} zone=2 ", File.ReadAllText(Path.Combine(Settings.Folder, "activity.log")));
    }

    [Fact]
    public void ShiftDropsFreelyAndEscapeSnapsNothing()
    {
        using var app = new App(licensed: true);
        var w = Open();
        app.Drag(App.Caption(w), new(1300, 300), shift: true);
        // With Shift held, the window just follows the mouse. The caption (400, 110) moved to
        // (1300, 300) shifts it by (900, 190), to (1000, 290).
        Assert.Equal(new Rectangle(1000, 290, 600, 400), w.Bounds);
        app.Press(App.Caption(w)); Thread.Sleep(150);
        Desktop.MoveTo(new(300, 500)); Thread.Sleep(100);
        // Escape during the drag puts the window back where the press found it and ends the move,
        // so the release snaps nothing.
        Desktop.Key(0x1B, true); Desktop.Key(0x1B, false); Desktop.Release(); Thread.Sleep(500);
        Assert.Equal(new Rectangle(1000, 290, 600, 400), w.Bounds);
        Assert.Equal("Aktiv – Fenster in eine Zone ziehen.", app.Status);
    }

    [Fact]
    public void LargerMinimumFitsWithinTheCellOrIsRefused()
    {
        using var app = new App(licensed: true);
        var wide = Open(new Window { Bounds = new(100, 100, 600, 400), Minimum = new(960, 500) });
        app.Drag(App.Caption(wide), new(1300, 300));
        // A minimum width of 960 exceeds Right's 942 but fits the 960-wide cell. The window is
        // still placed in zone 2, just wider than Right.
        Assert.Equal(new Rectangle(966, 12, 946, 1056), wide.Seen);
        Assert.Equal("Fenster in Zone 2 eingepasst.", app.Status);
        var wider = Open(new Window { Bounds = new(100, 100, 1000, 400), Minimum = new(1000, 500) });
        // A minimum width of 1000 exceeds the cell, so the snap is refused. The window keeps its
        // dragged place, (100, 100) shifted by (700, 190), with the 500 height of its minimum.
        app.Drag(App.Caption(wider), new(1300, 300));
        Assert.Equal("Diese Zone ist für die Mindestgröße des Fensters zu klein.", app.Status);
        Assert.Equal(new Rectangle(800, 290, 1000, 500), wider.Bounds);
    }

    [Fact]
    public void DraggingASnappedWindowOutGivesBackItsFreeSize()
    {
        using var app = new App(licensed: true);
        var w = Snapped(app);
        // Shift keeps the second drag from snapping again, so what is measured is the return to
        // the 600 × 400 size the window had before snapping.
        app.Drag(App.Caption(w), new(300, 500), shift: true);
        Thread.Sleep(300);
        Assert.Equal(new Rectangle(0, 490, 600, 400), w.Bounds);
    }

    [Fact]
    public void MaximizedThenRestoredGoesBackIntoItsZone()
    {
        using var app = new App(licensed: true);
        var w = Snapped(app);
        Desktop.Maximize(w); Thread.Sleep(300);
        // Normal is the restored rectangle. Restore applies it at once, and the program then moves
        // the window back into Right.
        w.Normal = new(200, 200, 500, 300);
        Desktop.Restore(w);
        Assert.Equal(new Rectangle(200, 200, 500, 300), w.Bounds);
        App.Until(() => w.Seen == Right);
    }

    [Fact]
    public void DisplayChangeAndResumePlaceWindowsAgain()
    {
        using var app = new App(licensed: true);
        var w = Snapped(app);
        N.SetWindowPos(w.Handle, 0, 5000, 5000, 600, 400, 0x14);
        SystemEvent(app, "DisplayChanged", EventArgs.Empty);
        App.Until(() => Screen.PrimaryScreen!.WorkingArea.Contains(w.Seen) && app.Status == "Anzeigen neu erkannt.");
        var snapped = Snapped(app);
        // A snapped window pushed out of its zone goes back into Right on resume.
        N.SetWindowPos(snapped.Handle, 0, 30, 30, 600, 400, 0x14);
        SystemEvent(app, "PowerChanged", new PowerModeChangedEventArgs(PowerModes.Resume));
        App.Until(() => snapped.Seen == Right);
    }

    [Fact]
    public void WindowsToLeaveAloneStayAndAResizeEndsTheZone()
    {
        using var app = new App(licensed: true);
        // Each of these windows differs from a plain one only in extended style, style, or
        // elevation and process id, and each must stay where a plain drag puts it.
        foreach (var alone in new[] { new Window { Bounds = new(100, 100, 600, 400), ExStyle = 0x80 }, new Window { Bounds = new(100, 100, 600, 400), Style = 0x10C80000 },
            new Window { Bounds = new(100, 100, 600, 400), Elevated = true, Pid = 4343 } })
        {
            var w = Open(alone);
            app.Drag(App.Caption(w), new(1300, 300));
            Assert.Equal(new Rectangle(1000, 290, 600, 400), w.Bounds);
        }
        var keyboard = Open();
        // A keyboard move starts and ends the loop without any press, and the window stays where
        // it was moved.
        Desktop.KeyboardMove(keyboard, new(1000, 290)); Thread.Sleep(400);
        Assert.Equal(new Rectangle(1000, 290, 600, 400), keyboard.Bounds);
        var resized = Snapped(app);
        app.Drag(new(resized.Seen.Right - 1, 500), new(1700, 500));
        var bounds = resized.Bounds;
        SystemEvent(app, "DisplayChanged", EventArgs.Empty);
        Thread.Sleep(400);
        // After the border drag resized it, a display change no longer places the window: its
        // bounds stay put and it is not back at Right.
        Assert.Equal(bounds, resized.Bounds);
        Assert.NotEqual(Right, resized.Seen);
    }
}
