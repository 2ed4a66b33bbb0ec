// Stand-in for the Windows proxy settings (WinINet), which don't exist here: it keeps in memory
// what the engine enables and restores.
using SolnoRo.Core.Platform;

namespace SolnoRo.Stubs;

public sealed class MemoryProxy : ISystemProxy
{
    public (string Host, int HttpPort, int SocksPort)? Current { get; private set; }
    public int Restores { get; private set; }

    public void Enable(string host, int httpPort, int socksPort) => Current = (host, httpPort, socksPort);

    public void Restore()
    {
        Current = null;
        Restores++;
    }

    public bool IsOurProxyActive() => Current is not null;
}
