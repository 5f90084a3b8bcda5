namespace BriviBex.Import.RentaVel;

/// <summary>
/// Describes import result that can be shown after preview and full import.
/// </summary>
public sealed class BriviBexRentaVelImportResult
{
    /// <summary>
    /// Gets or sets a value indicating whether write operations were skipped.
    /// </summary>
    public bool DryRun { get; set; }

    /// <summary>
    /// Gets warnings collected during import.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Gets or sets the number of source views.
    /// </summary>
    public int SourceViews { get; set; }

    /// <summary>
    /// Gets or sets the number of source content blocks.
    /// </summary>
    public int SourceBlocks { get; set; }

    /// <summary>
    /// Gets or sets the number of source templates.
    /// </summary>
    public int SourceTemplates { get; set; }

    /// <summary>
    /// Gets or sets the number of source form fields.
    /// </summary>
    public int SourceFields { get; set; }

    /// <summary>
    /// Gets or sets the number of source content rows.
    /// </summary>
    public int SourceContents { get; set; }

    /// <summary>
    /// Gets or sets the number of source settings.
    /// </summary>
    public int SourceSettings { get; set; }

    /// <summary>
    /// Gets or sets the number of source media files.
    /// </summary>
    public int SourceMedia { get; set; }

    /// <summary>
    /// Gets or sets the number of created page templates.
    /// </summary>
    public int CreatedViews { get; set; }

    /// <summary>
    /// Gets or sets the number of created page fragments.
    /// </summary>
    public int CreatedBlocks { get; set; }

    /// <summary>
    /// Gets or sets the number of created BriviBex templates.
    /// </summary>
    public int CreatedTemplates { get; set; }

    /// <summary>
    /// Gets or sets the number of created content sections.
    /// </summary>
    public int CreatedFields { get; set; }

    /// <summary>
    /// Gets or sets the number of imported page contents.
    /// </summary>
    public int CreatedContents { get; set; }

    /// <summary>
    /// Gets or sets the number of imported settings.
    /// </summary>
    public int CreatedSettings { get; set; }

    /// <summary>
    /// Gets or sets the number of imported media files.
    /// </summary>
    public int ImportedMedia { get; set; }

    /// <summary>
    /// Gets or sets the number of rewritten media links.
    /// </summary>
    public int RewrittenLinks { get; set; }
}
