namespace SolnoRo.Core.Platform;

/// Data protection without encryption — for tests and tools where DPAPI is not available.
public sealed class PlainDataProtector : IDataProtector
{
    public byte[] Protect(byte[] plain) => plain;
    public byte[] Unprotect(byte[] cipher) => cipher;
}
