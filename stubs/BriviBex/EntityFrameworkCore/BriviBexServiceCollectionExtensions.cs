// Stands in for the BriviBex CMS: how the host registers its database and services.
using BriviBex.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BriviBex.EntityFrameworkCore;

/// <summary>
/// Registers the host's database and the services it hands to modules.
/// </summary>
public static class BriviBexServiceCollectionExtensions
{
    /// <summary>
    /// Adds the CMS database on SQLite, the slug generator, the URL normalizer and a file storage
    /// under mediaRoot whose URLs start with publicPrefix.
    /// </summary>
    public static IServiceCollection AddBriviBex(this IServiceCollection services, string cmsConnectionString, string mediaRoot, string publicPrefix = "/media")
    {
        services.AddDbContext<BriviBexDbContext>(options => options.UseSqlite(cmsConnectionString));
        services.AddSingleton<IBriviBexSlugGenerator, BriviBexSlugGenerator>();
        services.AddSingleton<IBriviBexUrlNormalizer, BriviBexUrlNormalizer>();
        services.AddSingleton<IBriviBexStorage>(new BriviBexFileSystemStorage(mediaRoot, publicPrefix));
        return services;
    }
}
