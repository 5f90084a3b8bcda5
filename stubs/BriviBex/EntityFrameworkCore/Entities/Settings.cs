// Stands in for the BriviBex CMS: its settings entities.
using BriviBex.EntityFrameworkCore.Entities.Schema;

namespace BriviBex.EntityFrameworkCore.Entities.Settings;

/// <summary>
/// A group of site settings.
/// </summary>
public sealed class CmsSettingGroup
{
    public long Id { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public HashSet<CmsSetting> Settings { get; set; } = [];
}

/// <summary>
/// A typed site setting whose value is stored as JSON.
/// </summary>
public sealed class CmsSetting
{
    public long Id { get; set; }
    public long GroupId { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public CmsFieldType Type { get; set; }
    public bool Required { get; set; }
    public int Order { get; set; }
    public string? ValueJson { get; set; }
}
