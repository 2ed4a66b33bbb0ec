using SolnoRo.Core.Net;
using SolnoRo.Core.Platform;

namespace SolnoRo.Tests;

/// <summary>The service's core runner, driving the core stand-in.</summary>
public class CoreProcessTests
{
    [Fact]
    public async Task Runs_the_core_keeps_its_output_and_stops_it()
    {
        var coreDir = Path.Combine(AppContext.BaseDirectory, "core");
        var core = new CoreProcess("xray", Path.Combine(coreDir, "xray.exe"), coreDir);
        var port = LocalPorts.Pick(20808);
        var config = Path.Combine(Path.GetTempPath(), $"solnoro-core-{Guid.NewGuid()}.json");
        await File.WriteAllTextAsync(config,
            $$"""{"log":{"loglevel":"info"},"inbounds":[{"listen":"127.0.0.1","port":{{port}},"protocol":"socks"}],"outbounds":[{"protocol":"freedom"}]}""");

        core.Start(config);
        Assert.True(core.Running);
        Assert.True(await LocalPorts.WaitListeningAsync(port, TimeSpan.FromSeconds(15), default));
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!core.Tail().Any(l => l.Contains("V2Ray 4.")) && DateTime.UtcNow < until) await Task.Delay(100);
        Assert.Contains(core.Tail(), l => l.Contains("V2Ray 4."));

        var pid = core.Pid!.Value;
        core.Stop();
        Assert.False(core.Running);
        Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(pid));
        Assert.Throws<FileNotFoundException>(() => new CoreProcess("xray", "/nonexistent/xray.exe", "/").Start(config));
    }
}
