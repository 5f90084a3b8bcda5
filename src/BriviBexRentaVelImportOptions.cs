namespace BriviBex.Import.RentaVel;

/// <summary>
/// Configures web import behavior.
/// </summary>
public sealed class BriviBexRentaVelImportOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether only administrators can run the import UI.
    /// </summary>
    public bool RequireDeveloperOrAdministrator { get; set; } = true;

    /// <summary>
    /// Gets or sets the default MariaDB connection string for the legacy ICB database.
    /// </summary>
    public string? DefaultConnectionString { get; set; }

    /// <summary>
    /// Gets or sets the default legacy site base URL.
    /// </summary>
    public string? DefaultBaseUrl { get; set; }

    /// <summary>
    /// Gets or sets the default local files/htm root.
    /// </summary>
    public string? DefaultLocalFilesRoot { get; set; }
}
