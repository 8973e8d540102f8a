/*
 * Wraps the Windows DPAPI calls in crypt32 so saved passwords can be stored as Base64 text.
 * Protect copies the UTF-8 bytes into unmanaged memory, encrypts them with no extra entropy and
 * default flags, which ties the result to the current Windows user, and Base64-encodes it;
 * Unprotect reverses those steps.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JalleLin;
internal static class Dpapi {
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, ref Blob output);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, ref Blob output);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    public static string Protect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var data = Encoding.UTF8.GetBytes(value);
        var input = new Blob { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
        Marshal.Copy(data, 0, input.pbData, data.Length);
        var output = new Blob();
        try
        {
            // Protect throws when encryption fails, but Unprotect returns an empty string instead,
            // so its callers must treat an empty result as failure.
            if (!CryptProtectData(ref input, "jalleLin", nint.Zero, nint.Zero, nint.Zero, 0, ref output)) throw new InvalidOperationException("Windows DPAPI không khả dụng.");
            var cipher = new byte[output.cbData];
            Marshal.Copy(output.pbData, cipher, 0, output.cbData);
            return Convert.ToBase64String(cipher);
        }
        finally { Marshal.FreeHGlobal(input.pbData); if (output.pbData != nint.Zero) LocalFree(output.pbData); }
    }
    public static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Text that is not valid Base64 throws here, before the empty-string fallback is reached.
        var data = Convert.FromBase64String(value);
        var input = new Blob { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
        Marshal.Copy(data, 0, input.pbData, data.Length);
        var output = new Blob();
        try
        {
            if (!CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 0, ref output)) return "";
            var plain = new byte[output.cbData];
            Marshal.Copy(output.pbData, plain, 0, output.cbData);
            return Encoding.UTF8.GetString(plain);
        }
        finally { Marshal.FreeHGlobal(input.pbData); if (output.pbData != nint.Zero) LocalFree(output.pbData); }
    }
    /// <summary>
    /// Field order and types match the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    private struct Blob { public int cbData; public nint pbData; }
}
