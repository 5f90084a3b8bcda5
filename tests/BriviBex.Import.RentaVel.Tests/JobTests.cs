/*
 * Runs the RentaVel import end to end, with each test creating its own ImportHost and disposing it
 * through await using. Tests start runs through the host's store and assert on the returned
 * operation and result, then read the SQLite CMS directly to check views, templates, contents,
 * rules, settings and media. The sample data yields fixed counts that recur across tests: 7
 * contents, 6 media files with legacy ids 3 to 8, and 5 settings. One test serves the sample site
 * over a local HttpListener to cover downloads.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BriviBex.EntityFrameworkCore.Entities.Schema;
using Microsoft.EntityFrameworkCore;

namespace BriviBex.Import.RentaVel.Tests;

/// <summary>
/// One test for each job in shared/jobs.md, run on the sample site of stubs/rentavel-legacy.sql.
/// </summary>
public sealed class JobTests
{
    [Fact]
    public async Task Registration_takes_the_defaults_for_blank_request_fields()
    {
        // host is null until CreateAsync returns, so the options callback below can read
        // host.ConnectionString only if it runs after that.
        ImportHost host = null!;
        host = await ImportHost.CreateAsync(configure: options =>
        {
            options.DefaultConnectionString = host.ConnectionString;
            options.DefaultLocalFilesRoot = ImportHost.SampleSite;
        });
        await using (host)
        {
            // A whitespace ConnectionString and an empty LocalFilesRoot must fall back to the
            // configured defaults. Getting 7 contents and 6 media with no warnings shows both
            // defaults were used.
            var result = await host.ImportAsync(new BriviBexRentaVelImportRequest { ConnectionString = " ", LocalFilesRoot = "", ImportMedia = true });

            Assert.Equal((7, 6), (result.CreatedContents, result.ImportedMedia));
            Assert.Empty(result.Warnings);
        }
    }

    [Fact]
    public async Task Dry_run_counts_the_source_and_writes_nothing()
    {
        await using var host = await ImportHost.CreateAsync();

        var operation = await host.RunAsync(host.Request(request => request.DryRun = true));

        Assert.Equal(("completed", 100, "Проверка импорта завершена"), (operation.Status, operation.Progress, operation.Message));
        // After a short wait, Current must still be the very same instance, so the store does not
        // replace or rebuild the operation once it has ended.
        await Task.Delay(100);
        Assert.Same(operation, host.Store.Current);
        var result = operation.Result!;
        Assert.True(result.DryRun);
        Assert.Equal((2, 2, 4, 11, 7, 5, 6), (result.SourceViews, result.SourceBlocks, result.SourceTemplates, result.SourceFields, result.SourceContents, result.SourceSettings, result.SourceMedia));
        // The created tuple differs from the source tuple in fields (12 against 11) and media (5
        // against 6), so the two sets of counts are reported separately.
        Assert.Equal((2, 2, 4, 12, 7, 5, 5), (result.CreatedViews, result.CreatedBlocks, result.CreatedTemplates, result.CreatedFields, result.CreatedContents, result.CreatedSettings, result.ImportedMedia));
        Assert.Equal(["Это dry run: данные в BriviBex не менялись."], result.Warnings);
        await using var db = host.Db();
        // None of the CMS tables may hold a row after a dry run.
        Assert.False(await db.Views.AnyAsync() || await db.Blocks.AnyAsync() || await db.Templates.AnyAsync() ||
                     await db.Contents.AnyAsync() || await db.SettingGroups.AnyAsync() || await db.MediaAssets.AnyAsync());
    }

    [Fact]
    public async Task Import_creates_structure_content_and_settings_once()
    {
        await using var host = await ImportHost.CreateAsync();

        var result = await host.ImportAsync(host.Request());

        // ImportMedia is left false here, so no media is imported while the rest of the structure
        // is.
        Assert.Equal((2, 2, 4, 12, 7, 5, 0), (result.CreatedViews, result.CreatedBlocks, result.CreatedTemplates, result.CreatedFields, result.CreatedContents, result.CreatedSettings, result.ImportedMedia));
        await using (var db = host.Db())
        {
            var views = await db.Views.ToDictionaryAsync(view => view.Alias);
            var templates = await db.Templates.Include(template => template.Fields).Include(template => template.Sections).ToDictionaryAsync(template => template.Alias);
            var product = templates["product"];
            Assert.Equal((views["catalog"].Id, true, false), (product.ViewId!.Value, product.SeoEnabled, product.AllowChildren));
            // Fields are sorted by alias so the comparison does not depend on HashSet order; each
            // legacy field kind must map to the CmsFieldType shown.
            Assert.Equal(
                [("content_available", CmsFieldType.Boolean), ("content_files", CmsFieldType.Files), ("content_photo", CmsFieldType.Images), ("content_price", CmsFieldType.Decimal), ("content_stock", CmsFieldType.Integer), ("content_text", CmsFieldType.Html)],
                product.Fields.OrderBy(field => field.Alias).Select(field => (field.Alias, field.Type)));
            Assert.Equal(["katalog", "media", "osnovnoe"], product.Sections.Select(section => section.Alias).Order());
            Assert.Equal([10, 20, 30], product.Sections.Select(section => section.Order).Order());
            // The photo field must be linked to the media section's id, not just to any section of
            // the template.
            Assert.Equal(product.Sections.Single(section => section.Alias == "media").Id, product.Fields.Single(field => field.Alias == "content_photo").SectionId);

            // Keying by NormalizedUrl also checks that no two contents share a URL, since
            // ToDictionaryAsync throws on a duplicate key.
            var contents = await db.Contents.Include(content => content.Attributes).ToDictionaryAsync(content => content.NormalizedUrl);
            Assert.Equal([contents["/"]], contents.Values.Where(content => content.IsHome));
            Assert.Equal(contents["/about"].Id, contents["/about/team"].ParentId);
            Assert.Equal(contents["/catalog"].Id, contents["/catalog/helmet"].ParentId);
            var redirect = contents["/contacts-old"];
            Assert.Equal((true, "/about", 301), (redirect.RedirectEnabled, redirect.RedirectUrl, redirect.RedirectStatusCode));
            // A page without a redirect keeps RedirectEnabled false and a null URL, yet its status
            // code is still 302.
            Assert.Equal((false, null, 302), (contents["/about"].RedirectEnabled, contents["/about"].RedirectUrl, contents["/about"].RedirectStatusCode));
            var home = contents["/"].Attributes.ToDictionary(attribute => attribute.Alias);
            Assert.Equal(("Прокат велосипедов", "Велосипеды напрокат в центре города"), (home["seoTitle"].StringValue, home["seoDescription"].StringValue));
            // SEO values are stored as attributes that have no template field behind them.
            Assert.Null(home["seoTitle"].TemplateFieldId);
            Assert.Equal(new DateOnly(2020, 5, 1), home["content_date"].DateValue);
            var bike = contents["/catalog/city-bike"].Attributes.ToDictionary(attribute => attribute.Alias);
            Assert.Equal((990.5m, 3L, true), (bike["content_price"].DecimalValue, bike["content_stock"].IntegerValue, bike["content_available"].BooleanValue));
            // Typed attributes, unlike the SEO ones, are linked to the template field with the
            // same alias.
            Assert.Equal(product.Fields.Single(field => field.Alias == "content_price").Id, bike["content_price"].TemplateFieldId);
            Assert.Contains("Лёгкий городской велосипед", bike["content_text"].StringValue);

            var blocks = await db.Blocks.ToDictionaryAsync(block => block.Alias);
            Assert.Equal((null, contents["/catalog"].Id), (blocks["pages"].DefaultParentContentId, blocks["catalog"].DefaultParentContentId));
            // Rules are projected to an anonymous type so that Assert.Contains below compares them
            // by value. Anonymous types with the same property names, types and order in one
            // assembly share a type with value equality.
            var rules = await db.ContentTemplateRules.Select(rule => new { rule.BlockId, rule.ParentContentId, rule.TemplateId, rule.IsDefault }).ToListAsync();
            Assert.Contains(new { BlockId = blocks["pages"].Id, ParentContentId = (long?)null, TemplateId = templates["page"].Id, IsDefault = true }, rules);
            Assert.Contains(new { BlockId = blocks["catalog"].Id, ParentContentId = (long?)null, TemplateId = templates["catalog"].Id, IsDefault = true }, rules);
            Assert.Contains(new { BlockId = blocks["pages"].Id, ParentContentId = (long?)contents["/about"].Id, TemplateId = templates["subpage"].Id, IsDefault = true }, rules);
            Assert.Contains(new { BlockId = blocks["catalog"].Id, ParentContentId = (long?)contents["/catalog"].Id, TemplateId = templates["product"].Id, IsDefault = true }, rules);

            var groups = await db.SettingGroups.Include(group => group.Settings).ToDictionaryAsync(group => group.Alias);
            Assert.Equal(["oformlenie", "osnovnye"], groups.Keys.Order());
            var settings = groups["osnovnye"].Settings.ToDictionary(setting => setting.Alias);
            Assert.Equal((CmsFieldType.String, "ВелоПрокат"), (settings["site-name"].Type, JsonSerializer.Deserialize<string>(settings["site-name"].ValueJson!)));
            // The boolean setting is stored as the raw JSON literal, while the string setting
            // above is a JSON string that must be deserialized.
            Assert.Equal((CmsFieldType.Boolean, "true"), (settings["show-banner"].Type, settings["show-banner"].ValueJson));
            Assert.Equal(CmsFieldType.Image, groups["oformlenie"].Settings.Single(setting => setting.Alias == "logo").Type);
        }

        // A second run over the same legacy data must create nothing new.
        var second = await host.ImportAsync(host.Request());

        Assert.Equal((0, 0, 0, 0, 0, 0), (second.CreatedViews, second.CreatedBlocks, second.CreatedTemplates, second.CreatedFields, second.CreatedContents, second.CreatedSettings));
        await using (var db = host.Db())
        {
            // The totals still equal what the first run made (for example, 7 contents and 12
            // fields), so the re-run neither duplicated nor deleted rows.
            Assert.Equal((2, 4, 8, 12, 7, 22, 6, 2, 5), (await db.Blocks.CountAsync(), await db.Templates.CountAsync(), await db.TemplateSections.CountAsync(),
                await db.TemplateFields.CountAsync(), await db.Contents.CountAsync(), await db.ContentAttributes.CountAsync(),
                await db.ContentTemplateRules.CountAsync(), await db.SettingGroups.CountAsync(), await db.Settings.CountAsync()));
        }
    }

    [Fact]
    public async Task Media_from_a_local_copy_is_stored_and_bound()
    {
        await using var host = await ImportHost.CreateAsync();

        var result = await host.ImportAsync(host.Request(request => { request.ImportMedia = true; request.LocalFilesRoot = ImportHost.SampleSite; }));

        Assert.Equal(6, result.ImportedMedia);
        Assert.Empty(result.Warnings);
        await using var db = host.Db();
        var assets = await ImportHost.MediaByLegacyIdAsync(db);
        foreach (var (legacyId, asset) in assets)
        {
            // Single requires exactly one file named after each legacy id. The stored copy must
            // then match it byte for byte and in size.
            var source = Directory.GetFiles(Path.Combine(ImportHost.SampleSite, "content", "cms", "files"), $"{legacyId}.*").Single();
            Assert.Equal(await File.ReadAllBytesAsync(source), await File.ReadAllBytesAsync(Path.Combine(host.MediaRoot, asset.StorageKey)));
            Assert.Equal(new FileInfo(source).Length, asset.Size);
        }

        var home = await db.Contents.SingleAsync(content => content.NormalizedUrl == "/");
        // Asset 3 is bound to the home content itself rather than to one of its attributes.
        Assert.Equal(("Прайс-лист.pdf", "application/pdf", home.Id, null), (assets[3].FileName, assets[3].ContentType, assets[3].ContentId, assets[3].ContentAttributeId));
        var bike = await db.Contents.Include(content => content.Attributes).ThenInclude(attribute => attribute.MediaAssets).SingleAsync(content => content.NormalizedUrl == "/catalog/city-bike");
        var photo = bike.Attributes.Single(attribute => attribute.Alias == "content_photo");
        Assert.Equal([assets[7].Id, assets[8].Id], photo.MediaAssets.Select(asset => asset.Id).Order());
        // The JSON array must list the URLs of assets 7 and 8 in that order, while the asset ids
        // above are compared after sorting.
        Assert.Equal([assets[7].Url, assets[8].Url], JsonDocument.Parse(photo.JsonValue!).RootElement.EnumerateArray().Select(item => item.GetProperty("url").GetString()));
        Assert.Equal(bike.Attributes.Single(attribute => attribute.Alias == "content_files").Id, assets[6].ContentAttributeId);
        var logo = await db.Settings.SingleAsync(setting => setting.Alias == "logo");
        // The logo setting's value is a JSON array whose first item carries the stored asset's
        // URL.
        Assert.Equal(assets[5].Url, JsonDocument.Parse(logo.ValueJson!).RootElement[0].GetProperty("url").GetString());
    }

    [Fact]
    public async Task Media_over_http_is_downloaded_and_failures_become_warnings()
    {
        // The extra image row with legacy id 9 has no file on the sample site, so its download
        // must fail.
        await using var host = await ImportHost.CreateAsync("INSERT INTO images VALUES (9, 12, 'jpg', 'Нет файла', 3, 'content_photo');");
        // Binding a TcpListener to port 0 yields a free port, which is released again so the
        // HttpListener below can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(baseUrl + "/");
        server.Start();
        var userAgents = new ConcurrentBag<string?>();
        // This background loop serves files from the sample site by URL path and answers 404 for
        // anything else. It records each request's User-Agent and runs until the listener is no
        // longer listening.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                userAgents.Add(context.Request.UserAgent);
                var path = Path.Combine(ImportHost.SampleSite, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        });

        var result = await host.ImportAsync(host.Request(request => { request.ImportMedia = true; request.BaseUrl = baseUrl + "/"; }));

        Assert.Equal(6, result.ImportedMedia);
        // The failed download for id 9 becomes a warning, not an error, and the run still
        // completes.
        Assert.Equal([$"Не удалось скачать файл {baseUrl}/content/cms/files/9.jpg"], result.Warnings);
        // Seven requests arrive (six files plus the missing one), and each must send the same
        // User-Agent, so the bag's order does not matter.
        Assert.Equal(Enumerable.Repeat("Mozilla/5.0", 7), userAgents);
        await using var db = host.Db();
        var assets = await ImportHost.MediaByLegacyIdAsync(db);
        // Only assets 3 to 8 exist; the failed file leaves no asset behind.
        Assert.Equal([3L, 4, 5, 6, 7, 8], assets.Keys.Order());
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(ImportHost.SampleSite, "content/cms/files/7.jpg")), await File.ReadAllBytesAsync(Path.Combine(host.MediaRoot, assets[7].StorageKey)));
        Assert.Equal("image/jpeg", assets[7].ContentType);
    }

    [Fact]
    public async Task Inline_file_links_point_at_the_new_media()
    {
        await using var host = await ImportHost.CreateAsync();

        var result = await host.ImportAsync(host.Request(request => { request.ImportMedia = true; request.ReplaceInlineFileLinks = true; request.LocalFilesRoot = ImportHost.SampleSite; }));

        // The four links checked below (two in the home text, one in the bike text, one in the
        // footer setting) match the count of 4.
        Assert.Equal(4, result.RewrittenLinks);
        await using var db = host.Db();
        var assets = await ImportHost.MediaByLegacyIdAsync(db);
        var texts = await db.ContentAttributes.Where(attribute => attribute.Alias == "content_text").Select(attribute => attribute.StringValue!).ToListAsync();
        Assert.DoesNotContain(texts, text => text.Contains("/content/cms/files/"));
        Assert.Contains($"<a href=\"{assets[3].Url}\">Прайс-лист</a></p><img src=\"{assets[4].Url}\">", texts.Single(text => text.Contains("Добро пожаловать")));
        Assert.Contains($"<a href=\"{assets[6].Url}\">Инструкция</a>", texts.Single(text => text.Contains("городской")));
        var footer = await db.Settings.SingleAsync(setting => setting.Alias == "footer");
        // Link rewriting covers setting values too, not only content attributes.
        Assert.Equal($"<p>ВелоПрокат, <a href=\"{assets[3].Url}\">прайс</a></p>", JsonSerializer.Deserialize<string>(footer.ValueJson!));
    }

    [Fact]
    public async Task Operation_runs_in_the_background_and_records_failures()
    {
        await using var host = await ImportHost.CreateAsync();

        // Start returns at once with a running operation; the work continues in the background.
        var started = host.Store.Start(host.Request());

        Assert.Equal("running", started.Status);
        // A second Start while one is running throws instead of queuing.
        Assert.Equal("Импорт уже выполняется.", Assert.Throws<InvalidOperationException>(() => host.Store.Start(host.Request())).Message);
        var completed = await host.WaitAsync();
        // The finished operation keeps the Id of the one returned by Start.
        Assert.Equal(("completed", "Импорт завершен", started.Id), (completed.Status, completed.Message, completed.Id));
        Assert.Equal(7, completed.Result!.CreatedContents);

        // These cases cover no connection string and no defaults configured, media requested with
        // neither BaseUrl nor LocalFilesRoot, and a server on port 1 that cannot be reached.
        var failures = new (BriviBexRentaVelImportRequest Request, string Error)[]
        {
            (new BriviBexRentaVelImportRequest(), "Укажите строку подключения к старой MySQL-базе."),
            (host.Request(request => request.ImportMedia = true), "Для переноса файлов укажите старый домен сайта или локальную папку content/cms/files."),
            (new BriviBexRentaVelImportRequest { ConnectionString = "Server=127.0.0.1;Port=1;User ID=nobody;Password=none" }, "Unable to connect to any of the specified MySQL hosts.")
        };
        foreach (var (request, error) in failures)
        {
            // Each Start here is allowed because the previous run has already ended.
            var failed = await host.RunAsync(request);

            Assert.Equal(("failed", "Импорт завершился с ошибкой", error), (failed.Status, failed.Message, failed.Error));
            Assert.NotNull(failed.CompletedAt);
            // The last log line must carry the error text, so a failure is visible in the logs as
            // well as in Error.
            Assert.Contains(error, failed.Logs[^1]);
        }
    }
}
