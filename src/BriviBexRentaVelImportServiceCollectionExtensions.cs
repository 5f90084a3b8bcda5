using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BriviBex.Import.RentaVel;

/// <summary>
/// Registers ICB import services.
/// </summary>
public static class BriviBexRentaVelImportServiceCollectionExtensions
{
    /// <summary>
    /// Adds ICB import services to the service collection.
    /// </summary>
    public static IServiceCollection AddBriviBexRentaVelImport(
        this IServiceCollection services,
        Action<BriviBexRentaVelImportOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Options are registered even without a callback so the singleton lookup below always
        // resolves.
        services.Configure(configure ?? (_ => { }));
        services.AddHttpClient<RentaVelLegacyImporter>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(5);
            // Every request from the importer's client carries this user agent and accepts any
            // content type.
            client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("Mozilla", "5.0"));
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));
        });
        // AddHttpClient has already registered the importer as a typed client with the client
        // configured above, so this plain scoped registration only applies when none exists.
        services.TryAddScoped<RentaVelLegacyImporter>();
        services.AddSingleton<BriviBexRentaVelImportOperationStore>();
        // Exposes the options value directly so consumers can take it without IOptions.
        services.AddSingleton(serviceProvider => serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<BriviBexRentaVelImportOptions>>().Value);
        return services;
    }
}
