/*
 * Tests that seed the sample site with each test's own SQL rows, run the importer through
 * ImportHost and then read the resulting database to check one family of mapping rules. Every test
 * builds a fresh host from the SQL it passes in. Most tests run a single import, but two run a
 * second one: the URL test checks that a rerun creates nothing, and the media test checks that a
 * capped run and a later full run add up without duplicates. The host also gives a fresh database
 * context for the checks and the folders the importer reads and writes.
 */
using System.Text.Json;
using BriviBex.EntityFrameworkCore.Entities.Schema;
using Microsoft.EntityFrameworkCore;

namespace BriviBex.Import.RentaVel.Tests;

/// <summary>
/// The rules the jobs rest on, each family run on the sample site with the test's own rows.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public async Task Contents_with_a_missing_block_template_or_parent_are_skipped_or_rooted_with_warnings()
    {
        // Rows 20 and 21 point at a block or template id that doesn't exist. Row 22 hangs under
        // the skipped row 20. Rows 23 and 24 point at each other. Row 25 points at a parent id
        // that isn't there.
        await using var host = await ImportHost.CreateAsync("""
            INSERT INTO contents (content_id, content_block, content_template, content_root, content_url, content_name, content_main) VALUES
              (20, 99, 1, NULL, '/lost-block', 'Нет блока', 0),
              (21, 1, 99, NULL, '/lost-template', 'Нет шаблона', 0),
              (22, 1, 3, 20, '/orphan', 'Сирота', 0),
              (23, 1, 3, 24, '/cycle-a', 'Цикл А', 0),
              (24, 1, 3, 23, '/cycle-b', 'Цикл Б', 1),
              (25, 1, 3, 999, '/no-parent', 'Без родителя', 0);
            """);

        var result = await host.ImportAsync(host.Request());

        // The list is exact, so row 25, rooted because its parent is absent, produces no warning.
        // In the cycle, only row 23 loses its link, while row 24 keeps 23 as its parent.
        Assert.Equal(
            [
                "Контент 20 пропущен: не найден блок или шаблон.",
                "Контент 21 пропущен: не найден блок или шаблон.",
                "Контент 22 импортирован без родителя 20: родитель не найден или зациклен.",
                "Контент 23 импортирован без родителя 24: родитель не найден или зациклен."
            ],
            result.Warnings);
        // Four of the six inserted rows survive (22 to 25), so the other seven come from the
        // sample site.
        Assert.Equal(11, result.CreatedContents);
        await using var db = host.Db();
        var contents = await db.Contents.ToDictionaryAsync(content => content.NormalizedUrl);
        Assert.False(contents.ContainsKey("/lost-block") || contents.ContainsKey("/lost-template"));
        Assert.Equal((null, null, contents["/cycle-a"].Id), (contents["/orphan"].ParentId, contents["/cycle-a"].ParentId, contents["/cycle-b"].ParentId));
        Assert.Null(contents["/no-parent"].ParentId);
        // Row 24 is the only row in the whole set whose main flag ends up as home.
        Assert.Equal(["/cycle-b"], contents.Values.Where(content => content.IsHome).Select(content => content.NormalizedUrl));
    }

    [Fact]
    public async Task Duplicate_and_blank_urls_get_unique_urls_that_a_rerun_maps_to()
    {
        // '/About/' normalizes to a URL the sample already uses, and the blank URL has nothing to
        // normalize.
        await using var host = await ImportHost.CreateAsync("""
            INSERT INTO contents (content_id, content_block, content_template, content_url, content_name, content_order) VALUES
              (30, 1, 1, '/About/', 'Ещё о компании', 9),
              (31, 1, 1, '', 'Новая страница', 10);
            """);

        await host.ImportAsync(host.Request());
        // The second run must find both renamed rows by their source ids rather than create them
        // again.
        var second = await host.ImportAsync(host.Request());

        Assert.Equal(0, second.CreatedContents);
        await using var db = host.Db();
        var urls = await db.Contents.ToDictionaryAsync(content => content.Name, content => content.Url);
        // The collision gets the source id as a suffix, so row 30 becomes /about-30, while the
        // blank URL is built from the transliterated name.
        Assert.Equal(("/about", "/about-30", "/novaya-stranitsa"), (urls["О компании"], urls["Ещё о компании"], urls["Новая страница"]));
        // Seven sample contents plus the two inserted ones, with nothing duplicated by the rerun.
        Assert.Equal(9, urls.Count);
    }

    [Fact]
    public async Task Field_values_that_do_not_convert_are_dropped()
    {
        // Field 5 becomes a date field, so its existing text values can no longer convert, and
        // content 11 gets a stock value that isn't a number.
        await using var host = await ImportHost.CreateAsync("""
            UPDATE fields SET field_type = 'date' WHERE field_id = 5;
            UPDATE contents SET content_stock = 'много' WHERE content_id = 11;
            """);

        await host.ImportAsync(host.Request());

        await using var db = host.Db();
        var attributes = await db.ContentAttributes.Select(attribute => new { attribute.Content!.NormalizedUrl, attribute.Alias, attribute.IntegerValue }).ToListAsync();
        Assert.DoesNotContain(attributes, attribute => attribute.Alias == "content_subtitle");
        // Only the helmet's numeric stock survives, because content 11's value is dropped rather
        // than stored as zero.
        Assert.Equal(
            [("/catalog/helmet", 12)],
            attributes.Where(attribute => attribute.Alias == "content_stock").Select(attribute => (attribute.NormalizedUrl, attribute.IntegerValue)));
        // The field definition keeps its new type even though none of its values were imported.
        Assert.Equal(CmsFieldType.Date, (await db.TemplateFields.FirstAsync(field => field.Alias == "content_subtitle")).Type);
    }

    [Fact]
    public async Task Setting_types_groups_and_values_are_mapped()
    {
        // Rows 13 and 14 have a NULL and an empty group, and their types mix known names, a
        // localized name and plain input.
        await using var host = await ImportHost.CreateAsync("""
            INSERT INTO vars VALUES
              (10, 'agree', 'Согласие', '0', 'checkbox', 'Формы'),
              (11, 'offer', 'Оферта', '/content/cms/files/3.pdf', 'file', 'Формы'),
              (12, 'about', 'О нас', '<b>Мы</b>', 'текст', 'Формы'),
              (13, 'enabled', 'Включено', 'true', 'boolean', NULL),
              (14, 'empty', 'Пусто', '', 'input', '');
            """);

        await host.ImportAsync(host.Request());

        await using var db = host.Db();
        var groups = await db.SettingGroups.Include(group => group.Settings).ToDictionaryAsync(group => group.Name);
        // The NULL and empty groups both land in the fallback group, which is why it appears
        // alongside the sample's groups.
        Assert.Equal(["Настройки", "Основные", "Оформление", "Формы"], groups.Keys.Order(StringComparer.Ordinal));
        var settings = groups.Values.SelectMany(group => group.Settings).ToDictionary(setting => setting.Alias, setting => (setting.Type, setting.ValueJson));
        // A checkbox stored as '0' becomes a Boolean whose JSON value is false.
        Assert.Equal((CmsFieldType.Boolean, "false"), settings["agree"]);
        Assert.Equal((CmsFieldType.Boolean, "true"), settings["enabled"]);
        // ValueJson holds JSON, so string values keep their quotes, while Boolean values are bare
        // literals.
        Assert.Equal((CmsFieldType.File, "\"/content/cms/files/3.pdf\""), settings["offer"]);
        Assert.Equal((CmsFieldType.Image, "\"/content/cms/files/5.png\""), settings["logo"]);
        Assert.Equal(CmsFieldType.Html, settings["about"].Type);
        // The HTML text round-trips unchanged once deserialized from its JSON string.
        Assert.Equal("<b>Мы</b>", JsonSerializer.Deserialize<string>(settings["about"].ValueJson!));
        // An empty source value gives a null ValueJson rather than an empty JSON string.
        Assert.Equal((CmsFieldType.String, null), settings["empty"]);
        Assert.Equal(["empty", "enabled"], groups["Настройки"].Settings.Select(setting => setting.Alias).Order());
    }

    [Fact]
    public async Task Csv_id_lists_skip_blanks_and_junk()
    {
        // Each list mixes valid ids with spaces, empty entries and non-numeric text.
        await using var host = await ImportHost.CreateAsync("""
            UPDATE templates SET template_fields = ' 4, x,,5 ', template_views = 'abc, 2' WHERE template_id = 3;
            UPDATE blocks SET block_templates = '1, ,abc,3' WHERE block_id = 1;
            """);

        await host.ImportAsync(host.Request());

        await using var db = host.Db();
        var subpage = await db.Templates.Include(template => template.Fields).SingleAsync(template => template.Alias == "subpage");
        // From ' 4, x,,5 ' only ids 4 and 5 are kept.
        Assert.Equal(["content_subtitle", "content_text"], subpage.Fields.Select(field => field.Alias).Order());
        // From 'abc, 2' the first numeric entry, 2, picks the view.
        Assert.Equal((await db.Views.SingleAsync(view => view.Alias == "catalog")).Id, subpage.ViewId);
        var page = await db.Templates.SingleAsync(template => template.Alias == "page");
        var pages = await db.Blocks.SingleAsync(block => block.Alias == "pages");
        var rules = await db.ContentTemplateRules.Where(rule => rule.BlockId == pages.Id && rule.ParentContentId == null).OrderBy(rule => rule.Order).ToListAsync();
        // From '1, ,abc,3' templates 1 and 3 get orders 0 and 10 in list order, and only the first
        // is the default.
        Assert.Equal([(page.Id, 0, true), (subpage.Id, 10, false)], rules.Select(rule => (rule.TemplateId, rule.Order, rule.IsDefault)));
    }

    [Fact]
    public async Task Media_is_capped_found_by_any_extension_and_unlisted_links_are_imported_once()
    {
        // Image 9 claims jpg but only a webp file exists on disk, and image 10 has no file at all.
        // Content 2 links a file that appears in no image row.
        await using var host = await ImportHost.CreateAsync("""
            INSERT INTO images VALUES (9, 12, 'jpg', 'Запасной', 0, 'content_photo'), (10, 12, 'png', NULL, 0, NULL);
            UPDATE contents SET content_text = '<a href="/content/cms/files/50.txt">Условия</a>' WHERE content_id = 2;
            """);
        var site = Path.Combine(host.Folder, "site");
        var files = Path.Combine(site, "content", "cms", "files");
        Directory.CreateDirectory(files);
        // Copies the sample files into the host folder so the extra files written below don't
        // touch the shared sample.
        foreach (var file in Directory.GetFiles(Path.Combine(ImportHost.SampleSite, "content", "cms", "files")))
        {
            File.Copy(file, Path.Combine(files, Path.GetFileName(file)));
        }

        await File.WriteAllTextAsync(Path.Combine(files, "9.webp"), "webp");
        await File.WriteAllTextAsync(Path.Combine(files, "50.txt"), "Условия проката");
        const string missing = "Не удалось скачать файл /content/cms/files/10.png";

        // The cap of three lets the capped run import two files. The full run then imports the
        // remaining six, and together they cover all eight legacy ids.
        var capped = await host.ImportAsync(host.Request(request => { request.ImportMedia = true; request.LocalFilesRoot = site; request.MaxMediaDownloads = 3; }));
        var full = await host.ImportAsync(host.Request(request => { request.ImportMedia = true; request.LocalFilesRoot = site; }));

        Assert.Equal((2, 6), (capped.ImportedMedia, full.ImportedMedia));
        // The missing png is warned about once per run and nothing else fails.
        Assert.Equal([missing, missing], capped.Warnings.Concat(full.Warnings));
        await using var db = host.Db();
        var byLegacyId = await ImportHost.MediaByLegacyIdAsync(db);
        Assert.Equal([3L, 4, 5, 6, 7, 8, 9, 50], byLegacyId.Keys.Order());
        // The name comes from the row's title plus its recorded extension, but the content type
        // follows the webp file that was actually found.
        Assert.Equal(("Запасной.jpg", "image/webp"), (byLegacyId[9].FileName, byLegacyId[9].ContentType));
        var about = await db.Contents.SingleAsync(content => content.NormalizedUrl == "/about");
        // The unlisted link is imported once and tied to the content whose text referenced it.
        Assert.Equal(("50.txt", about.Id), (byLegacyId[50].FileName, byLegacyId[50].ContentId));
        Assert.Equal("Условия проката", await File.ReadAllTextAsync(Path.Combine(host.MediaRoot, byLegacyId[50].StorageKey)));
    }
}
