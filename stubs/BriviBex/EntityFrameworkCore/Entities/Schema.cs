// Stands in for the BriviBex CMS: its schema entities (views, templates, sections, fields).
namespace BriviBex.EntityFrameworkCore.Entities.Schema;

/// <summary>
/// Kinds of template field and setting values.
/// </summary>
public enum CmsFieldType
{
    String,
    Html,
    Integer,
    Decimal,
    Boolean,
    Date,
    DateTime,
    Image,
    Images,
    File,
    Files
}

/// <summary>
/// A page view (Razor view) that templates render with.
/// </summary>
public sealed class CmsView
{
    public long Id { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// A content template with its sections and fields.
/// </summary>
public sealed class CmsTemplate
{
    public long Id { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long? ViewId { get; set; }
    public bool AllowChildren { get; set; }
    public bool SeoEnabled { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public HashSet<CmsTemplateSection> Sections { get; set; } = [];
    public HashSet<CmsTemplateField> Fields { get; set; } = [];
}

/// <summary>
/// A group of fields in a template's editor.
/// </summary>
public sealed class CmsTemplateSection
{
    public long Id { get; set; }
    public long TemplateId { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
}

/// <summary>
/// A typed field of a template.
/// </summary>
public sealed class CmsTemplateField
{
    public long Id { get; set; }
    public long TemplateId { get; set; }
    public long SectionId { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public CmsFieldType Type { get; set; }
    public bool Required { get; set; }
    public int Order { get; set; }
    public string? SettingsJson { get; set; }
}
