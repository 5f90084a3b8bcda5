namespace BriviBex.Import.RentaVel;

/// <summary>
/// Describes one import run requested by the host.
/// </summary>
public sealed class BriviBexRentaVelImportRequest
{
    /// <summary>
    /// Gets or sets the MariaDB connection string for the legacy ICB database; blank takes the default.
    /// </summary>
    public string? ConnectionString { get; set; }

    /// <summary>
    /// Gets or sets the legacy site base URL used to download media; blank takes the default.
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Gets or sets the local files/htm root of the legacy site; blank takes the default.
    /// </summary>
    public string? LocalFilesRoot { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether only counts are collected and nothing is written.
    /// </summary>
    public bool DryRun { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether files and images are imported.
    /// </summary>
    public bool ImportMedia { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether /content/cms/files/ links are replaced by new media URLs.
    /// </summary>
    public bool ReplaceInlineFileLinks { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of media files to import, or null for no limit.
    /// </summary>
    public int? MaxMediaDownloads { get; set; }
}
