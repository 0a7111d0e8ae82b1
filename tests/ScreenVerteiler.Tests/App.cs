using System.Reflection;
using System.Text.Json;
using WindowsStandIn;

namespace Melnevan.ScreenVerteiler.Tests;

/// <summary>
/// The program inside the Windows stand-in, with its data in a folder of its own: started as its
/// start does, or, behind the licence check, its window made as the first commit's tests make it.
/// </summary>
public sealed class App : IDisposable
{
    internal readonly string Data;
    private readonly Thread Thread;
    internal readonly MainForm Form;
    internal readonly Form? Activation;
    private Control? invoker;
    /// <summary>
    /// Under Mono a thread's message loop runs its timers only while the thread that first used
    /// Windows Forms is inside a loop too, so this test run keeps such a thread looping.
    /// </summary>
    private static readonly Lazy<Thread> Main = new(() =>
    {
        using var ready = new ManualResetEventSlim();
        Desktop.Install();
        var thread = new Thread(() => { _ = new Control().Handle; ready.Set(); while (true) Application.Run(); }) { IsBackground = true };
        thread.Start();
        ready.Wait();
        return thread;
    });

    public App(bool licensed = false, string? settings = null, string? data = null)
    {
        _ = Main.Value;
        Data = data ?? Path.Combine(Path.GetTempPath(), "sv-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("MELNEVAN_SCREEN_VERTEILER_DATA_ROOT", Data);
        Environment.SetEnvironmentVariable("MELNEVAN_LICENSE_DATA_ROOT", Data);
        if (settings is not null) { Directory.CreateDirectory(Path.GetDirectoryName(Settings.FilePath)!); File.WriteAllText(Settings.FilePath, settings); }
        // A window of the program's thread that stays while the form hides, for calls onto that thread.
        Thread = new Thread(() => { invoker = new Control(); _ = invoker.Handle; if (licensed) Licensed(); else Desktop.Main([]); }) { IsBackground = true };
        Thread.SetApartmentState(ApartmentState.STA);
        Thread.Start();
        Form = Wait(() => Forms().OfType<MainForm>().FirstOrDefault(f => f.Visible));
        if (!licensed) Activation = Wait(() => Forms().FirstOrDefault(f => f.Text == "Lizenz aktivieren" && f.Visible));
    }

    internal static Point Caption(Window w) => new(w.Seen.X + w.Seen.Width / 2, w.Seen.Top + 10);

    /// <summary>
    /// A press that the program has seen: its move loop's start is handled before anything else.
    /// </summary>
    internal void Press(Point at) { Desktop.Press(at); Ui(() => 0); }

    /// <summary>
    /// A user's drag at a user's pace: press, four moves, release, then time for the snap.
    /// </summary>
    internal void Drag(Point from, Point to, bool shift = false)
    {
        if (shift) Desktop.Key(0xA0, true);
        Press(from); Thread.Sleep(150);
        for (var i = 1; i <= 4; i++) { Desktop.MoveTo(new(from.X + (to.X - from.X) * i / 4, from.Y + (to.Y - from.Y) * i / 4)); Thread.Sleep(60); }
        Desktop.Release();
        if (shift) Desktop.Key(0xA0, false);
        Thread.Sleep(500);
    }

    /// <summary>
    /// The window as Tests.cs makes it, licensed, in a loop of the same shape as the program's start.
    /// </summary>
    private static void Licensed()
    {
        Desktop.Install();
        var context = new ApplicationContext();
        var form = new MainForm(Settings.Load());
        form.FormClosed += (_, _) => context.ExitThread();
        form.Show();
        Application.Run(context);
    }

    internal static Form[] Forms() { try { return Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { return []; } }

    internal static T Wait<T>(Func<T?> probe, int ms = 15000) where T : class
    {
        for (var end = Environment.TickCount + ms; Environment.TickCount < end; Thread.Sleep(50))
            if (probe() is { } found) return found;
        throw new TimeoutException(string.Join(", ", Forms().Select(f => f.GetType().Name + ":" + f.Text + ":" + f.Visible)));
    }

    internal static void Until(Func<bool> probe, int ms = 5000) => Wait(() => probe() ? "" : null, ms);

    internal T Ui<T>(Func<T> action) => (T)invoker!.Invoke(action);
    internal void Ui(Action action) => invoker!.Invoke(action);

    /// <summary>
    /// A private field of the form, or of the object given.
    /// </summary>
    internal T Field<T>(string name, object? of = null) => (T)(of ?? Form).GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(of ?? Form)!;

    internal static JsonElement Saved => JsonDocument.Parse(File.ReadAllText(Settings.FilePath)).RootElement;

    // Read without a call onto the program's thread: such calls from another thread hold back
    // that thread's timers under Mono, and the snapping waits on them.
    internal string Status => Field<Label>("state").Text;

    /// <summary>
    /// Settings that hold one display configuration for the screen.
    /// </summary>
    internal static string Seeded(DisplayConfig config)
    {
        _ = Main.Value;
        return JsonSerializer.Serialize(new Settings { Displays = new() { [Displays.Read()[0].Id] = config } });
    }

    public void Dispose()
    {
        // The modal dialog's loop ends first, so the quit reaches the program's own loop.
        if (Thread.IsAlive && !Form.IsDisposed) { Ui(() => { foreach (var f in Forms().Where(f => f.Modal)) f.Close(); }); Ui(Form.Quit); }
        // Mono posts the quit of a loop without a main form to the thread that first used Windows
        // Forms, which in this test process is another one; this repeats it on the program's thread.
        N.PostMessage(invoker!.Handle, 0x12, 0, 0);
        if (!Thread.Join(5000)) throw new TimeoutException("Das Programm endet nicht.");
    }
}
