namespace Renvevik.Content;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// One hash of a content folder's files, which the client and a realm compare: the lowercase hex
/// SHA-256 of every JSON file's relative path and text, in ordinal path order.
/// </summary>
public static class ContentHash
{
    public static string Compute(string contentRoot)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (path, text) in ContentLoader.ReadTexts(contentRoot))
        {
            sha.AppendData(Encoding.UTF8.GetBytes(path + "\0" + text + "\0"));
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }
}
