using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// One program runs at a time: the program's sign-in callback listens on one fixed loopback port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelriVan.Tests.Harness;

/// <summary>A typed command the host answered with "error: ...".</summary>
public sealed class HostCommandException(string message) : Exception(message);

/// <summary>
/// One session of the program as a user meets it: the stand-in cloud service (stubs/CloudService) on a free
/// loopback port with its own data folder and seed, and the program started from MauiProgram through the host
/// stand-in (stubs/Host) as a process with its own data folder, TMPDIR, printer folder and service addresses.
/// Each typed command of the host has a method; it returns the command's output and throws
/// <see cref="HostCommandException"/> on "error: ...". Dispose stops both process trees and removes the folders.
/// </summary>
public sealed class AppSession : IDisposable
{
    public sealed class Options
    {
        /// <summary>Changes to the cloud's seed data (stubs/CloudService/seed.json) before it starts.</summary>
        public Action<JsonObject>? Seed;
        /// <summary>Cloud settings (CLOUD_LOGIN_EMAIL, CLOUD_LOGIN_REFUSE, CLOUD_UPDATES, CLOUD_MEDIA).</summary>
        public Dictionary<string, string> Cloud = new();
        /// <summary>More settings of the program's process (PELRIVAN_SERIAL_PORTS, ...).</summary>
        public Dictionary<string, string> Host = new();
        /// <summary>The program's command line.</summary>
        public string[] Args = [];
    }

    const int DefaultTimeout = 60000;
    public static readonly string RepoRoot = FindRoot();
    static readonly string Configuration =
        new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    readonly Options options;
    readonly List<string> log = new(), cloudLog = new();
    readonly StringBuilder errors = new();
    readonly Dictionary<string, string> tokens = new();
    Process? cloud, host;
    BlockingCollection<string> lines = new();

    /// <summary>The session's folder: data/ (PELRIVAN_DATA), tmp/, printer/, cloud/, home/.</summary>
    public string Root { get; }
    public string DataDir => Path.Combine(Root, "data");
    public string TmpDir => Path.Combine(Root, "tmp");
    public string PrinterDir => Path.Combine(Root, "printer");
    public string CloudDataDir => Path.Combine(Root, "cloud");
    /// <summary>The stand-in's store as it saves it after each change.</summary>
    public string CloudStoreFile => Path.Combine(CloudDataDir, "cloud.json");
    /// <summary>The program's own folder in the data folder (database TC.data, error.log).</summary>
    public string ProgramDir => Path.Combine(DataDir, "PelriVan");
    public string CloudUrl { get; }

    AppSession(Options options)
    {
        this.options = options;
        Root = Directory.CreateTempSubdirectory("pelrivan-test-").FullName;
        foreach (var dir in new[] { DataDir, TmpDir, PrinterDir, CloudDataDir, Path.Combine(Root, "home") })
            Directory.CreateDirectory(dir);
        CloudUrl = "http://127.0.0.1:" + FreePort();
    }

    /// <summary>Starts the cloud stand-in, then the program, and waits for the host's "ready".</summary>
    public static AppSession Start(Options? options = null)
    {
        var session = new AppSession(options ?? new Options());
        try
        {
            session.StartCloud();
            session.StartProgram();
        }
        catch
        {
            session.Dispose();
            throw;
        }
        return session;
    }

    void StartCloud()
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(RepoRoot, "stubs", "CloudService", "seed.json")), null,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
        options.Seed?.Invoke(seed);
        File.WriteAllText(Path.Combine(Root, "seed.json"), seed.ToJsonString());
        var env = new Dictionary<string, string>(options.Cloud)
        {
            ["CLOUD_DATA"] = CloudDataDir,
            ["CLOUD_SEED"] = Path.Combine(Root, "seed.json"),
        };
        cloud = Launch(Built("CloudService", "CloudService.dll"), ["--urls", CloudUrl], env, cloudLog, null);
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                http.GetAsync(CloudUrl + "/app/version.json").GetAwaiter().GetResult().Dispose();
                return;
            }
            catch (HttpRequestException) when (!cloud.HasExited && DateTime.UtcNow < until)
            {
                Thread.Sleep(200);
            }
            catch (HttpRequestException)
            {
                throw new InvalidOperationException("the cloud stand-in did not start:\n" + string.Join("\n", CloudLog));
            }
        }
    }

    void StartProgram()
    {
        lines = new BlockingCollection<string>();
        var env = new Dictionary<string, string>(options.Host)
        {
            ["PELRIVAN_DATA"] = DataDir,
            ["TMPDIR"] = TmpDir,
            ["HOME"] = Path.Combine(Root, "home"),
            ["PELRIVAN_PRINTER_DIR"] = PrinterDir,
            ["PELRIVAN_API_URL"] = CloudUrl + "/api/v1",
            ["PELRIVAN_AUTH_URL"] = CloudUrl + "/",
            ["PELRIVAN_UPDATE_URL"] = CloudUrl + "/app",
            ["PELRIVAN_MEDIA_URL"] = CloudUrl + "/content/ROMMedia/",
        };
        host = Launch(Built("Host", "PelriVan.Host.dll"), options.Args, env, log, lines);
        var output = Until(l => l == "ready" || l.StartsWith("error:"), DefaultTimeout, "ready");
        if (output[^1] != "ready") throw new InvalidOperationException("the program did not start:\n" + Tail());
    }

    /// <summary>Ends the program (quit) and starts it again on the same data folder and cloud.</summary>
    public void Restart()
    {
        StopProgram();
        StartProgram();
    }

    // ---- typed commands (see stubs/Host/Program.cs) ----

    public string Show() => Send("show");
    public string Click(string name) => Send("click " + Q(name));
    /// <summary>A menu bar item by path (File/New Patient), or a right-click menu item (element/item).</summary>
    public string Menu(string path) => Send("menu " + path);
    /// <summary>Types into an entry or editor (replacing its text); enter = then Enter (Completed).</summary>
    public string Type(string name, string text, bool enter = false) =>
        Send($"type {Q(name)} {Q(text.Replace("\n", "\\n") + (enter ? "\\n" : ""))}");
    public string Check(string name, bool? on = null) => Send($"check {Q(name)} {(on == null ? "" : on.Value ? "on" : "off")}");
    /// <summary>Picks an item of a picker or list by its text, a unique part of it, or its index.</summary>
    public string Pick(string name, string item) => Send($"pick {Q(name)} {Q(item)}");
    public string Tap(string name, double? x = null, double? y = null, bool right = false) =>
        Send($"tap {Q(name)}" + (x == null ? "" : FormattableString.Invariant($" {x} {y}")) + (right ? " right" : ""));
    /// <summary>A key press (KeyboardKeys name, or a digit / enter / esc) with modifiers ctrl, shift, alt, cmd.</summary>
    public string Key(string key, params string[] modifiers) => Send(string.Join(" ", ["key", key, .. modifiers]));
    /// <summary>Answers the open alert (yes/no or a button's text), prompt (the text) or action sheet (button or index).</summary>
    public string Answer(string text) => Send("answer " + text);
    /// <summary>Answers the open file, save or folder dialog with paths; none cancels it.</summary>
    public string PickFile(params string[] paths) => Send("pickfile " + string.Join("|", paths));
    public string Draw(string name, string png) => Send($"draw {Q(name)} {Q(png)}");
    /// <summary>A tap outside the shown popup.</summary>
    public string Outside() => Send("outside");
    public string Window(int? n = null) => Send("window" + (n == null ? "" : " " + n));
    public string Close() => Send("close");
    public string Wait(int ms) => Send("wait " + ms, ms + DefaultTimeout);
    /// <summary>Waits until a line of `show` contains the text.</summary>
    public string WaitFor(string text, int ms = 15000) => Send($"waitfor \"{text}\" {ms}", ms + DefaultTimeout);

    /// <summary>Shows again and again until the output satisfies the test; returns that output.</summary>
    public string ShowUntil(Func<string, bool> seen, int ms = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (true)
        {
            string shown = Show();
            if (seen(shown)) return shown;
            if (DateTime.UtcNow > until) throw new TimeoutException($"not shown after {ms} ms:\n{shown}");
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Signs in at the gate through the browser stand-in; waits until the gate is gone, the menus work and the
    /// program's busy spinner has stopped (its start after sign-in is done). Returns that `show`.
    /// </summary>
    public string SignIn()
    {
        ShowUntil(s => Element(s, "Sign in")?.Contains("enabled=yes visible=yes") == true);
        Click("Sign in");
        WaitFor("menu: File/Exit enabled=yes", 30000);
        return ShowUntil(s => !s.Split('\n').Any(l => l.Contains(" type=ActivityIndicator ") && l.EndsWith("visible=yes")), 30000);
    }

    /// <summary>Sends one command; returns its output lines (not the echo nor the "ok").</summary>
    public string Send(string command, int timeoutMs = DefaultTimeout)
    {
        var (ok, output) = Try(command, timeoutMs);
        if (!ok) throw new HostCommandException($"{command} -> {output.Split('\n')[^1]}\n{Tail()}");
        return output;
    }

    /// <summary>Sends one command; returns whether it ended in "ok", and its output with the "error: ..." line.</summary>
    public (bool Ok, string Output) Try(string command, int timeoutMs = DefaultTimeout)
    {
        if (host == null || host.HasExited) throw new InvalidOperationException("the program has ended:\n" + Tail());
        host.StandardInput.WriteLine(command);
        host.StandardInput.Flush();
        var output = Until(l => l == "ok" || l.StartsWith("error:"), timeoutMs, command)
            .Where(l => l != "> " + command).ToList();
        bool ok = output[^1] == "ok";
        if (ok) output.RemoveAt(output.Count - 1);
        return (ok, string.Join("\n", output));
    }

    /// <summary>Waits until some output line of the program (printed at any time) contains the text.</summary>
    public string WaitForLine(string text, int ms = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until)
        {
            if (Log.FirstOrDefault(l => l.Contains(text)) is { } line) return line;
            Thread.Sleep(100);
        }
        throw new TimeoutException($"no line with \"{text}\" after {ms} ms:\n{Tail()}");
    }

    /// <summary>The `el:` line of an element in a `show` output, by name or by text; null when there is none.</summary>
    public static string? Element(string shown, string nameOrText) =>
        shown.Split('\n').FirstOrDefault(l => l.StartsWith("el: ") && (l.StartsWith($"el: name={nameOrText} ") || l.Contains($" text=\"{nameOrText}\"")));

    /// <summary>The `item:` lines of a list or picker in a `show` output.</summary>
    public static string[] Items(string shown, string name) =>
        shown.Split('\n').Where(l => l.StartsWith($"item: name={name} ")).ToArray();

    // ---- what the program and the cloud hold ----

    /// <summary>Every line the program printed so far.</summary>
    public string[] Log { get { lock (log) return log.ToArray(); } }
    /// <summary>The program's error log (error.log in its data folder); "" when it wrote none.</summary>
    public string ErrorLog => File.Exists(Path.Combine(ProgramDir, "error.log")) ? File.ReadAllText(Path.Combine(ProgramDir, "error.log")) : "";
    public string[] CloudLog { get { lock (cloudLog) return cloudLog.ToArray(); } }

    /// <summary>The requests the cloud stand-in answered, as "GET /api/v1/Settings 200" (query left out).</summary>
    public string[] CloudRequests => CloudLog.Where(l => l.Contains("Request finished ")).Select(l =>
    {
        var w = l[(l.IndexOf("Request finished ") + 17)..].Split(' ');
        return $"{w[1]} {new Uri(w[2]).AbsolutePath} {w[4]}";
    }).ToArray();

    /// <summary>The cloud stand-in's store (cloud.json), as it saved it last.</summary>
    public JsonObject CloudStore() => JsonNode.Parse(File.ReadAllText(CloudStoreFile))!.AsObject();

    /// <summary>Calls the cloud API (path under /api/v1/) as a stored user; returns the body (throws unless 2xx).</summary>
    public string CloudApi(HttpMethod method, string path, string? json = null,
        string email = "doctor@clinic.example", string password = "Doctor#2024")
    {
        if (!tokens.TryGetValue(email, out var token))
        {
            using var login = http.PostAsync(CloudUrl + "/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["username"] = email, ["password"] = password,
            })).GetAwaiter().GetResult();
            string body = login.EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
            tokens[email] = token = JsonNode.Parse(body)!["access_token"]!.GetValue<string>();
        }
        using var request = new HttpRequestMessage(method, CloudUrl + "/api/v1/" + path.TrimStart('/'));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = http.SendAsync(request).GetAwaiter().GetResult();
        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{method} {path} -> {(int)response.StatusCode} {text}");
        return text;
    }

    // ---- processes ----

    public void Dispose()
    {
        StopProgram();
        Kill(cloud);
        cloud = null;
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    void StopProgram()
    {
        if (host == null) return;
        try
        {
            if (!host.HasExited)
            {
                host.StandardInput.WriteLine("quit");
                host.StandardInput.Close();
                host.WaitForExit(10000);
            }
        }
        catch (IOException) { }
        Kill(host);
        host = null;
    }

    /// <summary>Stops or resumes the cloud stand-in, so that requests sent meanwhile wait for it.</summary>
    public void PauseCloud(bool pause) => Process.Start("kill", [pause ? "-STOP" : "-CONT", cloud!.Id.ToString()]).WaitForExit();

    static void Kill(Process? process)
    {
        if (process == null) return;
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        process.WaitForExit(10000);
        process.Dispose();
    }

    Process Launch(string dll, string[] args, Dictionary<string, string> env, List<string> output, BlockingCollection<string>? queue)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Root,
            RedirectStandardInput = queue != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add(dll);
        foreach (var a in args) info.ArgumentList.Add(a);
        foreach (var (key, value) in env) info.Environment[key] = value;
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) { queue?.CompleteAdding(); return; }
            lock (output) output.Add(e.Data);
            queue?.Add(e.Data);
        };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Reads program lines until one satisfies the test (it is the last one returned).</summary>
    List<string> Until(Func<string, bool> last, int timeoutMs, string what)
    {
        var taken = new List<string>();
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) throw new TimeoutException($"{what}: no answer after {timeoutMs} ms\n{Tail()}");
            if (lines.TryTake(out var line, left))
            {
                taken.Add(line);
                if (last(line)) return taken;
            }
            else if (lines.IsCompleted)
                throw new InvalidOperationException($"{what}: the program ended\n{Tail()}");
        }
    }

    /// <summary>The last lines of the program's output and its error output, for failure messages.</summary>
    string Tail()
    {
        string err;
        lock (errors) err = errors.ToString();
        return string.Join("\n", Log.TakeLast(40)) + (err == "" ? "" : "\nstderr:\n" + err[Math.Max(0, err.Length - 4000)..]);
    }

    static string Q(string s) => "\"" + s + "\"";

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Opens the program's encrypted local database (its key is in the host's secure storage).</summary>
    public Microsoft.Data.Sqlite.SqliteConnection OpenLocalDb()
    {
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3mc());
        string key = JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, "securestorage.json")))!["tc_local_db_key"]!.GetValue<string>();
        var db = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = "file:" + Path.Combine(ProgramDir, "TC.data") + "?cipher=sqlcipher&legacy=4",
            Password = key,
            Pooling = false,
        }.ToString());
        db.Open();
        return db;
    }

    static string Built(string project, string dll)
    {
        string path = Path.Combine(RepoRoot, "stubs", project, "bin", Configuration, "net10.0", dll);
        return File.Exists(path) ? path : throw new FileNotFoundException($"{project} is not built ({path})");
    }

    static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "PelriVan.sln"))) return dir.FullName;
        throw new DirectoryNotFoundException("PelriVan.sln not found above " + AppContext.BaseDirectory);
    }
}
