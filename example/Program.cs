// Example host: does the BriviBex CMS's part and no more. It registers the host (stub SQLite
// database and media folder) and the import module, creates the CMS schema, starts the import and
// polls the operation. Every request field and option is set as "--Name value" on the command line,
// e.g. --ConnectionString "Server=127.0.0.1;..." --DryRun true --ImportMedia true
// --LocalFilesRoot stubs/legacy-site; --CmsDatabase and --MediaRoot choose the host's files.
using BriviBex.EntityFrameworkCore;
using BriviBex.Import.RentaVel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
var services = new ServiceCollection();
services.AddBriviBex($"Data Source={configuration["CmsDatabase"] ?? "brivibex-cms.db"}", configuration["MediaRoot"] ?? "brivibex-media");
services.AddBriviBexRentaVelImport(options => configuration.Bind(options));
await using var provider = services.BuildServiceProvider();
using (var scope = provider.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<BriviBexDbContext>().Database.EnsureCreated();
}

var store = provider.GetRequiredService<BriviBexRentaVelImportOperationStore>();
var operation = store.Start(configuration.Get<BriviBexRentaVelImportRequest>() ?? new BriviBexRentaVelImportRequest());
string? shownMessage = null;
var shownLogs = 0;
while (true)
{
    var running = operation.Status == "running";
    if (operation.Message != shownMessage)
    {
        Console.WriteLine($"[{operation.Progress,3}%] {operation.Message}");
        shownMessage = operation.Message;
    }

    foreach (var line in operation.Logs.Skip(shownLogs))
    {
        Console.WriteLine($"       {line}");
    }

    shownLogs = operation.Logs.Count;
    if (!running)
    {
        break;
    }

    await Task.Delay(100);
    operation = store.Current!;
}

Console.WriteLine($"Status: {operation.Status}");
if (operation.Result is { } result)
{
    foreach (var property in typeof(BriviBexRentaVelImportResult).GetProperties().Where(property => property.PropertyType != typeof(List<string>)))
    {
        Console.WriteLine($"{property.Name}: {property.GetValue(result)}");
    }

    foreach (var warning in result.Warnings)
    {
        Console.WriteLine($"Warning: {warning}");
    }
}

if (operation.Error is not null)
{
    Console.WriteLine($"Error: {operation.Error}");
}

return operation.Status == "failed" ? 1 : 0;
