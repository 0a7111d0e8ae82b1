using System.Runtime.InteropServices;
using Melnevan.Licensing;

namespace Melnevan.ScreenVerteiler;

internal static class Program
{
    /// <summary>
    /// A second start posts this to the running instance, which then opens its window.
    /// </summary>
    internal static readonly uint OpenMessage = RegisterWindowMessage("Melnevan.ScreenVerteiler.Open");
    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(nint context);

    [STAThread]
    private static int Main(string[] args)
    {
        // Per-monitor v2: every window gets its own monitor's DPI, and coordinates stay physical.
        SetProcessDpiAwarenessContext(-4);
        using var single = new Mutex(true, "Local\\Melnevan.ScreenVerteiler", out var first);
        // HWND_BROADCAST reaches the running instance's window without knowing its handle.
        if (!first) { N.PostMessage(0xFFFF, (int)OpenMessage, 0, 0); return 0; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var context = new ApplicationContext();
        if (args is ["--self-test", var report]) return SelfTest(context, report);
        using var form = new MainForm(Settings.Load());
        using var license = new LicenseSession(form, "screen-verteiler", form.LicenseChanged);
        form.FormClosed += (_, _) => context.ExitThread();
        // The autostart entry passes --tray: the app starts in the tray and the window stays hidden.
        if (!args.Contains("--tray")) form.Show();
        Application.Run(context);
        return 0;
    }

    /// <summary>
    /// The checks run from inside the message loop, so the input thread's own loop keeps running
    /// while they pump.
    /// </summary>
    private static int SelfTest(ApplicationContext context, string report)
    {
        var result = 1;
        var start = new System.Windows.Forms.Timer { Interval = 1 };
        start.Tick += (_, _) =>
        {
            start.Stop();
            try { Tests.Run(report); result = 0; }
            catch (Exception e) { Console.Error.WriteLine("Selbsttest fehlgeschlagen: " + e); }
            context.ExitThread();
        };
        start.Start();
        Application.Run(context);
        return result;
    }
}
