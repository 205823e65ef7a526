using System.Security.Cryptography;
using System.Text;

namespace WellaZa.Core;

/// <summary>
/// Encrypts secrets for the current Windows user (DPAPI). A protected value carries a prefix, so
/// plaintext left by older builds can be told apart. Throws off Windows.
/// </summary>
public static class SecretProtector
{
    private const string Prefix = "dpapi:";

    public static bool IsProtected(string value) => value.StartsWith(Prefix, StringComparison.Ordinal);

    public static string Protect(string plaintext) =>
        Prefix + Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser));

    public static string Unprotect(string value) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(value[Prefix.Length..]), null, DataProtectionScope.CurrentUser));
}
