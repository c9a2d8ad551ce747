using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CyraRel.Tests;

/// <summary>
/// Runs CyraRel as its own process, as a user starts it: a temporary data folder, a free port on 127.0.0.1.
/// </summary>
public sealed class ServerProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Continuations run asynchronously, so a waiter does not resume on the output-reading thread
    /// inside OnOutput.
    /// </summary>
    private readonly TaskCompletionSource _listening = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly bool _ownsDataDir;

    public string DataDir { get; }
    public int Port { get; }
    public HttpClient Client { get; }

    /// <param name="dataDir">The data folder of an earlier run to start on again; else a new one, deleted at the end.</param>
    public ServerProcess(string arguments = "", Action<ServerProcess>? prepare = null, int? port = null, string? dataDir = null)
    {
        // Only a folder created here is deleted in Dispose.
        _ownsDataDir = dataDir == null;
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("cyrarel-test-").FullName;
        Port = port ?? FreePort();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
        // Runs before the process starts, with DataDir, Port and Client already set, so files it
        // writes are read at startup.
        prepare?.Invoke(this);

        var startInfo = new ProcessStartInfo("dotnet", $"CyraRel.dll {arguments}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["CYVETOR_dataDir"] = DataDir,
                ["CYVETOR_web__host__hostName"] = "127.0.0.1",
                ["CYVETOR_web__host__portNumber"] = Port.ToString()
            }
        };
        _process = new Process { StartInfo = startInfo };
        _process.OutputDataReceived += (_, e) => OnOutput(e.Data);
        _process.ErrorDataReceived += (_, e) => OnOutput(e.Data);
        _process.Start();
        // Both streams are read line by line into OnOutput from here on.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output
    {
        get
        {
            lock (_output)
            {
                return _output.ToString();
            }
        }
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Waits until the server says where it listens.
    /// </summary>
    public async Task WaitUntilListeningAsync()
    {
        var exited = _process.WaitForExitAsync();
        // Whichever comes first: the listening line, the process exiting, or 90 seconds. The
        // output goes into the failure message.
        var first = await Task.WhenAny(_listening.Task, exited, Task.Delay(TimeSpan.FromSeconds(90)));
        Assert.True(first == _listening.Task, "The server did not start:\n" + Output);
    }

    /// <summary>
    /// Waits until the process ends by itself, and gives its exit code.
    /// </summary>
    public async Task<int> WaitForExitAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await _process.WaitForExitAsync(timeout.Token);
        // The wait without a timeout also waits until the redirected output has been handled.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>
    /// Stops the server as Ctrl+C does, and gives its exit code.
    /// </summary>
    public Task<int> StopAsync()
    {
        // Sends SIGINT through kill, so this works only where a kill command exists.
        Process.Start("kill", $"-INT {_process.Id}").WaitForExit();
        return WaitForExitAsync();
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            // Kills the whole tree, so a process started by the dotnet host does not outlive the
            // test.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }

        _process.Dispose();
        Client.Dispose();
        if (_ownsDataDir)
        {
            Directory.Delete(DataDir, recursive: true);
        }
    }

    private void OnOutput(string? line)
    {
        // A null line marks the end of the stream.
        if (line == null)
        {
            return;
        }

        lock (_output)
        {
            _output.AppendLine(line);
        }

        if (line.Contains("Listening on:"))
        {
            _listening.TrySetResult();
        }
    }
}
