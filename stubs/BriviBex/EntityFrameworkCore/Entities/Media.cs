// Stands in for the BriviBex CMS: its media entity.
namespace BriviBex.EntityFrameworkCore.Entities.Media;

/// <summary>
/// A stored file, bound to a content or to a content attribute.
/// </summary>
public sealed class CmsMediaAsset
{
    public long Id { get; set; }
    public long? ContentId { get; set; }
    public long? ContentAttributeId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long Size { get; set; }
    public string StorageKey { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? Alt { get; set; }
    public decimal? FocalX { get; set; }
    public decimal? FocalY { get; set; }
    public string? MetadataJson { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
