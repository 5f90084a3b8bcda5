/*
 * Keeps one process-wide import operation record, runs the import in the background and lets
 * callers poll its state. Start installs a fresh running record under the lock, then launches
 * RunAsync. RunAsync resolves the importer from a new DI scope, routes its progress reports into
 * UpdateProgress, and finally replaces the record with a completed or failed copy. Every read and
 * write of _current goes through _sync, and each change builds a new record with `with` instead of
 * mutating it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BriviBex.Import.RentaVel;

/// <summary>
/// Stores one async import operation for the current process.
/// </summary>
public sealed class BriviBexRentaVelImportOperationStore
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly object _sync = new();
    /// <summary>
    /// Null until the first Start; later Start calls replace a finished record, so only the latest
    /// operation is kept.
    /// </summary>
    private BriviBexRentaVelImportOperation? _current;

    /// <summary>
    /// Creates a store for import operations.
    /// </summary>
    public BriviBexRentaVelImportOperationStore(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Gets current operation state.
    /// </summary>
    public BriviBexRentaVelImportOperation? Current
    {
        get { lock (_sync) return _current; }
    }

    /// <summary>
    /// Starts an async import operation.
    /// </summary>
    public BriviBexRentaVelImportOperation Start(BriviBexRentaVelImportRequest request)
    {
        lock (_sync)
        {
            // Only a running operation blocks a new start; completed or failed records are simply
            // overwritten.
            if (_current?.Status == "running")
            {
                throw new InvalidOperationException("Импорт уже выполняется.");
            }

            _current = new BriviBexRentaVelImportOperation(
                Guid.NewGuid().ToString("N"),
                "running",
                0,
                "Готовим импорт",
                DateTimeOffset.UtcNow,
                null,
                null,
                null,
                Array.Empty<string>());
        }

        // The task is not awaited; RunAsync catches its own exceptions and records them as a
        // failed state.
        _ = Task.Run(() => RunAsync(request));
        // Re-reads under the lock, so the returned state may already include an early progress
        // report.
        return Current!;
    }

    /// <summary>
    /// Runs import in background scope.
    /// </summary>
    private async Task RunAsync(BriviBexRentaVelImportRequest request)
    {
        try
        {
            // A new scope is needed because this store is a singleton while the importer is
            // resolved as a scoped service.
            using var scope = _scopeFactory.CreateScope();
            var importer = scope.ServiceProvider.GetRequiredService<RentaVelLegacyImporter>();
            var progress = new Progress<BriviBexRentaVelImportProgress>(UpdateProgress);
            var result = await importer.ImportAsync(request, progress, CancellationToken.None);
            lock (_sync)
            {
                // Start assigns _current before launching this run, so it is non-null here.
                _current = _current! with
                {
                    Status = "completed",
                    Progress = 100,
                    Message = request.DryRun ? "Проверка импорта завершена" : "Импорт завершен",
                    CompletedAt = DateTimeOffset.UtcNow,
                    Result = result
                };
            }
        }
        catch (Exception exception)
        {
            lock (_sync)
            {
                // The last reported progress value is kept, and the full exception text is
                // appended to the logs without the 250-entry trim.
                _current = _current! with
                {
                    Status = "failed",
                    Message = "Импорт завершился с ошибкой",
                    CompletedAt = DateTimeOffset.UtcNow,
                    Error = exception.Message,
                    Logs = _current.Logs.Concat(new[] { exception.ToString() }).ToArray()
                };
            }
        }
    }

    /// <summary>
    /// Updates current operation progress.
    /// </summary>
    private void UpdateProgress(BriviBexRentaVelImportProgress progress)
    {
        lock (_sync)
        {
            // Reports from Progress<T> arrive on the thread pool and may come after the run has
            // ended; those must not overwrite the final state.
            if (_current?.Status != "running")
            {
                return;
            }

            var logs = _current.Logs;
            if (!string.IsNullOrWhiteSpace(progress.Detail))
            {
                logs = logs.Concat(new[] { progress.Detail }).ToArray();
            }

            // Clamping to 0–99 leaves 100 to the completion step. Logs keep only the newest 250
            // entries, so 251 entries drop the oldest one.
            _current = _current with
            {
                Progress = Math.Clamp(progress.Progress, 0, 99),
                Message = progress.Message,
                Logs = logs.Count > 250 ? logs.Skip(logs.Count - 250).ToArray() : logs
            };
        }
    }
}
