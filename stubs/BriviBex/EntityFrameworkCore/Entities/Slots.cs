// Stands in for the BriviBex CMS: its block entity.
namespace BriviBex.EntityFrameworkCore.Entities.Slots;

/// <summary>
/// A block (site section) that holds contents.
/// </summary>
public sealed class CmsBlock
{
    public long Id { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Order { get; set; }
    public long? DefaultParentContentId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
