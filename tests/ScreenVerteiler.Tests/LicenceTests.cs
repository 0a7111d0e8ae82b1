/*
 * Drives the activation dialog that opens with an unlicensed App against a licence server that
 * refuses every key. Each test checks the dialog's notice, the key field and how many requests the
 * server logged. The server is stopped and started through its run script, so an unreachable
 * server can be shown to give a notice of its own.
 */
using System.Diagnostics;

namespace Melnevan.ScreenVerteiler.Tests;

/// <summary>
/// Activation against the licence-server stand-in, which refuses every key.
/// </summary>
public sealed class LicenceTests
{
    private const string Requests = "/var/tmp/melnevan-license-server/requests.log";

    /// <summary>
    /// The log holds one line per request, so the difference between two counts is the number of
    /// requests sent between them. A missing log counts as none.
    /// </summary>
    private static int Sent() => File.Exists(Requests) ? File.ReadAllLines(Requests).Length : 0;

    private static void Server(string command)
        => Process.Start(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(LicenceTests).Assembly.Location)!, "../../../../../stubs/LicenseServer/run")), command)!.WaitForExit();

    /// <summary>
    /// Types the key into the activation dialog and presses "Aktivieren"; returns the dialog's notice.
    /// </summary>
    private static (string Notice, string Field) Activate(App app, string key, int ms = 8000)
    {
        var layout = (TableLayoutPanel)app.Activation!.Controls[0];
        TextBox field = (TextBox)layout.GetControlFromPosition(0, 1)!; Label notice = (Label)layout.GetControlFromPosition(0, 3)!;
        var button = (Button)layout.GetControlFromPosition(0, 2)!;
        app.Ui(() => { field.Text = key; button.PerformClick(); });
        // Waits until a notice shows and the button is enabled again, or until ms runs out. A
        // blank key never shows a notice, so its call uses the shorter wait.
        for (var end = Environment.TickCount + ms; (notice.Text == "" || !button.Enabled) && Environment.TickCount < end;) Thread.Sleep(50);
        return (notice.Text, field.Text);
    }

    [Fact]
    public void ActivationShowsTheServersRefusalAndClearsTheKey()
    {
        using var app = new App();
        var sent = Sent();
        Assert.Equal(("Die Lizenzprüfung konnte nicht abgeschlossen werden. Bitte Verbindung prüfen oder den Support kontaktieren.", ""), Activate(app, "MELN-0000-TEST"));
        Assert.Equal(sent + 1, Sent());
        Assert.Equal("Lizenzprüfung erforderlich · Deine Dateien bleiben erhalten", app.Form.Controls.OfType<StatusStrip>().Single().Items[1].Text);
    }

    [Fact]
    public void EmptyKeySendsNothingAndAStoppedServerIsNamed()
    {
        using var app = new App();
        var sent = Sent();
        Assert.Equal(("", " "), Activate(app, " ", 1000));
        Assert.Equal(sent, Sent());
        Server("stop");
        try { Assert.Equal("Server derzeit nicht erreichbar. Bitte später erneut versuchen.", Activate(app, "MELN-0000-TEST").Notice); }
        finally { Server("start"); }
    }
}
