using System.Security.Cryptography;
using System.Text;

namespace SELVOTEC.Core.Utilities;

/// <summary>
/// SHA-256 fingerprints in Base64, as recorded in diffs.
/// </summary>
public static class HashUtility
{
    public static string ComputeFileSha256Base64(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToBase64String(SHA256.HashData(stream));
    }

    /// <summary>
    /// Hashes the text's UTF-8 bytes.
    /// </summary>
    public static string ComputeSha256Base64(string text)
    {
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
    }
}
