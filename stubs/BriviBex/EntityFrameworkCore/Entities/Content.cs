// Stands in for the BriviBex CMS: its content entities.
using BriviBex.EntityFrameworkCore.Entities.Media;

namespace BriviBex.EntityFrameworkCore.Entities.Content;

/// <summary>
/// A page or item of a block.
/// </summary>
public sealed class CmsContent
{
    public long Id { get; set; }
    public long BlockId { get; set; }
    public long TemplateId { get; set; }
    public long? ParentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string NormalizedUrl { get; set; } = string.Empty;
    public int Order { get; set; }
    public bool Active { get; set; }
    public bool IsHome { get; set; }
    public bool AllowDelete { get; set; }
    public bool IncludeInSitemap { get; set; }
    public bool RedirectEnabled { get; set; }
    public string? RedirectUrl { get; set; }
    public int RedirectStatusCode { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public HashSet<CmsContentAttribute> Attributes { get; set; } = [];
}

/// <summary>
/// A typed value of a content; only the slot of the field's type is filled.
/// </summary>
public sealed class CmsContentAttribute
{
    public long Id { get; set; }
    public long ContentId { get; set; }
    public CmsContent? Content { get; set; }
    public long? TemplateFieldId { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string? StringValue { get; set; }
    public long? IntegerValue { get; set; }
    public decimal? DecimalValue { get; set; }
    public bool? BooleanValue { get; set; }
    public DateOnly? DateValue { get; set; }
    public TimeOnly? TimeValue { get; set; }
    public DateTimeOffset? DateTimeValue { get; set; }
    public string? JsonValue { get; set; }
    public HashSet<CmsMediaAsset> MediaAssets { get; set; } = [];
}

/// <summary>
/// Which templates may be created in a block, at the root or under a parent content.
/// </summary>
public sealed class CmsContentTemplateRule
{
    public long Id { get; set; }
    public long BlockId { get; set; }
    public long? ParentContentId { get; set; }
    public long TemplateId { get; set; }
    public int Order { get; set; }
    public bool IsDefault { get; set; }
}
