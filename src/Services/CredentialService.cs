using System.Security.Cryptography;
using System.Text;

namespace TavoliAsztalPro.Services;

/// <summary>
/// A profilok jelszava nyugalmi állapotban: DPAPI (aktuális felhasználó), Base64-ként tárolva.
/// Az üres jelszó mindkét irányban üres marad.
/// </summary>
public static class CredentialService
{
    public static string Encrypt(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    public static string Decrypt(string encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return "";
        var data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(data);
    }
}
