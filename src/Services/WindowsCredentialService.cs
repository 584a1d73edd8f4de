/*
 * Writes a domain-password credential for a Remote Desktop target into the Windows Credential
 * Manager through CredWriteW. The managed CREDENTIAL struct is filled in, its password blob lives
 * in unmanaged memory only for the call, and the native result comes back as a boolean.
 */
using System.Runtime.InteropServices;

namespace TavoliAsztalPro.Services;

/// <summary>
/// Windows Hitelesítőadat-kezelő (advapi32 CredWrite): a Remote Desktop kliens a
/// "TERMSRV/&lt;szerver&gt;" célnév alatt keresi a belépési adatokat. Csak Windows alatt működik.
/// </summary>
public static class WindowsCredentialService
{
    private const int CRED_TYPE_DOMAIN_PASSWORD = 2;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Sequential layout with Unicode strings matches the native CREDENTIALW, so the fields must
    /// stay in this order, and strings are marshalled as wide-character pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    public static bool StoreRdpCredential(string server, int port, string userName, string password)
    {
        // For server "srv", port 3389 gives "TERMSRV/srv" and port 3390 gives "TERMSRV/srv:3390".
        var target = "TERMSRV/" + server + (port != 3389 ? ":" + port : "");
        var blob = Marshal.StringToCoTaskMemUni(password);
        try
        {
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_DOMAIN_PASSWORD,
                TargetName = target,
                CredentialBlob = blob,
                CredentialBlobSize = password.Length * 2,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = userName,
            };
            // SetLastError lets a false result be explained with Marshal.GetLastWin32Error.
            return CredWrite(ref cred, 0);
        }
        finally
        {
            Marshal.FreeCoTaskMem(blob);
        }
    }
}
