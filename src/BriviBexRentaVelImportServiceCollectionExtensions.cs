using Microsoft.Extensions.DependencyInjection;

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
        // AddHttpClient registers the importer itself as a typed client, so it gets the client
        // configured above; a later plain registration would hand it the unconfigured default one.
        services.AddSingleton<BriviBexRentaVelImportOperationStore>();
        // Exposes the options value directly so consumers can take it without IOptions.
        services.AddSingleton(serviceProvider => serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<BriviBexRentaVelImportOptions>>().Value);
        return services;
    }
}
