using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace ELTEVEX.RemoteSupport;

internal static class AssetVerifier
{
    public static string? ApprovedSha256()
    {
        try
        {
            foreach (var attr in Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (attr.Key == ProductInfo.ApprovedAssetHashMetadataKey && !string.IsNullOrWhiteSpace(attr.Value))
                {
                    return attr.Value.Trim().ToLowerInvariant();
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static bool LooksLikeSha256(string? s) =>
        s != null && s.Length == 64 && s.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;

    public static string? FindAsset(string? explicitDirectory)
    {
        var candidates = new List<string?>();

        if (!string.IsNullOrWhiteSpace(explicitDirectory))
        {
            candidates.Add(explicitDirectory);
        }

        candidates.Add(Path.Combine(AppContext.BaseDirectory, "assets"));
        candidates.Add(AppContext.BaseDirectory);

        foreach (var dir in candidates)
        {
            if (string.IsNullOrWhiteSpace(dir))
            {
                continue;
            }

            var path = Path.Combine(dir, ProductInfo.RustDeskAssetFileName);
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }
}
