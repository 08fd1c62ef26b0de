/*
 * Protects and restores strings with Windows DPAPI under the current user's account, and decrypts
 * plugin packages with AES. ProtectString encodes text as UTF-8, passes it through
 * CryptProtectData and returns Base64. UnprotectString undoes those steps in reverse order. Both
 * copy the managed bytes into an unmanaged input blob, read the output blob that the API
 * allocates, and free each blob its own way. CryptoBox is separate: it hashes the plugin code into
 * an AES-256 key and decrypts the package's Base64 ciphertext in CBC mode.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MidaNex;

internal static class DpapiBox
{
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;

        /// <summary>
        /// Copies the unmanaged bytes into a new array; a zero length yields an empty array without
        /// reading the pointer.
        /// </summary>
        public byte[] ToArray()
        {
            var output = new byte[cbData];
            if (cbData > 0)
                Marshal.Copy(pbData, output, 0, cbData);
            return output;
        }

        /// <summary>
        /// Output memory allocated by crypt32 must be released with LocalFree; clearing the fields
        /// makes a second call do nothing.
        /// </summary>
        public void Free()
        {
            if (pbData != IntPtr.Zero)
            {
                LocalFree(pbData);
                pbData = IntPtr.Zero;
                cbData = 0;
            }
        }
    }

    /// <summary>
    /// Owns input memory allocated with AllocHGlobal, so it is released with FreeHGlobal rather
    /// than LocalFree.
    /// </summary>
    private sealed class DataBlob : IDisposable
    {
        public DATA_BLOB Blob;

        public DataBlob(byte[] data)
        {
            Blob.cbData = data.Length;
            Blob.pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, Blob.pbData, data.Length);
        }

        public void Dispose()
        {
            if (Blob.pbData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Blob.pbData);
                Blob.pbData = IntPtr.Zero;
                Blob.cbData = 0;
            }
        }
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr, nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, string ppszDataDescr, nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    public static string ProtectString(string text)
    {
        var payload = Encoding.UTF8.GetBytes(text);
        var protectedBytes = CryptProtect(payload);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string UnprotectString(string protectedText)
    {
        var cipher = Convert.FromBase64String(protectedText);
        var plainBytes = CryptUnprotect(cipher);
        return Encoding.UTF8.GetString(plainBytes);
    }

    private static byte[] CryptProtect(byte[] input)
    {
        var inBlob = new DataBlob(input);
        var outBlob = new DATA_BLOB();
        try
        {
            // Uses a null description, no entropy, no prompt and flags 0. A false return throws,
            // and the finally block still frees both blobs.
            if (!CryptProtectData(ref inBlob.Blob, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref outBlob))
                throw new InvalidOperationException("DPAPI 加密失败。");

            // The bytes are copied out before the finally block frees the API-owned buffer.
            return outBlob.ToArray();
        }
        finally
        {
            inBlob.Dispose();
            outBlob.Free();
        }
    }

    private static byte[] CryptUnprotect(byte[] input)
    {
        var inBlob = new DataBlob(input);
        var outBlob = new DATA_BLOB();
        try
        {
            // Uses the same settings as the protect call, with no entropy, so output from
            // CryptProtect under the same user account can be read back.
            if (!CryptUnprotectData(ref inBlob.Blob, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref outBlob))
                throw new InvalidOperationException("DPAPI 解密失败。");

            return outBlob.ToArray();
        }
        finally
        {
            inBlob.Dispose();
            outBlob.Free();
        }
    }
}

internal static class CryptoBox
{
    public static string Decrypt(PluginPackage package, string pluginCode)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        // SHA-256 yields 32 bytes, so this is an AES-256 key, and the same plugin code always
        // gives the same key.
        aes.Key = DeriveKey(pluginCode);
        // package.Iv must decode to 16 bytes, the AES block size, or setting the IV throws.
        aes.IV = Convert.FromBase64String(package.Iv);
        aes.Mode = System.Security.Cryptography.CipherMode.CBC;
        aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

        var cipherBytes = Convert.FromBase64String(package.CipherText);
        using var decryptor = aes.CreateDecryptor();
        // The ciphertext length must be a multiple of 16 bytes; PKCS7 padding is checked and
        // removed here.
        var plain = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] DeriveKey(string pluginCode)
    {
        // Hashes the UTF-8 bytes of a fixed prefix followed by the plugin code.
        return System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("MIDANEX-20260701|" + pluginCode));
    }
}
