using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Reads a secret setting. A set protected value wins: on Windows it is Base64 of bytes protected
/// with DPAPI for the local machine, elsewhere Base64 of the UTF-8 text, as ledger.key is kept.
/// Unset, the plain value is returned.
/// </summary>
internal static class HostSecret
{
    public static string Read(string protectedValue, string plainValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue)) return plainValue;
        var bytes = Convert.FromBase64String(protectedValue);
        return Encoding.UTF8.GetString(OperatingSystem.IsWindows() ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine) : bytes);
    }
}
