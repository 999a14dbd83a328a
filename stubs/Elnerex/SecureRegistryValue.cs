// Stand-in for the maker's shared library (Elnerex): only the members O365Comm calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Elnerex.IO.Utilities
{
    /// <summary>
    /// Encodes values for the registry: protected for the current user with DPAPI and the given
    /// entropy, then written as Base64.
    /// </summary>
    public static class SecureRegistryValue
    {
        public static string EncodeSecureMmRegistryValue(this string value, string entropy)
        {
            if (value == null)
            {
                return null;
            }

            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(entropy ?? string.Empty),
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string DecodeSecureMmRegistryValue(this string value, string entropy)
        {
            if (value == null)
            {
                return null;
            }

            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), Encoding.UTF8.GetBytes(entropy ?? string.Empty),
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
