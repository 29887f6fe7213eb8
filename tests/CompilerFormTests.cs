/*
 * Drives a real CompilerForm on the test thread, pumping its messages in Until, finding controls
 * by accessible name or text prefix and clicking them as a user would. The tests run one at a time
 * because they share the install folder, the key file and the fixed port. Setup installs Arduino
 * CLI and the AVR package, and two tests build on it; the build test posts JSON to the local
 * service over HTTP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the window as a user would. Program.Installed is the run's XDG_DATA_HOME, shared by these tests.
public class CompilerFormTests : IDisposable
{
    readonly CompilerForm form;
    public CompilerFormTests()
    {
        // Gives the test thread a WinForms synchronization context before the form exists, so work
        // that captures the context posts back to this thread, whose messages Until pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form = new CompilerForm(); form.Show();
        // The form is ready once the board list is filled.
        Until(() => Find<ComboBox>("Board package").Items.Count > 0);
    }
    public void Dispose() { form.Close(); Until(() => form.IsDisposed); }

    /// <summary>
    /// Recursive; each control comes before its children.
    /// </summary>
    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x)); }
    /// <summary>
    /// First throws when nothing matches; the prefix match lets "Installed:" find a label with more
    /// text after it.
    /// </summary>
    T Find<T>(string name) where T : Control { return All(form).OfType<T>().First(c => c.AccessibleName == name || c.Text.StartsWith(name)); }
    /// <summary>
    /// Polls every 10 ms for up to 60 seconds, pumping messages each time, and fails with "timed
    /// out".
    /// </summary>
    static void Until(Func<bool> done) { for (var end = DateTime.Now.AddSeconds(60); !done(); Thread.Sleep(10)) { Assert.True(DateTime.Now < end, "timed out"); Application.DoEvents(); } }
    string Status { get { return Find<Label>("Compiler status").Text; } }
    string Output { get { return Find<TextBox>("Compiler setup output").Text; } }
    // Waits out "Working…" and setup work such as "Arduino CLI install…".
    void Click(string button) { Find<Button>(button).PerformClick(); Until(() => !Status.EndsWith("…")); }
    /// <summary>
    /// Only the AVR package at its pinned version should be installed.
    /// </summary>
    void Setup() { Click("1. Install Arduino CLI"); Click("Install board package"); Assert.Equal("Installed: arduino:avr 1.8.6", Find<Label>("Installed:").Text); }

    [Fact]
    public void ShowsProfilesAndKeyThenReplacesTheKey()
    {
        Assert.Equal(new[] { "Arduino AVR Boards · 1.8.6", "ESP32 by Espressif · 3.0.7" }, Find<ComboBox>("Board package").Items.Cast<string>());
        var key = Find<TextBox>("Local compiler connection key"); var old = key.Text;
        // 32 key bytes in unpadded base64 give 43 characters.
        Assert.Equal(43, old.Length);
        // Answers the confirmation box, which runs its own message loop.
        var yes = new System.Windows.Forms.Timer { Interval = 100 };
        // The timer ticks inside the confirmation box's own loop; '&' is removed because it marks
        // a mnemonic, and disposing first makes it click only once.
        yes.Tick += (s, e) => { var b = Application.OpenForms.Cast<Form>().SelectMany(All).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == "Yes"); if (b != null) { yes.Dispose(); b.PerformClick(); } };
        yes.Start(); Click("Replace key");
        Assert.Equal(43, key.Text.Length); Assert.NotEqual(old, key.Text);
        // A fresh Backend reads the key file, which shows the new key was saved.
        Assert.Equal(key.Text, new Backend(Program.Installed).Send("status").Result["key"]);
    }

    [Fact]
    public void InstallsArduinoCliBoardPackageAndLibrary()
    {
        Setup();
        Find<TextBox>("Arduino library name").Text = " Servo "; Click("Install library");
        Assert.Equal("Library install succeeded.", Status); Assert.Contains("Servo", Output);
        Find<TextBox>("Arduino library name").Text = ""; Click("Install library");
        // An empty name reaches the CLI as lib install "", which exits with 1 and an "Error" line.
        Assert.Equal("Library install failed with exit code 1.", Status); Assert.StartsWith("Error", Output);
    }

    [Fact]
    public void StopEndsSetupUnderWay()
    {
        // Accepts connections but never answers, so the download hangs and Stop has setup work to
        // cancel.
        var silent = new TcpListener(IPAddress.Loopback, 0); silent.Start();
        var url = Environment.GetEnvironmentVariable("ARDUINO_CLI_URL");
        // Port 0 made the OS pick a free port, which is read back here.
        Environment.SetEnvironmentVariable("ARDUINO_CLI_URL", "http://localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/arduino-cli.zip");
        try { Find<Button>("1. Install Arduino CLI").PerformClick(); Until(() => Find<Button>("Stop").Enabled); Click("Stop"); }
        finally { Environment.SetEnvironmentVariable("ARDUINO_CLI_URL", url); silent.Stop(); }
        Assert.Equal("Setup stopped.", Status); Assert.True(Find<Button>("1. Install Arduino CLI").Enabled);
    }

    static Dictionary<string, object> Compile(string key, string sketch)
    {
        var json = new JavaScriptSerializer();
        using (var web = new WebClient()) { web.Headers["Authorization"] = "Bearer " + key; return json.Deserialize<Dictionary<string, object>>(web.UploadString("http://localhost:" + Backend.Port + "/compile", json.Serialize(new { fqbn = "arduino:avr:uno", sketch }))); }
    }

    [Fact]
    public void BuildServiceCompilesForTheKeyUntilStopped()
    {
        Setup(); Click("Start");
        var key = Find<TextBox>("Local compiler connection key").Text;
        var blink = Compile(key, "void setup() { pinMode(13, OUTPUT); }\nvoid loop() { digitalWrite(13, !digitalRead(13)); delay(500); }\n");
        Assert.True((bool)blink["ok"], (string)blink["output"]);
        // Intel HEX records begin with ':', so the decoded hex file should start with one.
        Assert.StartsWith(":", Encoding.ASCII.GetString(Convert.FromBase64String((string)((Dictionary<string, object>)blink["files"])["sketch.ino.hex"])));
        var broken = Compile(key, "void setup() { blinkTwice(); }\nvoid loop() {}\n");
        Assert.False((bool)broken["ok"]); Assert.Contains("blinkTwice", (string)broken["output"]);
        // A wrong key gets 401, which WebClient raises as a WebException carrying the response.
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)Assert.Throws<WebException>(() => Compile("wrong", "")).Response).StatusCode);
        Click("Stop");
        Assert.True(Find<Button>("Start").Enabled);
        // After Stop nothing listens on the port, so the connection itself fails.
        Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Throws<WebException>(() => Compile(key, "")).Status);
    }
}
