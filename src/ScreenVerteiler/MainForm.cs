/*
 * Builds the settings window and tray icon, keeps each display's configuration in the shared
 * Settings object, and creates the Engine that receives pause, cancel and input calls. Control
 * events write a fresh DisplayConfig for the selected monitor and save at once, while the loading
 * flag mutes those handlers whenever the code fills the controls itself. Display and power changes
 * from SystemEvents are routed through engine.Dispatch and then rebuild the monitor list. The ×
 * only hides the window; the app ends through Quit, and FormClosed sets closing, detaches the
 * static SystemEvents handlers and disposes the engine and tray.
 */
using Microsoft.Win32;

namespace Melnevan.ScreenVerteiler;

internal sealed class MainForm : Form
{
    private readonly Settings settings;
    private readonly Engine engine;
    private readonly NotifyIcon tray;
    private readonly ComboBox monitors = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 650 };
    private readonly ComboBox layouts = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 650 };
    private readonly NumericUpDown gap = new() { Minimum = 0, Maximum = 80, Width = 100 };
    private readonly CheckBox enabled = new() { Text = "Aufteilung auf dieser Anzeige aktiv", AutoSize = true };
    private readonly CheckBox autostart = new() { Text = "Mit Windows starten", AutoSize = true };
    private readonly Button pause = new() { Width = 200, Height = 38 };
    private readonly Label state = new() { AutoSize = false, Width = 650, Height = 48 };
    private readonly Panel preview = new() { Width = 650, Height = 210 };
    private readonly FlowLayoutPanel flow = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new(28) };
    /// <summary>
    /// Holds a no-op until the constructor assigns the resize logic, so Open can call it at any
    /// time.
    /// </summary>
    private Action adapt = () => { };
    /// <summary>
    /// loading mutes change handlers during programmatic updates, exit lets FormClosing go through,
    /// and closing makes queued callbacks return early once the form has closed.
    /// </summary>
    private bool loading, exit, closing;

    internal void LicenseChanged(bool allowed) => engine.SetLicensed(allowed);

    internal MainForm(Settings settings)
    {
        this.settings = settings;
        Text = "Melnevan Screen Verteiler";
        Name = "ScreenVerteilerMain";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        Width = 760; Height = 850;
        MinimumSize = new(360, 300);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(17, 27, 44); ForeColor = Color.FromArgb(230, 238, 249);
        Font = new("Segoe UI", 10);
        Controls.Add(flow);
        // extentPending keeps at most one extent pass queued; extentUpdating ignores Layout events
        // raised while AutoScrollMinSize is being set inside that pass.
        bool extentPending = false, extentUpdating = false;
        void Extent()
        {
            if (extentPending || extentUpdating || closing || IsDisposed || Disposing || !IsHandleCreated) return;
            extentPending = true;
            // The work is deferred with BeginInvoke so it runs after the current layout pass
            // finishes. If posting throws InvalidOperationException, the pending flag is cleared
            // so a later Layout can try again.
            try { BeginInvoke(new Action(() =>
            {
                extentPending = false;
                if (closing || IsDisposed || Disposing) return;
                var changed = false; extentUpdating = true;
                try
                {
                    // AutoScrollPosition.Y is negative when scrolled, so subtracting it gives the
                    // content height. For example, a lowest control with Bottom 900 and margin 12,
                    // scrolled by 100, plus the 28 padding gives 912 + 100 + 28 = 1040. With no
                    // controls, DefaultIfEmpty yields 0.
                    var extent = Math.Max(0, flow.Controls.Cast<Control>().Select(c => c.Bottom + c.Margin.Bottom).DefaultIfEmpty().Max() - flow.AutoScrollPosition.Y + flow.Padding.Bottom);
                    if (flow.AutoScrollMinSize.Height != extent) { flow.AutoScrollMinSize = new(0, extent); changed = true; }
                }
                finally { extentUpdating = false; }
                // Runs after extentUpdating is cleared, so the Layout it raises can queue one more
                // pass, which finds no change and stops.
                if (changed) flow.PerformLayout();
            })); }
            catch (InvalidOperationException) { extentPending = false; }
        }
        flow.Layout += (a, b) => Extent();
        adapt = () =>
        {
            var screen = Screen.FromControl(this).WorkingArea;
            var dpi = (int)N.GetDpiForWindow(Handle);
            // The minimum size is scaled by the window DPI and capped at the working area. At 144
            // DPI this is 540 × 450, unless the screen is smaller.
            MinimumSize = new(Math.Min(screen.Width, 360 * dpi / 96), Math.Min(screen.Height, 300 * dpi / 96));
            if (WindowState == FormWindowState.Normal)
            {
                Width = Math.Min(Width, screen.Width); Height = Math.Min(Height, screen.Height);
                // Width and height were capped to the working area first, so the Math.Max upper
                // bound never falls below the lower one and Math.Clamp does not throw.
                Location = new(Math.Clamp(Left, screen.Left, Math.Max(screen.Left, screen.Right - Width)), Math.Clamp(Top, screen.Top, Math.Max(screen.Top, screen.Bottom - Height)));
            }
            // Removes the padding on both sides, a vertical scrollbar width and 6 more pixels,
            // with a floor of 100. For example, a client width of 744 with 28 padding and a
            // 17-pixel scrollbar gives 744 − 56 − 17 − 6 = 665.
            var contentWidth = Math.Max(100, flow.ClientSize.Width - flow.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 6);
            foreach (Control control in flow.Controls)
            {
                // A maximum height of 0 leaves labels unbounded in height, so their text wraps at
                // contentWidth instead of being cut off.
                control.MaximumSize = new(contentWidth, control is Label ? 0 : 32767);
                if (control is ComboBox or Panel || control == state) control.Width = contentWidth;
                if (control is Label label) { label.AutoSize = true; label.MaximumSize = new(contentWidth, 0); }
            }
        };
        flow.ClientSizeChanged += (_, _) => adapt();
        Shown += (_, _) => { adapt(); Extent(); };
        Resize += (_, _) => { adapt(); Extent(); };
        void Section(string t, int size = 10)
        {
            var label = new Label { Text = t, AutoSize = true, Font = new("Segoe UI", size, size > 12 ? FontStyle.Bold : FontStyle.Regular) }; Add(label);
        }
        void Add(Control c)
        {
            // Each combo box is docked into a panel one text line tall ("Ag" plus 8 pixels). That
            // panel is what gets added to the flow and later widened by adapt.
            if (c is ComboBox combo) { var row = new Panel { Width = combo.Width, Height = TextRenderer.MeasureText("Ag", Font).Height + 8 }; row.Controls.Add(combo); combo.Dock = DockStyle.Top; c = row; }
            // Fixed-size controls get their height pinned as a minimum, so a maximum size set by
            // adapt cannot shrink them.
            if (!c.AutoSize) c.MinimumSize = new(0, c.Height);
            c.Margin = new(0, 0, 0, 12);
            flow.Controls.Add(c);
        }
        Section("Dein Bildschirm. Deine Aufteilung.", 20);
        Section("Anzeige");
        Add(monitors);
        var identify = new Button { Text = "Anzeige identifizieren", Width = 220, Height = 36 }; Add(identify);
        Add(enabled);
        Section("Aufteilung");
        layouts.Items.AddRange(Layouts.Names); Add(layouts);
        preview.Paint += PaintPreview; Add(preview);
        var gapRow = new FlowLayoutPanel { AutoSize = true, Width = 650 };
        gapRow.Controls.Add(new Label { Text = "Abstand (Pixel)", AutoSize = true, Padding = new(0, 5, 15, 0) });
        gapRow.Controls.Add(gap); Add(gapRow);
        var control = new FlowLayoutPanel { AutoSize = true, Width = 650 };
        control.Controls.Add(pause);
        var quit = new Button { Text = "Beenden", Width = 130, Height = 38, BackColor = Color.FromArgb(42, 69, 102), ForeColor = ForeColor, FlatStyle = FlatStyle.Flat };
        quit.Click += (_, _) => Quit(); control.Controls.Add(quit);
        Add(control);
        Add(autostart); Add(state);
        Section("Fenster an der Titelleiste ziehen und in einer Zone loslassen.\nUmschalt gedrückt halten: frei ziehen. Escape: Einrasten abbrechen.\nDas × schließt die Ansicht; die App bleibt im Infobereich aktiv.", 10);
        Section("Für erhöhte Anwendungen gelten Windows-Rechtegrenzen.\nBei konkurrierender Fensterverwaltung eine der Aufteilungen pausieren.", 10);
        foreach (var button in new[] { identify, pause }) { button.BackColor = Color.FromArgb(42, 69, 102); button.ForeColor = ForeColor; button.FlatStyle = FlatStyle.Flat; }
        // The engine is created after all controls exist and before Reload, which reads
        // engine.Monitors.
        engine = new(this, settings, SetStatus);
        tray = new() { Icon = Icon, Text = "Melnevan Screen Verteiler", Visible = true };
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Öffnen", null, (_, _) => Open());
        trayMenu.Items.Add("Pausieren / Fortsetzen", null, (_, _) => Toggle());
        trayMenu.Items.Add("Beenden", null, (_, _) => Quit());
        tray.ContextMenuStrip = trayMenu;
        tray.DoubleClick += (_, _) => Open();
        monitors.SelectedIndexChanged += (_, _) => LoadDisplay();
        layouts.SelectedIndexChanged += (_, _) => Changed();
        enabled.CheckedChanged += (_, _) => Changed();
        gap.ValueChanged += (_, _) => Changed();
        identify.Click += (_, _) => { if (monitors.SelectedItem is DisplayInfo display) engine.Identify(display); };
        pause.Click += (_, _) => Toggle();
        autostart.CheckedChanged += (_, _) =>
        {
            if (loading) return;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // The Run entry quotes the executable path and adds --tray. Removal passes false,
                // so a missing entry does not throw. Any failure leaves settings.AutoStart
                // unchanged and only shows a status message.
                if (autostart.Checked) key.SetValue("MelnevanScreenVerteiler", $"\"{Environment.ProcessPath}\" --tray");
                else key.DeleteValue("MelnevanScreenVerteiler", false);
                settings.AutoStart = autostart.Checked;
                Save();
            }
            catch { SetStatus("Autostart konnte nicht gespeichert werden."); }
        };
        // Loading the saved autostart flag must not rewrite the registry, so the handler is muted
        // while the box is set.
        loading = true;
        autostart.Checked = settings.AutoStart;
        loading = false;
        Reload();
        // A notice from Settings.Load takes precedence over the pause state message.
        SetStatus(Settings.Notice.Length > 0 ? Settings.Notice : settings.Paused ? "Pausiert – Fenster frei verschieben." : "Aktiv – Fenster in eine Zone ziehen.");
        pause.Text = settings.Paused ? "Fortsetzen" : "Pausieren";
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
        SystemEvents.PowerModeChanged += PowerChanged;
        // Closing by the window's × only hides it; Quit sets exit so the close goes through.
        // A close that is not the user's (session end, an exit request) goes through as well.
        FormClosing += (_, e) => { if (!exit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        // closing is set first so dispatched display or power callbacks and queued extent passes
        // return early. The static SystemEvents handlers are removed because those events would
        // otherwise keep referencing this form.
        FormClosed += (_, _) =>
        {
            closing = true;
            SystemEvents.DisplaySettingsChanged -= DisplayChanged; SystemEvents.PowerModeChanged -= PowerChanged;
            engine.Dispose(); tray.Visible = false; tray.Dispose();
        };
    }
    /// <summary>
    /// Only I/O and access errors become a status message; any other exception from Settings.Save
    /// reaches the caller.
    /// </summary>
    private void Save() { try { settings.Save(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { SetStatus("Einstellungen konnten nicht gespeichert werden. Bitte Speicherzugriff prüfen."); } }
    internal void Open() { Show(); WindowState = FormWindowState.Normal; adapt(); Activate(); N.SetForegroundWindow(Handle); }
    internal void Quit() { exit = true; Close(); }
    /// <summary>
    /// The button text is read back from settings.Paused after engine.Pause, so it shows whatever
    /// state the engine left.
    /// </summary>
    private void Toggle() { engine.Pause(!settings.Paused); pause.Text = settings.Paused ? "Fortsetzen" : "Pausieren"; Save(); }
    /// <summary>
    /// Messages containing "Mindestgröße" are also shown as a tray balloon, because the window may
    /// be hidden.
    /// </summary>
    private void SetStatus(string text) { state.Text = text; if (text.Contains("Mindestgröße")) tray.ShowBalloonTip(3500, Text, text, ToolTipIcon.Info); }
    /// <summary>
    /// Both SystemEvents handlers run their work through engine.Dispatch and check closing, since
    /// that work can arrive after the form has closed.
    /// </summary>
    private void DisplayChanged(object? s, EventArgs e) => engine.Dispatch(() => { if (closing) return; engine.Refresh(); Reload(); adapt(); });
    private void PowerChanged(object? s, PowerModeChangedEventArgs e) => engine.Dispatch(() =>
    {
        if (closing) return;
        if (e.Mode == PowerModes.Suspend) engine.Suspend();
        else if (e.Mode == PowerModes.Resume) { engine.Resume(); Reload(); adapt(); }
    });
    private void Reload()
    {
        // The current selection is remembered by display Id, so it survives a rebuild. If that Id
        // is gone, FindIndex returns −1 and Math.Max selects the first monitor.
        var id = (monitors.SelectedItem as DisplayInfo)?.Id;
        loading = true; monitors.Items.Clear(); monitors.Items.AddRange(engine.Monitors.ToArray());
        monitors.SelectedIndex = Math.Max(0, engine.Monitors.FindIndex(d => d.Id == id));
        loading = false; LoadDisplay();
    }
    private void LoadDisplay()
    {
        if (monitors.SelectedItem is not DisplayInfo display) return;
        loading = true;
        // A display seen for the first time gets a default DisplayConfig, stored immediately so
        // PaintPreview can index settings.Displays without a lookup check.
        if (!settings.Displays.TryGetValue(display.Id, out var config)) { config = new(); settings.Displays[display.Id] = config; }
        enabled.Checked = config.Enabled; layouts.SelectedIndex = config.Layout;
        gap.Value = config.Gap; loading = false; preview.Invalidate();
    }
    private void Changed()
    {
        if (loading || monitors.SelectedItem is not DisplayInfo display) return;
        // An ongoing engine action is cancelled before the configuration changes. A new
        // DisplayConfig object then replaces the old one instead of being modified in place.
        engine.Cancel();
        settings.Displays[display.Id] = new() { Enabled = enabled.Checked, Layout = layouts.SelectedIndex, Gap = (int)gap.Value };
        Save(); preview.Invalidate();
    }
    private void PaintPreview(object? s, PaintEventArgs e)
    {
        e.Graphics.Clear(Color.FromArgb(11, 19, 32));
        if (monitors.SelectedItem is not DisplayInfo display) return;
        var config = settings.Displays[display.Id];
        // Scales the working area to fit the preview with 12 pixels of margin on each side. For
        // example, 650 × 210 and 1920 × 1040 give min(626/1920, 186/1040) ≈ 0.179, so the drawn
        // screen is about 343 × 186.
        var ratio = Math.Min((preview.Width - 24) / (double)display.Screen.WorkingArea.Width, (preview.Height - 24) / (double)display.Screen.WorkingArea.Height);
        // The gap is scaled by the same ratio but kept at least 3 pixels, so zones stay visibly
        // separate in the small preview.
        var zones = Layouts.Make(new(12, 12, (int)(display.Screen.WorkingArea.Width * ratio), (int)(display.Screen.WorkingArea.Height * ratio)), config.Layout, Math.Max(3, (int)(config.Gap * ratio)));
        for (var i = 0; i < zones.Length; i++)
        {
            using var brush = new SolidBrush(config.Enabled ? Color.FromArgb(33, 116, 166) : Color.FromArgb(64, 74, 91));
            e.Graphics.FillRectangle(brush, zones[i]); e.Graphics.DrawString((i + 1).ToString(), Font, Brushes.White, zones[i].X + 8, zones[i].Y + 8);
        }
    }
    protected override void WndProc(ref Message m)
    {
        // engine can still be null if a message arrives during construction. Both handled messages
        // are consumed and not passed to the base WndProc.
        if (m.Msg == InputHooks.Message) engine?.DrainInput();
        else if (m.Msg == (int)Program.OpenMessage) Open();
        else base.WndProc(ref m);
    }
}
