using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>Keeps secrets, such as the proxy password, encrypted for the current user.</summary>
    public static class Security
    {
        public static string EncryptString(SecureString input)
        {
            byte[] data = Encoding.Unicode.GetBytes(ToInsecureString(input));
            return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        public static SecureString DecryptString(string encryptedData)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), null, DataProtectionScope.CurrentUser);
            return ToSecureString(Encoding.Unicode.GetString(data));
        }

        public static SecureString ToSecureString(string input)
        {
            var secure = new SecureString();
            foreach (char c in input) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input)
        {
            IntPtr pointer = Marshal.SecureStringToBSTR(input);
            try
            {
                return Marshal.PtrToStringBSTR(pointer);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(pointer);
            }
        }
    }
}
