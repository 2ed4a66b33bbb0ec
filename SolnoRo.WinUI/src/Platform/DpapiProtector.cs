using System.Security.Cryptography;
using SolnoRo.Core.Platform;

namespace SolnoRo.WinUI.Platform;

/// <summary>DPAPI текущего пользователя Windows.</summary>
public sealed class DpapiProtector : IDataProtector
{
    public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] cipher) => ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
}
