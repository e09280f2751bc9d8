/*
 * Launches a built program of the repository through dotnet, finding its assembly path in the test
 * assembly's AssemblyMetadata entry keyed by the program's name. A long-running service gets
 * --urls for its bind address and port and counts as ready once GET /api/health gives any
 * response; a one-off command runs to completion and returns its exit code with stdout and stderr
 * joined. The given environment entries are applied over a default Warning log level, and Dispose
 * kills the service's process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

/// <summary>
/// Runs a built program of this repository (the ledger service or the relay stand-in) as its own
/// process, the way the README starts it.
/// </summary>
public sealed class Service : IDisposable
{
    readonly Process process;
    public readonly string Url;

    /// <summary>
    /// Uses a free port on loopback.
    /// </summary>
    public Service(string program, Dictionary<string, string> env, params string[] args) : this(program, env, FreePort(), "127.0.0.1", args) { }

    /// <summary>Listens on bind:port; Url reaches that port over loopback.</summary>
    public Service(string program, Dictionary<string, string> env, int port, string bind, string[] args)
    {
        // Url is always loopback, even when bind is 0.0.0.0.
        Url = $"http://127.0.0.1:{port}";
        process = Process.Start(Start(program, env, [.. args, "--urls", $"http://{bind}:{port}"]));
        using var http = new HttpClient();
        // Polls up to 300 times, 100 ms apart (about 30 seconds); any HTTP response counts as
        // ready, even an error status.
        for (var i = 0; i < 300; i++)
        {
            // A child that exits during startup is reported with its exit code rather than waiting
            // out the loop.
            if (process.HasExited) throw new InvalidOperationException($"{program} exited with {process.ExitCode}");
            try { http.GetAsync(Url + "/api/health").Result.Dispose(); return; } catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new TimeoutException(program);
    }

    public static (int ExitCode, string Output) Run(string program, Dictionary<string, string> env, params string[] args)
    {
        var start = Start(program, env, args);
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start);
        // Standard output is read in the background while standard error is read here, so neither
        // pipe can fill and block the child.
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    static ProcessStartInfo Start(string program, Dictionary<string, string> env, string[] args)
    {
        // Single throws when the program has no metadata entry or more than one.
        var dll = typeof(Service).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == program).Value;
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { dll } };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Set before the loop so a caller's env can override it.
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        foreach (var (name, value) in env) start.Environment[name] = value;
        return start;
    }

    public static int FreePort()
    {
        // Port 0 makes the system choose a free port; disposing the listener releases it for the
        // child to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("ledger-test-").FullName;

    /// <summary>
    /// Kill(true) ends the whole tree, and WaitForExit ensures it is gone before the process object
    /// is released.
    /// </summary>
    public void Dispose() { process.Kill(true); process.WaitForExit(); process.Dispose(); }
}
