/*
 * Checks the main window's settings controls, reached through the form's private fields, and what
 * each change writes to the saved settings JSON. The settings covered are the per-display values,
 * pause, autostart in the user's Run key, hiding to the tray and quitting. Most tests start
 * unlicensed, with the activation dialog open over the form.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;
using WindowsStandIn;

namespace Melnevan.ScreenVerteiler.Tests;

public sealed class SettingsWindowTests
{
    [Fact]
    public void DisplayChoiceLoadsThatDisplaysSettings()
    {
        // The seeded settings hold one configuration keyed by the first display's id. With that
        // display selected, the controls must show Enabled off, layout 4 and gap 30 rather than
        // the defaults.
        using var app = new App(settings: App.Seeded(new() { Enabled = false, Layout = 4, Gap = 30 }));
        var monitors = app.Field<ComboBox>("monitors");
        Assert.Equal("Anzeige 1 · Generischer PnP-Monitor · 1920 × 1080", app.Ui(() => monitors.SelectedItem!.ToString()));
        Assert.Equal((false, 4, 30m), app.Ui(() => (app.Field<CheckBox>("enabled").Checked, app.Field<ComboBox>("layouts").SelectedIndex, app.Field<NumericUpDown>("gap").Value)));
    }

    [Fact]
    public void LayoutGapAndEnabledAreSavedFromDefaults()
    {
        using var app = new App();
        ComboBox layouts = app.Field<ComboBox>("layouts"); NumericUpDown gap = app.Field<NumericUpDown>("gap"); CheckBox enabled = app.Field<CheckBox>("enabled");
        Assert.Equal((0, 12m, true), app.Ui(() => (layouts.SelectedIndex, gap.Value, enabled.Checked)));
        // Nothing triggers a save: setting the controls alone must write the file, which then
        // holds exactly one display entry.
        app.Ui(() => { layouts.SelectedIndex = 5; gap.Value = 30; enabled.Checked = false; });
        var saved = App.Saved.GetProperty("Displays").EnumerateObject().Single().Value;
        Assert.Equal("5 30 False", $"{saved.GetProperty("Layout")} {saved.GetProperty("Gap")} {saved.GetProperty("Enabled")}");
    }

    [Fact]
    public void IdentifyShowsTheNameOverTheDisplayForAboutTwoSeconds()
    {
        using var app = new App();
        app.Ui(app.Activation!.Close);
        var overlay = app.Field<Overlay>("overlay", app.Field<Engine>("engine"));
        app.Ui(() => app.Form.Controls[0].Controls.OfType<Button>().Single(b => b.Text == "Anzeige identifizieren").PerformClick());
        // The overlay must cover the whole primary screen and show the display's name without its
        // size. 2300 ms later it must be gone.
        App.Until(() => app.Ui(() => overlay.Visible && overlay.Identification == "Anzeige 1 · Generischer PnP-Monitor" && overlay.Bounds == Screen.PrimaryScreen!.Bounds));
        Thread.Sleep(2300);
        Assert.False(app.Ui(() => overlay.Visible));
    }

    [Fact]
    public void PauseSnapsNothingHoldsAfterRestartAndResumesFromTheTray()
    {
        string data;
        // This App is disposed before the second App starts on the same data folder, so the pause
        // is read back from disk.
        using (var app = new App(licensed: true))
        {
            data = app.Data;
            app.Ui(app.Field<Button>("pause").PerformClick);
            Assert.Equal(("Fortsetzen", "Pausiert – Fenster frei verschieben."), app.Ui(() => (app.Field<Button>("pause").Text, app.Status)));
            Assert.True(App.Saved.GetProperty("Paused").GetBoolean());
            var window = Desktop.Open(new Window { Bounds = new(100, 100, 600, 400) });
            // While paused, the window just follows the mouse. The caption point (400, 110) moved
            // to (1500, 300) shifts it by (1100, 190), to (1200, 290).
            app.Drag(App.Caption(window), new(1500, 300));
            Assert.Equal(new Rectangle(1200, 290, 600, 400), window.Bounds);
        }
        using var again = new App(licensed: true, data: data);
        Assert.Equal("Fortsetzen", again.Ui(() => again.Field<Button>("pause").Text));
        // The tray menu's second item resumes; both the button text and the saved Paused flag show
        // it.
        again.Ui(again.Field<NotifyIcon>("tray").ContextMenuStrip!.Items[1].PerformClick);
        Assert.Equal("Pausieren", again.Ui(() => again.Field<Button>("pause").Text));
        Assert.False(App.Saved.GetProperty("Paused").GetBoolean());
    }

    [Fact]
    public void AutostartWritesAndRemovesTheRunEntry()
    {
        using var app = new App();
        var box = app.Field<CheckBox>("autostart");
        string? Entry() { using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return run?.GetValue("MelnevanScreenVerteiler") as string; }
        app.Ui(() => box.Checked = true);
        Assert.Matches("^\"/.+\" --tray$", Entry());
        Assert.True(App.Saved.GetProperty("AutoStart").GetBoolean());
        app.Ui(() => box.Checked = false);
        Assert.Null(Entry());
        Assert.False(App.Saved.GetProperty("AutoStart").GetBoolean());
    }

    [Fact]
    public void CloseHidesTrayAndSecondStartOpenAndQuitEndsWithoutHooks()
    {
        using var app = new App();
        app.Ui(app.Activation!.Close);
        var tray = app.Field<NotifyIcon>("tray");
        bool Visible() => app.Ui(() => app.Form.Visible && !app.Form.IsDisposed);
        app.Ui(app.Form.Close);
        Assert.False(Visible());
        app.Ui(tray.ContextMenuStrip!.Items[0].PerformClick);
        Assert.True(Visible());
        app.Ui(app.Form.Close);
        // NotifyIcon has no public way to raise a double-click, so its non-public OnDoubleClick is
        // invoked.
        app.Ui(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tray, [EventArgs.Empty]));
        Assert.True(Visible());
        app.Ui(app.Form.Close);
        // Program.OpenMessage, posted from outside the program, must show the hidden form again.
        N.PostMessage(0xFFFF, (int)Program.OpenMessage, 0, 0);
        App.Until(Visible);
        var hooks = Desktop.Hooks;
        app.Ui(tray.ContextMenuStrip!.Items[2].PerformClick);
        // Quitting through the tray's third item must dispose the form and leave five fewer
        // registered hooks and WinEvent hooks than while it ran.
        App.Until(() => app.Form.IsDisposed && Desktop.Hooks == hooks - 5);
    }

    [Fact]
    public void ExitFromOutsideEndsInsteadOfHiding()
    {
        using var app = new App();
        app.Ui(app.Activation!.Close);
        // A session's end closes with a reason other than the user's; Mono raises only this one.
        app.Ui(Application.Exit);
        App.Until(() => app.Form.IsDisposed);
    }

    [Fact]
    public void DamagedSettingsAreKeptAsideAndOutOfRangeValuesClamped()
    {
        // The JSON cannot be parsed, so the file is moved aside under a settings.json.damaged-
        // name and the status reports the defaults.
        using (var app = new App(settings: "{kaputt"))
        {
            Assert.Single(Directory.GetFiles(Settings.Folder, "settings.json.damaged-*"));
            Assert.Equal("Beschädigte Einstellungen: sichere Standardwerte wurden geladen.", app.Status);
        }
        // Notice is static and outlives the first App, so it is cleared before the second one
        // starts.
        Settings.Notice = "";
        using var clamped = new App(settings: App.Seeded(new() { Layout = 99, Gap = 500 }));
        // Out-of-range values load clamped: layout 99 becomes index 6 and gap 500 becomes 80.
        Assert.Equal((6, 80m), clamped.Ui(() => (clamped.Field<ComboBox>("layouts").SelectedIndex, clamped.Field<NumericUpDown>("gap").Value)));
    }
}
