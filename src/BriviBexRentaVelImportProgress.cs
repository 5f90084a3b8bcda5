namespace BriviBex.Import.RentaVel;

/// <summary>
/// Describes one progress report of a running import: percent, message and an optional log line.
/// </summary>
public sealed record BriviBexRentaVelImportProgress(int Progress, string Message, string? Detail = null);
