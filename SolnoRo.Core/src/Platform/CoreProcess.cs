using System.Text;

namespace SolnoRo.Core.Platform;

/// <summary>
/// One core process instance: keeps a ring buffer of its output and kills it
/// with its entire process tree.
/// </summary>
public sealed class CoreProcess
{
    private readonly string _exePath;
    private readonly string _workDir;
    private readonly object _lock = new();
    private readonly LinkedList<string> _tail = new();
    private System.Diagnostics.Process? _proc;

    public string Name { get; }
    public int? Pid { get; private set; }
    public int? ExitCode { get; private set; }

    public bool Running
    {
        get
        {
            lock (_lock)
            {
                try { return _proc is { HasExited: false }; }
                catch { return false; }
            }
        }
    }

    public CoreProcess(string name, string exePath, string workDir)
    {
        Name = name;
        _exePath = exePath;
        _workDir = workDir;
    }

    public void Start(string configPath)
    {
        if (!File.Exists(_exePath)) throw new FileNotFoundException(Path.GetFileName(_exePath) + " not found");
        Stop();
        KillStrays();
        var cfg = File.ReadAllText(configPath);
        var adapter = TunNameInConfig(cfg);
        if (adapter != null) WaitAdapterGone(adapter, TimeSpan.FromSeconds(10));
        lock (_lock)
        {
            _tail.Clear();
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = _exePath,
                Arguments = "run -c \"" + configPath + "\"",
                WorkingDirectory = _workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            psi.Environment["XRAY_LOCATION_ASSET"] = _workDir;
            var p = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };
            p.OutputDataReceived += (_, e) => Append(e.Data);
            p.ErrorDataReceived += (_, e) => Append(e.Data);
            p.Exited += (_, _) => { try { ExitCode = p.ExitCode; } catch { } };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            _proc = p;
            Pid = p.Id;
            ExitCode = null;
        }
    }

    public void Stop()
    {
        System.Diagnostics.Process? p;
        lock (_lock)
        {
            p = _proc;
            _proc = null;
        }
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
        }
        catch { }
        p.Dispose();
    }

    private static string? TunNameInConfig(string configJson)
    {
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(configJson);
            if (node?["inbounds"] is not System.Text.Json.Nodes.JsonArray inbounds) return null;
            foreach (var inbound in inbounds)
            {
                if ((string?)inbound?["protocol"] == "tun")
                    return (string?)inbound?["settings"]?["name"];
            }
        }
        catch { }
        return null;
    }

    /// <summary>Kill orphaned instances of the core executable left from a previous run.</summary>
    private void KillStrays()
    {
        System.Diagnostics.Process[] all;
        try
        {
            all = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_exePath));
        }
        catch
        {
            return;
        }
        foreach (var p in all)
        {
            try
            {
                if (string.Equals(p.MainModule?.FileName, _exePath, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(5000);
                }
            }
            catch { }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Wait until the tun adapter from the previous run is gone, or the timeout passes.
    /// </summary>
    private static void WaitAdapterGone(string adapter, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var gone = !System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Any(n => string.Equals(n.Name, adapter, StringComparison.OrdinalIgnoreCase));
                if (gone) return;
            }
            catch { return; }
            Thread.Sleep(250);
        }
    }

    private void Append(string? line)
    {
        if (line == null) return;
        lock (_lock)
        {
            _tail.AddLast(line);
            while (_tail.Count > 300) _tail.RemoveFirst();
        }
    }

    public string[] Tail()
    {
        lock (_lock) return _tail.ToArray();
    }
}
