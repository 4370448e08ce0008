using System.Buffers;
using System.Security.Cryptography;
using System.Text;

namespace Fenvodor.Contracts;

/// <summary>
/// The platform's form of a stored secret: the lowercase hex SHA-256 of its UTF-8 bytes. Subscription keys
/// are random and long, so a fast hash serves on every call.
/// </summary>
public static class SecretHash
{
    /// <summary>The lowercase hex SHA-256 of <paramref name="value"/>'s UTF-8 bytes.</summary>
    public static string Sha256Hex(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Whether <paramref name="presented"/> hashes to <paramref name="storedHash"/>, compared in constant time;
    /// a null on either side is false.
    /// </summary>
    public static bool Verify(string? presented, string? storedHash)
    {
        if (presented is null || storedHash is null)
        {
            return false;
        }

        Span<byte> stored = stackalloc byte[SHA256.HashSizeInBytes];
        if (storedHash.Length != 2 * SHA256.HashSizeInBytes
            || Convert.FromHexString(storedHash, stored, out _, out _) != OperationStatus.Done)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(presented)), stored);
    }
}
