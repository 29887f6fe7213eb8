/*
 * Builds one window that drives a Backend object through named requests: status, installCompiler,
 * installCore, installLibrary, start, stop, rotate and shutdown. Each button, the Shown event and
 * the timer send their request through Run, which lets only one request be in flight at a time.
 * Each reply goes to Apply, which copies the reported state into fields and controls. Buttons then
 * enables controls from those fields, so what the user can click follows the last reply. Closing
 * the window sends shutdown before the form really closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class CompilerForm : Form
{
    readonly Backend backend;
    readonly ComboBox profile = new ComboBox();
    readonly TextBox library = new TextBox(), key = new TextBox(), output = new TextBox();
    readonly Label status = new Label(), installed = new Label();
    readonly NotifyIcon tray = new NotifyIcon();
    readonly Timer timer = new Timer();
    readonly List<string> profileIds = new List<string>();
    Button installCompiler, installCore, installLibrary, start, stop, rotate;
    /// <summary>
    /// busy means a request from this form is in flight; setupBusy, running and compilerReady
    /// mirror the last reply; quitting marks that shutdown has begun, so the second Close call can
    /// go through.
    /// </summary>
    bool busy, setupBusy, running, compilerReady, quitting;

    public CompilerForm()
    {
        Text = "VelvaLor Compiler Companion";
        ClientSize = new Size(760, 790);
        MinimumSize = new Size(700, 790);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10);
        BackColor = Color.FromArgb(17, 22, 28);
        ForeColor = Color.WhiteSmoke;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, AutoScroll = true };
        Controls.Add(panel);
        Add(panel, new Label { Text = "Compile on this computer", Font = new Font(Font.FontFamily, 20, FontStyle.Bold), AutoSize = true });
        Add(panel, new Label { Text = "Arduino C++ firmware, built locally. No cloud compiler or AI account needed.\nInstall packages once while online. Keep this app running when building.", AutoSize = true, Margin = new Padding(0, 8, 0, 12) });
        var setupLinks = Row();
        setupLinks.Controls.Add(Button("Setup guide", (s, e) => Open("https://velvalor.example/support/compiler")));
        setupLinks.Controls.Add(Button("Open VelvaLor", (s, e) => Open("https://velvalor.example/")));
        Add(panel, setupLinks);
        installCompiler = Button("1. Install Arduino CLI", async (s, e) => await Run(async () => Apply(await backend.Send("installCompiler"))));
        Add(panel, installCompiler);
        Add(panel, new Label { Text = "2. Select and install your board package (may take several minutes)", AutoSize = true, Margin = new Padding(0, 12, 0, 2) });
        profile.DropDownStyle = ComboBoxStyle.DropDownList; profile.Dock = DockStyle.Top; profile.AccessibleName = "Board package"; Add(panel, profile);
        // The combo items and profileIds are parallel lists filled together in Apply, so the
        // selected index maps straight to the profile id sent to the backend.
        installCore = Button("Install board package", async (s, e) => { if (profile.SelectedIndex >= 0) await Run(async () => Apply(await backend.Send("installCore", new Dictionary<string, object> { { "profile", profileIds[profile.SelectedIndex] } }))); });
        Add(panel, installCore);
        installed.AutoSize = true; installed.MaximumSize = new Size(680, 0); Add(panel, installed);
        Add(panel, new Label { Text = "Optional: install an Arduino Library Manager library (for example Servo)", AutoSize = true, Margin = new Padding(0, 12, 0, 2) });
        library.AccessibleName = "Arduino library name"; library.Dock = DockStyle.Top; library.MaxLength = 106; Add(panel, library);
        installLibrary = Button("Install library", async (s, e) => await Run(async () => Apply(await backend.Send("installLibrary", new Dictionary<string, object> { { "library", library.Text.Trim() } }))));
        Add(panel, installLibrary);
        Add(panel, new Label { Text = "3. Start, then copy this key into VelvaLor: Compile → This computer", AutoSize = true, Margin = new Padding(0, 12, 0, 2) });
        key.ReadOnly = true; key.UseSystemPasswordChar = true; key.AccessibleName = "Local compiler connection key"; key.Dock = DockStyle.Top; Add(panel, key);
        var actions = Row();
        start = Button("Start", async (s, e) => await Run(async () => Apply(await backend.Send("start"))));
        stop = Button("Stop", async (s, e) => await Run(async () => Apply(await backend.Send("stop"))));
        rotate = Button("Replace key", async (s, e) => {
            if (MessageBox.Show("Disconnect all browsers using the old key? Reconnect them with the new key.", "Replace connection key", MessageBoxButtons.YesNo) == DialogResult.Yes)
                await Run(async () => Apply(await backend.Send("rotate")));
        });
        // The key is copied only when its text is exactly 43 characters, so an empty key is never
        // put on the clipboard.
        actions.Controls.Add(start); actions.Controls.Add(stop); actions.Controls.Add(Button("Copy key", (s, e) => { if (key.Text.Length == 43) Clipboard.SetText(key.Text); })); actions.Controls.Add(rotate);
        Add(panel, actions);
        status.AutoSize = true; status.MaximumSize = new Size(680, 0); status.ForeColor = Color.FromArgb(86, 221, 194); status.AccessibleName = "Compiler status"; Add(panel, status);
        output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.Vertical; output.Height = 105; output.Dock = DockStyle.Top; output.AccessibleName = "Compiler setup output"; Add(panel, output);
        Add(panel, new Label { Text = "Minimize to keep running in the tray. Closing stops local builds.\nNo administrator access, USB access or automatic startup. Reopen from Start → VelvaLor Compiler Companion.", AutoSize = true, Margin = new Padding(0, 8, 0, 0), MaximumSize = new Size(680, 0) });
        // Double-clicking restores the window and hides the icon again, undoing the minimize
        // handler below.
        tray.Icon = SystemIcons.Application; tray.Text = "VelvaLor Compiler Companion"; tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); tray.Visible = false; };
        Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) { tray.Visible = true; Hide(); } };
        // The click handlers read backend only when they run, so assigning it after they are built
        // is enough.
        backend = new Backend(Program.Installed);
        Shown += async (s, e) => await Run(async () => Apply(await backend.Send("status")));
        // Polls only while setup or the server is active and no other request is pending. Feedback
        // is off so the status line does not flash "Working…" every 1.5 seconds.
        timer.Interval = 1500; timer.Tick += async (s, e) => { if (!busy && (setupBusy || running)) await Run(async () => Apply(await backend.Send("status")), false); }; timer.Start();
        // The first close is cancelled so shutdown can be awaited. Close is then called again, and
        // the quitting check lets that second close through. While a request is running, close
        // attempts are simply ignored. If shutdown throws, Run shows the error and the form still
        // disposes and closes.
        FormClosing += async (s, e) => {
            if (quitting) return;
            e.Cancel = true;
            if (busy) return;
            quitting = true;
            timer.Stop();
            await Run(async () => await backend.Send("shutdown"));
            backend.Dispose(); tray.Dispose(); Close();
        };
    }
    static FlowLayoutPanel Row() { return new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top }; }
    /// <summary>
    /// Turning off mnemonics makes an ampersand in label text show literally instead of underlining
    /// the next letter.
    /// </summary>
    static void Add(TableLayoutPanel panel, Control control) { if (control is Label label) label.UseMnemonic = false; control.Anchor = AnchorStyles.Left | AnchorStyles.Right; panel.Controls.Add(control); }
    static Button Button(string label, EventHandler handler) { var b = new Button { Text = label, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(33, 43, 52), ForeColor = Color.WhiteSmoke, Padding = new Padding(6, 2, 6, 2), Margin = new Padding(0, 0, 8, 4) }; b.Click += handler; return b; }
    static void Open(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    /// <summary>
    /// Reads each key with a direct cast. A missing key or a wrong type throws, and Run catches it
    /// and shows the message in the status line.
    /// </summary>
    void Apply(Dictionary<string, object> data)
    {
        running = (bool)data["running"]; setupBusy = (bool)data["busy"]; compilerReady = (bool)data["compilerInstalled"]; key.Text = Convert.ToString(data["key"]); status.Text = Convert.ToString(data["message"]); output.Text = Convert.ToString(data["output"]);
        // Profiles are loaded only once, from the first reply. For example, {id "a", name "X",
        // version "1"} adds the item "X · 1" and puts "a" at the same index in profileIds.
        if (profileIds.Count == 0) foreach (Dictionary<string, object> p in (IEnumerable)data["profiles"]) { profileIds.Add(Convert.ToString(p["id"])); profile.Items.Add(Convert.ToString(p["name"]) + " · " + Convert.ToString(p["version"])); }
        if (profile.SelectedIndex < 0 && profile.Items.Count > 0) profile.SelectedIndex = 0;
        var installedPackages = new List<string>();
        foreach (Dictionary<string, object> p in (IEnumerable)data["installed"]) installedPackages.Add(Convert.ToString(p["id"]) + " " + Convert.ToString(p["version"]));
        installed.Text = "Installed: " + (installedPackages.Count == 0 ? "no board packages yet" : string.Join(", ", installedPackages));
    }
    /// <summary>
    /// Setup and start actions need no request pending, no setup running and the server stopped.
    /// Install and start also need the compiler. Stop is the reverse: it is enabled only while
    /// setup or the server is active.
    /// </summary>
    void Buttons()
    {
        installCompiler.Enabled = !busy && !setupBusy && !running;
        installCore.Enabled = installLibrary.Enabled = profile.Enabled = library.Enabled = !busy && !setupBusy && !running && compilerReady;
        start.Enabled = !busy && !setupBusy && !running && compilerReady; stop.Enabled = !busy && (setupBusy || running); rotate.Enabled = !busy && !setupBusy && !running;
    }
    /// <summary>
    /// A second call while busy returns at once without running its action. The finally block
    /// clears busy and refreshes the buttons even when the action throws.
    /// </summary>
    async Task Run(Func<Task> action, bool feedback = true)
    {
        if (busy) return; busy = true; Buttons(); if (feedback) status.Text = "Working…";
        try { await action(); } catch (Exception e) { status.Text = e.Message; } finally { busy = false; Buttons(); }
    }
}
