/*
 * Runs Arduino CLI setup for a setup window and a localhost compile service for the VelvaLor web
 * app. Send carries out one command and then returns a status snapshot: the key, whether the
 * service runs, whether setup is busy, the shared output log and the installed platforms. Setup
 * work runs on a background task whose job, cancellation source and message fields are shared with
 * later Send calls, so the caller learns the outcome by polling "status". Cli launches arduino-cli
 * with all of its folders under the given folder. Listen passes each request to Answer, which
 * checks the bearer key and runs Compile in a temporary build folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class Backend : IDisposable
{
    internal const int Port = 47231;
    // The web app's origin, that of the form's "Open VelvaLor" link.
    const string Origin = "https://velvalor.example";
    // Platform id, name, pinned version, and the package index URL where the packager is not Arduino itself.
    static readonly string[][] Profiles = { new[] { "arduino:avr", "Arduino AVR Boards", "1.8.6", null }, new[] { "esp32:esp32", "ESP32 by Espressif", "3.0.7", "https://espressif.github.io/arduino-esp32/package_esp32_index.json" } };
    /// <summary>
    /// cli is the arduino-cli.exe path whose presence counts as "compiler installed"; data is
    /// Arduino CLI's data folder, which is also scanned for installed platforms; keyFile keeps the
    /// key between runs.
    /// </summary>
    readonly string folder, cli, data, keyFile;
    readonly StringBuilder output = new StringBuilder();
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// key is what Answer compares the bearer token against; message stays null until a command
    /// sets it, and until then Send reports a default.
    /// </summary>
    string key, message;
    /// <summary>
    /// job and cancel belong to the latest Setup; service and listener belong to the running build
    /// service, and a non-null listener means "running".
    /// </summary>
    Task job; CancellationTokenSource cancel, service; HttpListener listener;

    public Backend(string folder)
    {
        this.folder = folder; cli = Path.Combine(folder, "arduino-cli", "arduino-cli.exe"); data = Path.Combine(folder, "data"); keyFile = Path.Combine(folder, "key");
        Directory.CreateDirectory(folder);
        // A stored key survives restarts; Trim drops any whitespace or newline saved with it.
        key = File.Exists(keyFile) ? File.ReadAllText(keyFile).Trim() : NewKey();
    }
    /// <summary>
    /// 32 random bytes give 44 base64 characters, one of them '=' padding; removing it and swapping
    /// '+' and '/' for '-' and '_' leaves a 43-character URL-safe key. The key field is set along
    /// with the file, so Answer rejects the old key at once.
    /// </summary>
    string NewKey() { var b = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); File.WriteAllText(keyFile, key = Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_')); return key; }

    public async Task<Dictionary<string, object>> Send(string command, Dictionary<string, object> args = null)
    {
        switch (command)
        {
            case "status": break;
            case "rotate": NewKey(); message = "Key replaced. Reconnect browsers with the new key."; break;
            case "installCompiler": Setup("Arduino CLI install", InstallCompiler); break;
            case "installCore": var p = Profiles.First(x => x[0] == (string)args["profile"]); Setup(p[1] + " install", t => Cli("core install " + p[0] + "@" + p[2], t, Append)); break;
            // The name is put into the argument string in quotes; an empty name becomes lib
            // install "".
            case "installLibrary": Setup("Library install", t => Cli("lib install \"" + args["library"] + "\"", t, Append)); break;
            case "start":
                // Start throws if the port is taken; the listener field is only set once Start has
                // succeeded.
                var l = new HttpListener(); l.Prefixes.Add("http://localhost:" + Port + "/"); l.Start();
                listener = l; service = new CancellationTokenSource(); var token = service.Token; _ = Task.Run(() => Listen(l, token));
                message = "Local builds on at http://localhost:" + Port + "/"; break;
            case "stop": case "shutdown":
                // Waiting for the job lets Setup write its own failure message first, so "Setup
                // stopped." is the one that remains.
                if (job != null && !job.IsCompleted) { cancel.Cancel(); await job; message = "Setup stopped."; }
                // Dispose closes the listener, which makes the pending GetContextAsync in Listen
                // throw and end its loop.
                if (listener != null) { Dispose(); listener = null; message = "Local builds stopped."; }
                break;
            default: throw new ArgumentException("Unknown command: " + command);
        }
        // The lock keeps Append from writing while the log is read. For "installed", a folder
        // data/packages/arduino/hardware/avr/1.8.6 yields id "arduino:avr" with version "1.8.6".
        lock (output) return new Dictionary<string, object> {
            { "running", listener != null }, { "busy", job != null && !job.IsCompleted }, { "compilerInstalled", File.Exists(cli) }, { "key", key },
            { "message", message ?? (File.Exists(cli) ? "Ready to start." : "Install Arduino CLI first.") }, { "output", output.ToString() },
            { "profiles", Profiles.Select(x => new Dictionary<string, object> { { "id", x[0] }, { "name", x[1] }, { "version", x[2] } }).ToList() },
            // Where Arduino CLI installs a platform: <data>/packages/<packager>/hardware/<arch>/<version>/
            { "installed", (from p in Dirs(Path.Combine(data, "packages")) from a in Dirs(Path.Combine(p, "hardware")) from v in Dirs(a)
                            select new Dictionary<string, object> { { "id", Path.GetFileName(p) + ":" + Path.GetFileName(a) }, { "version", Path.GetFileName(v) } }).ToList() } };
    }
    /// <summary>
    /// A missing folder gives no entries, so status works before anything is installed.
    /// </summary>
    static string[] Dirs(string d) { return Directory.Exists(d) ? Directory.GetDirectories(d) : new string[0]; }
    /// <summary>
    /// Called from process output events on other threads, hence the lock.
    /// </summary>
    void Append(string line) { lock (output) output.AppendLine(line); }

    // Runs in the background; the form polls status while busy.
    void Setup(string what, Func<CancellationToken, Task<int>> work)
    {
        // The log is cleared so that it shows only this setup run.
        lock (output) output.Clear();
        // A trailing "…" marks work under way; the final message replaces it.
        message = what + "…"; cancel = new CancellationTokenSource(); var token = cancel.Token;
        job = Task.Run(async () => {
            // Exit code 0 counts as success; any exception, cancellation included, becomes a
            // "failed:" message instead of escaping the task.
            try { var code = await work(token); message = code == 0 ? what + " succeeded." : what + " failed with exit code " + code + "."; }
            catch (Exception e) { message = what + " failed: " + e.Message; }
        });
    }
    /// <summary>
    /// Downloads the zip (ARDUINO_CLI_URL can override the source), replaces any earlier copy and
    /// then runs "core update-index"; that exit code becomes the result.
    /// </summary>
    async Task<int> InstallCompiler(CancellationToken token)
    {
        var zip = Path.Combine(folder, "arduino-cli.zip"); var dir = Path.GetDirectoryName(cli);
        // On cancellation CancelAsync makes the download throw, and Setup's catch reports it.
        using (var web = new WebClient()) using (token.Register(web.CancelAsync))
            await web.DownloadFileTaskAsync(Environment.GetEnvironmentVariable("ARDUINO_CLI_URL") ?? "https://downloads.arduino.cc/arduino-cli/arduino-cli_latest_Windows_64bit.zip", zip);
        // ExtractToDirectory throws if the files already exist, so the old folder is removed
        // first.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        ZipFile.ExtractToDirectory(zip, dir); File.Delete(zip);
        return await Cli("core update-index", token, Append);
    }
    async Task<int> Cli(string args, CancellationToken token, Action<string> line)
    {
        // A job that is already cancelled starts no process.
        token.ThrowIfCancellationRequested();
        var p = new Process { StartInfo = new ProcessStartInfo(cli, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        var env = p.StartInfo.EnvironmentVariables;
        env["ARDUINO_DIRECTORIES_DATA"] = data; env["ARDUINO_DIRECTORIES_DOWNLOADS"] = Path.Combine(folder, "downloads"); env["ARDUINO_DIRECTORIES_USER"] = Path.Combine(folder, "user");
        // Indexes beyond Arduino's own, joined with spaces; of the profiles, only ESP32 has one.
        env["ARDUINO_BOARD_MANAGER_ADDITIONAL_URLS"] = string.Join(" ", Profiles.Select(x => x[3]).Where(u => u != null));
        // Null Data marks the end of a stream and is not passed on.
        DataReceivedEventHandler relay = (s, e) => { if (e.Data != null) line(e.Data); };
        p.OutputDataReceived += relay; p.ErrorDataReceived += relay;
        // Reading starts right after Start, so full output pipes cannot stall the process.
        using (p) { p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // Kill can throw InvalidOperationException if the process has already exited, and that
            // is ignored. WaitForExit() without a timeout also waits for the asynchronous output
            // handlers to finish, so the log is complete.
            using (token.Register(() => { try { p.Kill(); } catch (InvalidOperationException) { } })) return await Task.Run(() => { p.WaitForExit(); return p.ExitCode; }); }
    }

    // One request at a time, so one compile at a time.
    async Task Listen(HttpListener l, CancellationToken token)
    {
        // Ends only when GetContextAsync throws, for example after the listener is closed. A
        // request that fails is aborted without stopping the loop.
        while (true)
        {
            HttpListenerContext c;
            try { c = await l.GetContextAsync(); } catch (Exception) { return; }
            try { await Answer(c, token); } catch (Exception) { c.Response.Abort(); }
        }
    }
    async Task Answer(HttpListenerContext c, CancellationToken token)
    {
        var q = c.Request; var r = c.Response;
        // Added to every response, errors and preflight included, so the browser at Origin can
        // read them.
        r.AddHeader("Access-Control-Allow-Origin", Origin); r.AddHeader("Access-Control-Allow-Headers", "Authorization, Content-Type");
        // Preflight gets 204 without a key check. Anything other than POST /compile gets 404, and
        // a header that is not exactly "Bearer " plus the key gets 401.
        if (q.HttpMethod == "OPTIONS") r.StatusCode = 204;
        else if (q.HttpMethod != "POST" || q.Url.AbsolutePath != "/compile") r.StatusCode = 404;
        else if (q.Headers["Authorization"] != "Bearer " + key) r.StatusCode = 401;
        else
        {
            Dictionary<string, object> body;
            // The body must hold string fields "fqbn" and "sketch"; if either is missing, the
            // throw makes Listen abort the response.
            using (var s = new StreamReader(q.InputStream, Encoding.UTF8)) body = json.Deserialize<Dictionary<string, object>>(s.ReadToEnd());
            var b = Encoding.UTF8.GetBytes(json.Serialize(await Compile((string)body["fqbn"], (string)body["sketch"], token)));
            r.ContentType = "application/json"; await r.OutputStream.WriteAsync(b, 0, b.Length);
        }
        r.Close();
    }
    async Task<Dictionary<string, object>> Compile(string fqbn, string source, CancellationToken token)
    {
        // A GUID folder keeps builds apart; the sketch is sketch/sketch.ino because Arduino CLI
        // wants the main .ino named after its folder.
        var dir = Path.Combine(folder, "builds", Guid.NewGuid().ToString("N")); var sketch = Path.Combine(dir, "sketch"); var outDir = Path.Combine(dir, "out"); var log = new StringBuilder();
        Directory.CreateDirectory(sketch); Directory.CreateDirectory(outDir); File.WriteAllText(Path.Combine(sketch, "sketch.ino"), source);
        try
        {
            // The build has its own log, locked because stdout and stderr lines arrive on separate
            // threads.
            var code = await Cli("compile --fqbn \"" + fqbn + "\" --output-dir \"" + outDir + "\" \"" + sketch + "\"", token, s => { lock (log) log.AppendLine(s); });
            // Maps each output file name, such as sketch.ino.hex, to base64 content; this is read
            // before finally deletes the folder.
            return new Dictionary<string, object> { { "ok", code == 0 }, { "output", log.ToString() },
                { "files", Directory.GetFiles(outDir).ToDictionary(Path.GetFileName, f => Convert.ToBase64String(File.ReadAllBytes(f))) } };
        }
        finally { Directory.Delete(dir, true); }
    }

    // Ends setup work, the build service and any compile it runs.
    public void Dispose() { cancel?.Cancel(); service?.Cancel(); listener?.Close(); }
}
