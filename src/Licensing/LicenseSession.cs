/*
 * Keeps a signed license lease for one app on one Windows device and reports through the changed
 * callback whether the host form may be used. The constructor derives a device hash from the
 * machine GUID and loads a DPAPI-protected activation file. It also adds a status strip with
 * activate and release items and starts a 30-second timer. UpdateAllowed checks each lease with
 * ClaimsOf and compares its times against a registry watermark of the last seen time and issue
 * time, so a clock set back or an older activation file is rejected. Refresh and Activate fetch
 * new leases, and Save writes both the file and the watermark.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace Melnevan.Licensing;

public sealed class LicenseSession : IDisposable
{
    /// <summary>
    /// Case-insensitive binding lets the lower-case record properties match the server JSON, and
    /// lets State read back what Save writes with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// checkpoint is the registry subkey name under which the watermark is stored.
    /// </summary>
    private readonly string app, device, directory, endpoint, checkpoint;
    private readonly ECDsa verifier = ECDsa.Create("ECDsa")!;
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(6) };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 30_000 };
    private readonly Form host;
    private readonly Action<bool> changed;
    private readonly ToolStripStatusLabel label = new();
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    /// <summary>
    /// start plus the stopwatch give Now a lower bound that does not move backward while the
    /// process runs.
    /// </summary>
    private readonly long start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private sealed record Lease(string payload, string signature);
    /// <summary>
    /// Seen is the Unix time at which this state was last saved.
    /// </summary>
    private sealed record State(string Credential, Lease Lease, long Seen);
    private sealed record Receipt(string credential, Lease lease);
    /// <summary>
    /// All times are Unix seconds taken from the signed payload.
    /// </summary>
    private sealed record Claims(int format, string app_id, string license_id, string device_hash,
        string activation_id, int epoch, long issued_at, long recheck_at, long expires_at);
    private State? state;
    private bool busy, disposed, allowed;
    /// <summary>
    /// The timer refreshes only once Now reaches this value. UpdateAllowed raises it to recheck_at,
    /// and each Refresh first pushes it an hour ahead.
    /// </summary>
    private long nextAttempt;
    public bool Allowed => allowed;

    public LicenseSession(Form host, string app, Action<bool> changed)
    {
        this.host = host; this.app = app; this.changed = changed;
        endpoint = "https://license-server.example/api/desktop/v1/";
        var explicitRoot = Environment.GetEnvironmentVariable("MELNEVAN_LICENSE_DATA_ROOT");
        // A relative data root is rejected so the directory, and the entropy and checkpoint
        // derived from it, cannot depend on the working directory.
        if (explicitRoot is not null && !Path.IsPathFullyQualified(explicitRoot))
            throw new InvalidOperationException("Ungültiger Lizenzdatenpfad.");
        directory = Path.Combine(explicitRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnevan", app == "screen-translate" ? "ScreenTranslate" : "ScreenVerteiler", "licensing");
        // With an explicit root, the first 16 hex characters of the directory hash are appended,
        // so each test data root keeps its own watermark apart from the normal one.
        checkpoint = app + (explicitRoot is null ? "" : ".test." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(directory))).Substring(0, 16));
        var preview = Environment.GetEnvironmentVariable("MELNEVAN_LICENSE_PREVIEW_CONFIG");
        // The preview file must be a JSON object with username and password keys. It switches the
        // endpoint and adds Basic authentication to every request.
        if (preview is not null)
        {
            var pair = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(preview))!;
            endpoint = "https://license-server.example/jarvis/desktop-preview-20261125/api/";
            http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair["username"] + ":" + pair["password"])));
        }
        // The 64-bit registry view is requested so the machine GUID is read from the same hive
        // even in a 32-bit process.
        using var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = machine?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(guid))
            throw new InvalidOperationException("Windows-Gerätekennung nicht verfügbar.");
        // Hashing the app name with the GUID gives each app a different device hash on the same
        // PC. The lower-case hex must equal the lease's device_hash.
        device = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(app + ":" + guid))).ToLowerInvariant();
        verifier.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "license-public.pem")));
        var strip = new StatusStrip { BackColor = Color.FromArgb(15, 30, 48), ForeColor = Color.WhiteSmoke, RenderMode = ToolStripRenderMode.Professional };
        var menu = new ToolStripDropDownButton("Lizenz") { ForeColor = Color.WhiteSmoke };
        menu.DropDown.BackColor = strip.BackColor; menu.DropDown.ForeColor = Color.WhiteSmoke; menu.DropDown.RenderMode = ToolStripRenderMode.Professional;
        label.ForeColor = Color.WhiteSmoke;
        menu.DropDownItems.Add("Aktivieren / wiederherstellen", null, async (_, _) => await Activate());
        menu.DropDownItems.Add("Diesen PC freigeben", null, async (_, _) => await Release());
        // After this, the window grows by the strip height so the existing client area keeps its
        // size.
        strip.Items.Add(menu); strip.Items.Add(label); host.Controls.Add(strip); strip.SendToBack();
        host.Height += strip.Height;
        host.MinimumSize = new(host.MinimumSize.Width, host.MinimumSize.Height + strip.Height);
        try
        {
            // Any failure, such as a missing, corrupt or foreign-user file, leaves state null, so
            // Shown opens the activation dialog.
            state = JsonSerializer.Deserialize<State>(Encoding.UTF8.GetString(Protect(File.ReadAllBytes(Path.Combine(directory, "activation.dat")), false)), Json);
        }
        catch { state = null; }
        UpdateAllowed();
        // Every 30 s the lease is re-evaluated, and a refresh is attempted once nextAttempt has
        // passed.
        timer.Tick += async (_, _) =>
        {
            UpdateAllowed();
            if (state is not null && Now() >= nextAttempt) await Refresh();
        };
        timer.Start();
        host.Shown += async (_, _) =>
        {
            // A lease is refreshed on show when it is not currently allowed or its recheck time
            // has already passed.
            if (state is null) await Activate();
            else if (!allowed || ClaimsOf(state.Lease).recheck_at <= Now()) await Refresh();
        };
    }

    /// <summary>
    /// The result is the later of wall time and start plus monotonic elapsed time. Example: start
    /// 1000, 60 s elapsed, clock set back to 500 gives 1060.
    /// </summary>
    private long Now() => Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), start + (long)elapsed.Elapsed.TotalSeconds);
    /// <summary>
    /// Base64url decoding maps the URL-safe characters and restores padding. A length of 10 gives
    /// (4-2)%4 = 2 '=' characters, and a length of 12 gives none.
    /// </summary>
    private static byte[] Decode(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4));

    private Claims ClaimsOf(Lease lease)
    {
        var raw = Decode(lease.payload);
        // The signature is DER-encoded ECDSA over SHA-256 of the raw payload bytes, and is checked
        // before the JSON is parsed.
        if (!verifier.VerifyData(raw, Decode(lease.signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new CryptographicException();
        var data = JsonSerializer.Deserialize<Claims>(raw, Json) ?? throw new CryptographicException();
        // The lease must belong to this app and device, expire after issue but within 14 days, and
        // ask for a recheck within 7 days. Any violation throws, and callers treat that as
        // invalid.
        if (data.format != 1 || data.app_id != app || data.device_hash != device
            || data.expires_at <= data.issued_at || data.expires_at - data.issued_at > 1_209_600
            || data.recheck_at - data.issued_at > 604_800) throw new CryptographicException();
        return data;
    }

    /// <summary>
    /// Missing watermark returns (0, 0), which imposes no limit. Any read, decrypt or parse failure
    /// returns MaxValue for both, which fails UpdateAllowed and makes Save(false) throw until a
    /// refresh or activation writes a new watermark.
    /// </summary>
    private (long Seen, long Issued) Watermark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Melnevan\DesktopLicenses\" + checkpoint);
            if (key?.GetValue("Checkpoint") is not byte[] bytes) return (0, 0);
            var parts = Encoding.UTF8.GetString(Protect(bytes, false)).Split(':');
            return (long.Parse(parts[0]), long.Parse(parts[1]));
        }
        catch { return (long.MaxValue, long.MaxValue); }
    }

    /// <summary>
    /// Unless refreshed, Save refuses to write a lease older than the watermark's issue time, or a
    /// state whose Seen is more than 300 s behind the watermark, as happens with an older copied
    /// file.
    /// </summary>
    private void Save(bool refreshed = false)
    {
        if (state is null) return;
        var claims = ClaimsOf(state.Lease);
        var old = Watermark();
        if (!refreshed && (claims.issued_at < old.Issued || state.Seen + 300 < old.Seen)) throw new CryptographicException();
        // Save also stamps Seen, so every successful check moves the stored clock forward.
        state = state with { Seen = Now() };
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "activation.dat"); var tmp = path + ".tmp";
        // Writing to a temp file and then replacing the target means an interrupted write leaves
        // the previous file whole.
        File.WriteAllBytes(tmp, Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state)), true));
        File.Move(tmp, path, true);
        // The watermark stores "Seen:issued_at" under DPAPI. It is written after the file, so it
        // never runs ahead of a file that failed to save.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Melnevan\DesktopLicenses\" + checkpoint);
        key.SetValue("Checkpoint", Protect(Encoding.UTF8.GetBytes(state.Seen + ":" + claims.issued_at), true), RegistryValueKind.Binary);
    }

    /// <summary>
    /// A lease is allowed when Now is no more than 300 s before its issue time, state.Seen and the
    /// watermark Seen, is not older than the watermark lease, and is before expiry. Example: issued
    /// 1000, expires 2000, now 650 is rejected and now 1500 is accepted.
    /// </summary>
    private void UpdateAllowed()
    {
        bool ok = false;
        try
        {
            if (state is not null)
            {
                var claims = ClaimsOf(state.Lease);
                var old = Watermark();
                var now = Now();
                ok = now >= claims.issued_at - 300 && now >= state.Seen - 300 && now >= old.Seen - 300
                    && claims.issued_at >= old.Issued && now < claims.expires_at;
                if (ok) Save(false);
                // nextAttempt is raised even when the lease is not allowed, so the timer waits for
                // recheck_at unless a failed refresh pushed it further.
                nextAttempt = Math.Max(nextAttempt, claims.recheck_at);
            }
        }
        catch { ok = false; }
        // changed is called on every evaluation, whether or not the result differs.
        allowed = ok; changed(ok);
        label.Text = ok ? "Aktiviert · Online-Prüfung spätestens nach 7 Tagen" : "Lizenzprüfung erforderlich · Deine Dateien bleiben erhalten";
    }

    private async Task<Receipt> Post(string action, object body)
    {
        using var response = await http.PostAsJsonAsync(endpoint + action, body);
        // A revocation error from a 401 or 403 discards the local activation before throwing. Any
        // other failure status only throws.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var problem = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();
            if (problem?.GetValueOrDefault("error") is "license_revoked" or "activation_revoked")
            {
                state = null; TryDelete(); UpdateAllowed();
                throw new InvalidOperationException("Diese Gerätefreischaltung wurde aufgehoben. Bitte per E-Mail wiederherstellen und neu aktivieren.");
            }
        }
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Die Lizenzprüfung konnte nicht abgeschlossen werden. Bitte Verbindung prüfen oder den Support kontaktieren.");
        return await response.Content.ReadFromJsonAsync<Receipt>(Json) ?? throw new InvalidOperationException("Ungültige Lizenzantwort.");
    }

    private async Task Refresh()
    {
        // busy also blocks a refresh while the activation request or release is running.
        if (busy || disposed || state is null) return;
        // Moving nextAttempt an hour ahead before the request keeps a failing server from being
        // retried on every tick.
        busy = true; nextAttempt = Now() + 3_600;
        try
        {
            var old = state;
            var result = await Post("refresh", new { app, credential = old.Credential, device });
            // The new lease is verified before it replaces state, so a bad response leaves the old
            // lease in place.
            ClaimsOf(result.lease);
            // The existing credential is kept, and any credential in the refresh response is
            // ignored.
            state = new(old.Credential, result.lease, Now()); Save(true);
            UpdateAllowed();
        }
        catch { if (!disposed) { UpdateAllowed(); label.Text = allowed ? "Server nicht erreichbar · Offline-Frist läuft weiter" : "Online-Lizenzprüfung erforderlich · Dateien bleiben erhalten"; } }
        finally { busy = false; }
    }

    private async Task Activate()
    {
        // busy is set only while the activation request runs, not while the dialog is open.
        if (busy || disposed) return;
        using var dialog = new Form { Text = "Lizenz aktivieren", AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new(96, 96), ClientSize = new(560, 300), StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(16),
            AutoScroll = true
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int r = 0; r < 5; r++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dialog.Controls.Add(layout);
        var instructions = new Label { Text = "Lizenzschlüssel aus deiner E-Mail eingeben.\nEine Lizenz gilt für bis zu zwei PCs.", AutoSize = true, Dock = DockStyle.Top };
        layout.Controls.Add(instructions, 0, 0);
        var field = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true, TabIndex = 0, AccessibleName = "Lizenzschlüssel" };
        layout.Controls.Add(field, 0, 1);
        var button = new Button { Text = "Aktivieren", AutoSize = true, TabIndex = 1 };
        var notice = new Label { AutoSize = true, Dock = DockStyle.Top };
        layout.Controls.Add(button, 0, 2);
        layout.Controls.Add(notice, 0, 3);
        var restore = new LinkLabel { Text = "Lizenz oder Gerätezugang per E-Mail wiederherstellen", AutoSize = true, Dock = DockStyle.Top, TabIndex=2 };
        restore.LinkClicked += (_,_)=> Process.Start(new ProcessStartInfo("https://license-server.example/downloads/lizenz.html?app=" + app) { UseShellExecute = true });
        layout.Controls.Add(restore, 0, 4);
        void RefreshWrap() {
            // Label width is capped to the layout width minus padding, scrollbar width and 8 px,
            // so long text wraps instead of widening the dialog.
            int available = Math.Max(1,layout.ClientSize.Width - layout.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8);
            instructions.MaximumSize = new Size(available, 0); notice.MaximumSize = new Size(available, 0); restore.MaximumSize = new Size(available, 0);
        }
        layout.ClientSizeChanged += (_,_) => RefreshWrap();
        dialog.Shown += (_,_) => {
            RefreshWrap(); layout.PerformLayout();
            var work = Screen.FromControl(dialog).WorkingArea;
            // The dialog grows in height to fit its content, but its client size is clamped to the
            // working area minus the window frame. That size becomes the minimum, and the window
            // is moved back inside the screen.
            var wanted = layout.GetPreferredSize(new Size(dialog.ClientSize.Width, 0));
            dialog.ClientSize = new Size(
                Math.Min(dialog.ClientSize.Width, Math.Max(1, work.Width - (dialog.Width - dialog.ClientSize.Width))),
                Math.Min(Math.Max(dialog.ClientSize.Height, wanted.Height), Math.Max(1, work.Height - (dialog.Height - dialog.ClientSize.Height))));
            dialog.MinimumSize = dialog.Size;
            dialog.Location = new Point(Math.Clamp(dialog.Left, work.Left, Math.Max(work.Left, work.Right - dialog.Width)),
                Math.Clamp(dialog.Top, work.Top, Math.Max(work.Top, work.Bottom - dialog.Height)));
            field.Select();
        };
        dialog.AcceptButton = button;
        button.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(field.Text)) return;
            button.Enabled = false; busy = true;
            try
            {
                var result = await Post("activate", new { app, key = field.Text, device });
                // An activation must return a credential, because Refresh and Release send it
                // back.
                if (string.IsNullOrWhiteSpace(result.credential)) throw new CryptographicException();
                ClaimsOf(result.lease);
                state = new(result.credential, result.lease, Now()); Save(true); UpdateAllowed(); dialog.Close();
            }
            catch (Exception e) { notice.Text = e is HttpRequestException or TaskCanceledException ? "Server derzeit nicht erreichbar. Bitte später erneut versuchen." : e.Message; }
            finally { field.Clear(); busy = false; if (!dialog.IsDisposed) button.Enabled = true; }
        };
        dialog.ShowDialog(host);
    }

    private async Task Release()
    {
        // Release needs a loaded state and the user's confirmation.
        if (busy || disposed || state is null || MessageBox.Show(host, "Diesen PC serverseitig freigeben? Die App benötigt danach eine neue Aktivierung. Deine Dateien bleiben erhalten.", "Gerätefreigabe", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        busy = true;
        try
        {
            // This call bypasses Post, so revocation handling does not apply and any failure
            // status lands in the catch. The registry watermark is left as it is.
            using var r = await http.PostAsJsonAsync(endpoint + "release", new { app, credential = state.Credential, device }); r.EnsureSuccessStatusCode();
            state = null; TryDelete(); UpdateAllowed();
        }
        catch { MessageBox.Show(host, "Die Freigabe wurde nicht bestätigt. Bitte später erneut versuchen."); }
        finally { busy = false; }
    }

    private void TryDelete() { try { File.Delete(Path.Combine(directory, "activation.dat")); } catch { } }

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Length; public nint Data; }
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint h);

    /// <summary>
    /// DPAPI is used in the current user's scope with entropy from app, device and directory, so
    /// data decrypts only for the same user and the same values. Flag 1 forbids any UI prompt.
    /// </summary>
    private byte[] Protect(byte[] bytes, bool encrypt)
    {
        var entropyBytes = SHA256.HashData(Encoding.UTF8.GetBytes(app + ":" + device + ":" + directory));
        var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        var entropy = new Blob { Length = entropyBytes.Length, Data = Marshal.AllocHGlobal(entropyBytes.Length) };
        Blob output = default;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length); Marshal.Copy(entropyBytes, 0, entropy.Data, entropyBytes.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, null, ref entropy, nint.Zero, nint.Zero, 1, out output)
                : CryptUnprotectData(ref input, nint.Zero, ref entropy, nint.Zero, nint.Zero, 1, out output);
            if (!ok) throw new CryptographicException();
            // The output is copied into managed memory before the finally block frees the DPAPI
            // buffer.
            var result = new byte[output.Length]; Marshal.Copy(output.Data, result, 0, result.Length); return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data); Marshal.FreeHGlobal(entropy.Data);
            // DPAPI allocates the output, so it is released with LocalFree, and the input buffers
            // with FreeHGlobal.
            if (output.Data != nint.Zero) LocalFree(output.Data);
        }
    }

    public void Dispose()
    {
        // Setting disposed stops later Refresh and Activate calls from starting, and keeps an
        // in-flight Refresh from updating the label after it fails.
        disposed = true; timer.Stop(); timer.Dispose(); http.Dispose(); verifier.Dispose();
    }
}
