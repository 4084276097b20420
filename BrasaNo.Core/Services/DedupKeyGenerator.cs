/*
 * Derives a deterministic 64-character lowercase hex SHA-256 key from a campaign, group and
 * content id, so repeating a triple repeats its key.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrasaNo.Core.Services;

public static class DedupKeyGenerator
{
    public static string Generate(long campaignId, long groupId, long contentId)
    {
        var raw = $"c{campaignId}:g{groupId}:t{contentId}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
