/*
 * Gives each test its own pair of databases and its own folders. CreateAsync builds a service
 * provider the way the example program does, with a SQLite file and media folder under a new temp
 * directory, then creates a MariaDB database with a unique name and loads the sample script and
 * the test's SQL into it. Tests then start imports through Store and poll Current via RunAsync,
 * WaitAsync or ImportAsync, and inspect the CMS through fresh contexts from Db. DisposeAsync tears
 * everything down in a fixed order: provider, SQLite pools, legacy database, temp folder.
 */
using System.Text.Json;
using BriviBex.EntityFrameworkCore;
using BriviBex.EntityFrameworkCore.Entities.Media;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;

namespace BriviBex.Import.RentaVel.Tests;

/// <summary>
/// One test's world: its own legacy MariaDB database (stubs/rentavel-legacy.sql plus the test's
/// rows) and a host with a fresh SQLite file and media folder, joined to the module the way the
/// example program joins it.
/// </summary>
public sealed class ImportHost : IAsyncDisposable
{
    /// <summary>
    /// This holds no database name. CreateAsync and DisposeAsync use it as is to create and drop
    /// databases, and ConnectionString appends this host's own database to it.
    /// </summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("RENTAVEL_TEST_MARIADB")
        ?? "Server=127.0.0.1;User ID=rentavel;Password=rentavel";

    /// <summary>
    /// Points at the legacy-site folder copied next to the test binaries. Tests use it as
    /// LocalFilesRoot and as the document root of the HTTP server.
    /// </summary>
    public static readonly string SampleSite = Path.Combine(AppContext.BaseDirectory, "legacy-site");

    /// <summary>
    /// The GUID in the name keeps every host's legacy database separate, so concurrent tests never
    /// see each other's rows.
    /// </summary>
    private readonly string _database = $"rentavel_test_{Guid.NewGuid():N}";
    private readonly ServiceProvider _services;

    /// <summary>
    /// Field and property initializers, including Folder, run before this body, so
    /// CmsConnectionString and MediaRoot already point into the temp folder here.
    /// </summary>
    private ImportHost(Action<BriviBexRentaVelImportOptions>? configure)
    {
        var services = new ServiceCollection();
        services.AddBriviBex(CmsConnectionString, MediaRoot);
        services.AddBriviBexRentaVelImport(configure);
        _services = services.BuildServiceProvider();
        using var db = Db();
        // The CMS schema exists before any import runs; the context is disposed when the
        // constructor returns.
        db.Database.EnsureCreated();
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("rentavel-test-").FullName;

    public string MediaRoot => Path.Combine(Folder, "media");

    public string ConnectionString => $"{Server};Database={_database}";

    public BriviBexRentaVelImportOperationStore Store => _services.GetRequiredService<BriviBexRentaVelImportOperationStore>();

    private string CmsConnectionString => $"Data Source={Path.Combine(Folder, "cms.db")}";

    /// <summary>
    /// The host and its SQLite schema come first, then one batch creates the legacy database,
    /// switches to it, runs the sample script and then the test's SQL. With the default empty sql,
    /// only the sample data is loaded.
    /// </summary>
    public static async Task<ImportHost> CreateAsync(string sql = "", Action<BriviBexRentaVelImportOptions>? configure = null)
    {
        var host = new ImportHost(configure);
        await using var connection = new MySqlConnection(Server);
        await connection.OpenAsync();
        var script = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "rentavel-legacy.sql"));
        await using var command = new MySqlCommand(
            $"CREATE DATABASE `{host._database}` CHARACTER SET utf8mb4; USE `{host._database}`;\n{script}\n{sql}",
            connection);
        await command.ExecuteNonQueryAsync();
        return host;
    }

    /// <summary>
    /// The request starts out pointed at this host's legacy database; change may overwrite that or
    /// set any other field.
    /// </summary>
    public BriviBexRentaVelImportRequest Request(Action<BriviBexRentaVelImportRequest>? change = null)
    {
        var request = new BriviBexRentaVelImportRequest { ConnectionString = ConnectionString };
        change?.Invoke(request);
        return request;
    }

    /// <summary>
    /// Starts the import and polls Current until it is no longer running, with a time limit.
    /// </summary>
    public Task<BriviBexRentaVelImportOperation> RunAsync(BriviBexRentaVelImportRequest request)
    {
        Store.Start(request);
        return WaitAsync();
    }

    /// <summary>
    /// This requires an operation to have been started, because Current is dereferenced without a
    /// check. It polls every 50 ms, and the Assert turns a run longer than two minutes into a test
    /// failure instead of a hang.
    /// </summary>
    public async Task<BriviBexRentaVelImportOperation> WaitAsync()
    {
        var operation = Store.Current!;
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (operation.Status == "running")
        {
            Assert.True(DateTime.UtcNow < deadline, "the import did not end in time");
            await Task.Delay(50);
            operation = Store.Current!;
        }

        return operation;
    }

    public async Task<BriviBexRentaVelImportResult> ImportAsync(BriviBexRentaVelImportRequest request)
    {
        var operation = await RunAsync(request);
        // The operation's Error becomes the assertion message, so a failed import shows its cause
        // in the test output.
        Assert.True(operation.Status == "completed", operation.Error);
        return operation.Result!;
    }

    /// <summary>
    /// Each call opens a new context on the SQLite file, bypassing the provider. Callers own and
    /// dispose it, and it sees everything saved so far.
    /// </summary>
    public BriviBexDbContext Db() => new(new DbContextOptionsBuilder<BriviBexDbContext>().UseSqlite(CmsConnectionString).Options);

    /// <summary>
    /// Media assets keyed by the legacy id the importer wrote into their metadata.
    /// </summary>
    public static async Task<Dictionary<long, CmsMediaAsset>> MediaByLegacyIdAsync(BriviBexDbContext db)
    {
        // Every asset must carry a numeric legacyId in its MetadataJson. A missing property makes
        // GetProperty throw, and two assets with the same id make ToDictionary throw.
        var assets = await db.MediaAssets.ToListAsync();
        return assets.ToDictionary(asset => JsonDocument.Parse(asset.MetadataJson!).RootElement.GetProperty("legacyId").GetInt64());
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        // Pooled SQLite connections keep cms.db open, so they are cleared before the folder is
        // deleted below.
        SqliteConnection.ClearAllPools();
        await using (var connection = new MySqlConnection(Server))
        {
            await connection.OpenAsync();
            await using var command = new MySqlCommand($"DROP DATABASE IF EXISTS `{_database}`", connection);
            await command.ExecuteNonQueryAsync();
        }

        Directory.Delete(Folder, recursive: true);
    }
}
