using Melnevan.ScreenVerteiler;
using WindowsStandIn;

namespace Melnevan.ScreenVerteiler.Tests;

/// <summary>
/// The program as its start builds it, inside the Windows stand-in, with its data in a fresh folder.
/// </summary>
public sealed class App : IDisposable
{
    internal readonly string Data = Path.Combine(Path.GetTempPath(), "sv-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Thread thread;
    internal readonly MainForm Form;

    public App()
    {
        Environment.SetEnvironmentVariable("MELNEVAN_SCREEN_VERTEILER_DATA_ROOT", Data);
        Environment.SetEnvironmentVariable("MELNEVAN_LICENSE_DATA_ROOT", Data);
        thread = new Thread(() => Desktop.Main([])) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Form = Wait(() => Forms().OfType<MainForm>().FirstOrDefault(f => f.Visible));
    }

    internal static Form[] Forms() { try { return Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { return []; } }

    internal static T Wait<T>(Func<T?> probe, int ms = 15000) where T : class
    {
        for (var end = Environment.TickCount + ms; Environment.TickCount < end; Thread.Sleep(20))
            if (probe() is { } found) return found;
        throw new TimeoutException();
    }

    internal T Ui<T>(Func<T> action) => (T)Form.Invoke(action);

    public void Dispose()
    {
        Ui(() => { foreach (var f in Forms().Where(f => f.Modal)) f.Close(); Form.Quit(); return 0; });
        thread.Join(5000);
    }
}
