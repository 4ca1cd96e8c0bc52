/*
 * Wraps DPAPI for strings. EncryptString exposes the SecureString briefly through
 * ToInsecureString, encrypts its UTF-16 bytes and returns Base64. DecryptString undoes each step
 * and rebuilds a SecureString with ToSecureString.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace application
{
    /// <summary>
    /// Keeps the saved password encrypted with DPAPI for the current Windows user, so the settings
    /// file alone does not reveal it.
    /// </summary>
    public static class SecureConfig
    {
        public static string EncryptString(SecureString input) {
            byte[] encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        public static SecureString DecryptString(string encryptedData) {
            // Throws FormatException on text that is not Base64, and CryptographicException when
            // the data was encrypted by another Windows user or is damaged.
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), null, DataProtectionScope.CurrentUser);
            return ToSecureString(Encoding.Unicode.GetString(decrypted));
        }

        public static SecureString ToSecureString(string input) {
            var secure = new SecureString();
            foreach (char c in input) {
                secure.AppendChar(c);
            }
            // Read-only, so callers cannot append to or change the returned string.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ToInsecureString(SecureString input) {
            IntPtr bstr = Marshal.SecureStringToBSTR(input);
            try {
                return Marshal.PtrToStringBSTR(bstr);
            }
            finally {
                // Zeroes the unmanaged copy even if reading it throws.
                Marshal.ZeroFreeBSTR(bstr);
            }
        }
    }
}
