// Stands in for the BriviBex CMS: the slug generator the host hands to its modules.
using System.Text;
using AnyAscii;

namespace BriviBex.Abstractions;

/// <summary>
/// Turns names into URL and alias slugs.
/// </summary>
public interface IBriviBexSlugGenerator
{
    /// <summary>
    /// Generates a lower-case ASCII slug from any text.
    /// </summary>
    string GenerateSlug(string value);
}

/// <summary>
/// Transliterates to ASCII, lowercases and joins the runs of letters and digits with '-'.
/// </summary>
public sealed class BriviBexSlugGenerator : IBriviBexSlugGenerator
{
    /// <inheritdoc />
    public string GenerateSlug(string value)
    {
        var builder = new StringBuilder();
        foreach (var character in (value ?? string.Empty).Transliterate().ToLowerInvariant())
        {
            if (character is (>= 'a' and <= 'z') or (>= '0' and <= '9'))
            {
                builder.Append(character);
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        return builder.ToString().Trim('-');
    }
}
