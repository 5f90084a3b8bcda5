// Stands in for the BriviBex CMS: the URL normalizer the host hands to its modules.
namespace BriviBex.Abstractions;

/// <summary>
/// Brings content paths to the one form used for lookups.
/// </summary>
public interface IBriviBexUrlNormalizer
{
    /// <summary>
    /// Normalizes a path: trimmed, lower-case, one leading '/', no trailing '/' except for the root.
    /// </summary>
    string NormalizePath(string path);
}

/// <summary>
/// Default path normalizer: "about", "/About/" and "/about" all become "/about".
/// </summary>
public sealed class BriviBexUrlNormalizer : IBriviBexUrlNormalizer
{
    /// <inheritdoc />
    public string NormalizePath(string path)
    {
        return "/" + (path ?? string.Empty).Trim().ToLowerInvariant().Trim('/');
    }
}
