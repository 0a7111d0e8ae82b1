/*
 * Two end-to-end tests: one drives the app in-process through App and WindowsStandIn to check the
 * first-start status strip, title and modal activation; the other runs Desktop.exe under mono with
 * --self-test and reads its JSON report.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Melnevan.ScreenVerteiler.Tests;

public sealed class StartTests
{
    [Fact]
    public void FirstStartShowsSettingsWithLicenceStripAndActivation()
    {
        using var app = new App();
        // Runs on the UI thread through app.Ui and joins every status strip item text with "|", so
        // order matters.
        var strip = app.Ui(() => string.Join("|", app.Form.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(i => i.Text)));
        Assert.Equal("Lizenz|Lizenzprüfung erforderlich · Deine Dateien bleiben erhalten", strip);
        Assert.Equal("Melnevan Screen Verteiler", app.Form.Text);
        Assert.True(app.Activation!.Modal);
        // Unlicensed, the program snaps no window.
        var w = WindowsStandIn.Desktop.Open(new WindowsStandIn.Window { Bounds = new(100, 100, 600, 400) });
        app.Drag(App.Caption(w), new(1300, 300));
        // The window keeps its 600x400 size and moves by the drag alone.
        Assert.Equal(new Rectangle(1000, 290, 600, 400), w.Bounds);
    }

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        var report = Path.GetTempFileName();
        using var run = Process.Start(new ProcessStartInfo("mono", $"Desktop.exe --self-test \"{report}\"")
            { WorkingDirectory = Path.GetDirectoryName(typeof(StartTests).Assembly.Location), UseShellExecute = false, RedirectStandardError = true })!;
        // Draining stderr before waiting keeps the child from blocking on a full pipe.
        var errors = run.StandardError.ReadToEnd();
        Assert.True(run.WaitForExit(120000));
        // Stderr becomes the failure message.
        Assert.True(run.ExitCode == 0, errors);
        using var json = JsonDocument.Parse(File.ReadAllText(report));
        Assert.Equal(0, json.RootElement.GetProperty("Failures").GetInt32());
        Assert.True(json.RootElement.GetProperty("Checks").GetInt32() > 2000);
    }
}
