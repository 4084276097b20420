using System.Security.Cryptography;
using System.Text;

namespace BrasaNo.Core.Licensing;

/// <summary>
/// Protege dados em disco usando DPAPI no escopo do usuário atual.
/// Dados cifrados só podem ser lidos pelo mesmo usuário do Windows.
/// </summary>
public static class DpapiProtection
{
    /// <summary>
    /// CurrentUser scope with no extra entropy, so any process running as the same user can decrypt
    /// the result.
    /// </summary>
    public static byte[] Protect(string plainText)
    {
        var data = Encoding.UTF8.GetBytes(plainText);
        return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// Returns null instead of throwing for undecryptable input. Only CryptographicException is
    /// caught.
    /// </summary>
    public static string? Unprotect(byte[] protectedData)
    {
        try
        {
            var data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (CryptographicException)
        {
            return null; // Dados corrompidos ou de outro usuário/máquina
        }
    }
}
