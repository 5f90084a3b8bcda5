namespace BriviBex.Import.RentaVel;

/// <summary>
/// Describes the state of one async import operation: "running", "completed" or "failed".
/// </summary>
public sealed record BriviBexRentaVelImportOperation(
    string Id,
    string Status,
    int Progress,
    string Message,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    BriviBexRentaVelImportResult? Result,
    string? Error,
    IReadOnlyList<string> Logs);
