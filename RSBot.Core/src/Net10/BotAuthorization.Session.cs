/*
 * Keeps a remembered licence session for the next start: the counterpart of LoadRememberedSession,
 * protected for the current user with the same entropy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RSBot.Core;

public static partial class BotAuthorization
{
    private static void SaveRememberedSession(AuthResponse response)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new RememberedSession
        {
            Username = response.Username,
            RefreshToken = response.RefreshToken,
            AccessToken = response.AccessToken,
            AccessExpiresAtUtc = response.AccessExpiresAtUtc,
            AccessCachedAtUtc = DateTime.UtcNow,
            DeviceId = response.DeviceId
        }, JsonOptions);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RememberedSessionPath)!);
            File.WriteAllBytes(RememberedSessionPath,
                ProtectedData.Protect(plaintext, Encoding.UTF8.GetBytes("TELNETRA-rensaLio-R5"), DataProtectionScope.CurrentUser));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
