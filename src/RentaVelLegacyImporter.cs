/*
 * Copies a legacy CMS database into the current CMS. It loads a snapshot of the old data, then
 * creates views, blocks, templates with sections and fields, template rules, content with
 * attributes, and settings, all inside one database transaction. Each step matches existing rows
 * by normalized alias or URL, so a rerun reuses them instead of duplicating them. An ImportContext
 * carries the snapshot, the result counters and the maps from legacy ids to new ids that later
 * steps read, so the steps must run in the order ImportAsync calls them. After the commit it can
 * optionally import files from a local folder or the old site and rewrite old file links to the
 * new URLs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using BriviBex.Abstractions;
using BriviBex.EntityFrameworkCore;
using BriviBex.EntityFrameworkCore.Entities.Content;
using BriviBex.EntityFrameworkCore.Entities.Media;
using BriviBex.EntityFrameworkCore.Entities.Schema;
using BriviBex.EntityFrameworkCore.Entities.Settings;
using BriviBex.EntityFrameworkCore.Entities.Slots;

namespace BriviBex.Import.RentaVel;

internal sealed partial class RentaVelLegacyImporter(
    BriviBexDbContext db,
    IBriviBexSlugGenerator slugGenerator,
    IBriviBexUrlNormalizer urlNormalizer,
    IBriviBexStorage storage,
    HttpClient httpClient,
    BriviBexRentaVelImportOptions options)
{
    /// <summary>
    /// Web defaults write property names in camelCase, so SerializeMediaValue emits keys such as id
    /// and fileName. The metadata object in SaveMediaAssetAsync already uses camelCase names and
    /// keeps them as written. This matters because the legacy-media lookups search MetadataJson for
    /// those exact key strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Maps file extensions to MIME types. It picks a content type for stored files, and
    /// HasKnownExtension uses it to decide whether a name already ends in a recognised extension.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();
    /// <summary>
    /// Runs the whole import. A request value overrides the matching option only when it is
    /// non-blank. All steps up to the commit share one transaction, so an exception before
    /// CommitAsync leaves none of their writes in place. Media import, link rewriting and the block
    /// default-parent update run after the commit and are saved by their own SaveChangesAsync
    /// calls. Progress climbs as a rough percentage with a step label.
    /// </summary>
    public async Task<BriviBexRentaVelImportResult> ImportAsync(
        BriviBexRentaVelImportRequest request,
        IProgress<BriviBexRentaVelImportProgress> progress,
        CancellationToken cancellationToken)
    {
        var connectionString = string.IsNullOrWhiteSpace(request.ConnectionString) ? options.DefaultConnectionString : request.ConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("Укажите строку подключения к старой MySQL-базе.");
        }

        // A blank value becomes null, and a trailing slash is trimmed, so BuildLegacyMediaUrl can
        // append /content/cms/files/… without producing a double slash.
        var baseUrl = NormalizeBaseUrl(string.IsNullOrWhiteSpace(request.BaseUrl)
            ? options.DefaultBaseUrl
            : request.BaseUrl);
        // A leading ~/ is resolved against the user profile folder and environment variables are
        // expanded, giving an absolute path or null.
        var localFilesRoot = NormalizeLocalFilesRoot(string.IsNullOrWhiteSpace(request.LocalFilesRoot)
            ? options.DefaultLocalFilesRoot
            : request.LocalFilesRoot);
        // Media needs at least one source: the old site's base URL for HTTP downloads, or a local
        // copy of the files folder.
        if (request.ImportMedia && string.IsNullOrWhiteSpace(baseUrl) && string.IsNullOrWhiteSpace(localFilesRoot))
        {
            throw new InvalidOperationException("Для переноса файлов укажите старый домен сайта или локальную папку content/cms/files.");
        }

        progress.Report(new BriviBexRentaVelImportProgress(4, "Читаем старую базу"));
        // The whole legacy dataset is read into memory once; every later step works from this
        // snapshot rather than querying the old database again.
        var snapshot = await RentaVelLegacyDatabase.LoadAsync(connectionString, cancellationToken);
        // Source counts are filled in before the branch, so a dry run and a real run both report
        // them.
        var result = CreateInitialResult(snapshot, request.DryRun);

        progress.Report(new BriviBexRentaVelImportProgress(12, "Анализируем, что нужно создать"));
        if (request.DryRun)
        {
            // A dry run only reads alias and URL lists without tracking and never calls
            // SaveChangesAsync.
            await FillDryRunCountsAsync(snapshot, result, cancellationToken);
            result.Warnings.Add("Это dry run: данные в BriviBex не менялись.");
            progress.Report(new BriviBexRentaVelImportProgress(100, "Проверка завершена"));
            return result;
        }

        // The context is built fresh for each run, so every legacy-to-new id map starts empty and
        // is filled only by the steps below.
        var context = new ImportContext(snapshot, result);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        progress.Report(new BriviBexRentaVelImportProgress(18, "Импортируем представления"));
        // Views go first because ImportTemplatesAsync resolves each template's view through
        // ViewIdByLegacyId.
        await ImportViewsAsync(context, cancellationToken);

        progress.Report(new BriviBexRentaVelImportProgress(25, "Импортируем блоки"));
        // Blocks must be mapped before template rules and content, because both look up
        // BlockIdByLegacyId and content without a mapped block is skipped.
        await ImportBlocksAsync(context, cancellationToken);

        progress.Report(new BriviBexRentaVelImportProgress(34, "Импортируем шаблоны и поля"));
        // Templates and their fields fill TemplateIdByLegacyId and
        // FieldIdByLegacyTemplateAndField, which content attributes depend on.
        await ImportTemplatesAsync(context, cancellationToken);

        progress.Report(new BriviBexRentaVelImportProgress(44, "Настраиваем правила шаблонов"));
        // Root rules need both the block and template maps, but no content ids, so they can run
        // before content.
        await ImportRootTemplateRulesAsync(context, cancellationToken);

        progress.Report(new BriviBexRentaVelImportProgress(55, "Импортируем контент"));
        await ImportContentsAsync(context, progress, cancellationToken);

        progress.Report(new BriviBexRentaVelImportProgress(68, "Настраиваем вложенные шаблоны"));
        // Child rules are attached to a parent content item, so they can only run once
        // ContentIdByLegacyId is filled.
        await ImportChildTemplateRulesAsync(context, cancellationToken);

        progress.Report(new BriviBexRentaVelImportProgress(72, "Импортируем настройки"));
        await ImportSettingsAsync(context, cancellationToken);
        // The content structure is committed before any file work starts, so a failed or slow
        // download cannot roll it back.
        await transaction.CommitAsync(cancellationToken);

        if (request.ImportMedia)
        {
            progress.Report(new BriviBexRentaVelImportProgress(78, "Скачиваем файлы и картинки"));
            await ImportMediaAsync(context, request, baseUrl, localFilesRoot, progress, cancellationToken);
        }

        if (request.ReplaceInlineFileLinks)
        {
            progress.Report(new BriviBexRentaVelImportProgress(92, "Заменяем ссылки на файлы в HTML"));
            // This also covers media imported by earlier runs, because RewriteInlineFileLinksAsync
            // reloads every legacy asset recorded in the database.
            await RewriteInlineFileLinksAsync(context, cancellationToken);
        }

        progress.Report(new BriviBexRentaVelImportProgress(98, "Финализируем импорт"));
        // UpdateBlockDefaultParentsAsync only changes tracked blocks; the SaveChangesAsync on the
        // next line writes them.
        await UpdateBlockDefaultParentsAsync(context, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);

        return result;
    }

    /// <summary>
    /// Records how many rows of each kind the snapshot holds; the created counters are added later
    /// by the dry run or the import steps.
    /// </summary>
    private static BriviBexRentaVelImportResult CreateInitialResult(RentaVelLegacySnapshot snapshot, bool dryRun)
    {
        return new BriviBexRentaVelImportResult
        {
            DryRun = dryRun,
            SourceViews = snapshot.Views.Count,
            SourceBlocks = snapshot.Blocks.Count,
            SourceTemplates = snapshot.Templates.Count,
            SourceFields = snapshot.Fields.Count,
            SourceContents = snapshot.Contents.Count,
            SourceSettings = snapshot.Settings.Count,
            SourceMedia = snapshot.Media.Count
        };
    }

    /// <summary>
    /// Estimates creation counts without writing anything. It compares normalized aliases and URLs
    /// against the values already stored. Fields are counted as every listed field id that resolves
    /// to an importable legacy field, summed over all templates, without checking which fields
    /// existing templates already have. Media is counted as the snapshot rows with a non-blank
    /// description.
    /// </summary>
    private async Task FillDryRunCountsAsync(RentaVelLegacySnapshot snapshot, BriviBexRentaVelImportResult result, CancellationToken cancellationToken)
    {
        var viewAliases = await db.Views.AsNoTracking().Select(view => view.Alias).ToListAsync(cancellationToken);
        var blockAliases = await db.Blocks.AsNoTracking().Select(block => block.Alias).ToListAsync(cancellationToken);
        var templateAliases = await db.Templates.AsNoTracking().Select(template => template.Alias).ToListAsync(cancellationToken);
        var contentUrls = await db.Contents.AsNoTracking().Select(content => content.NormalizedUrl).ToListAsync(cancellationToken);
        var settingAliases = await db.Settings.AsNoTracking().Select(setting => setting.Alias).ToListAsync(cancellationToken);

        // Alias checks use OrdinalIgnoreCase to match the case-insensitive dictionaries the real
        // import builds.
        result.CreatedViews = snapshot.Views.Count(view => !viewAliases.Contains(NormalizeAlias(view.Alias, view.Name), StringComparer.OrdinalIgnoreCase));
        result.CreatedBlocks = snapshot.Blocks.Count(block => !blockAliases.Contains(NormalizeAlias(block.Alias, block.Name), StringComparer.OrdinalIgnoreCase));
        result.CreatedTemplates = snapshot.Templates.Count(template => !templateAliases.Contains(NormalizeAlias(template.Alias, template.Name), StringComparer.OrdinalIgnoreCase));
        result.CreatedFields = snapshot.Templates.Sum(template => CsvIds(template.FieldIds).Count(fieldId => snapshot.Fields.Any(field => field.Id == fieldId && ShouldImportTemplateField(field))));
        // URL checks use the default case-sensitive comparison on the normalizer's output,
        // matching the equality test ImportContentAsync runs in the database.
        result.CreatedContents = snapshot.Contents.Count(content => !contentUrls.Contains(urlNormalizer.NormalizePath(content.Url)));
        result.CreatedSettings = snapshot.Settings.Count(setting => !settingAliases.Contains(NormalizeAlias(setting.Alias, setting.Name), StringComparer.OrdinalIgnoreCase));
        result.ImportedMedia = snapshot.Media.Count(media => !string.IsNullOrWhiteSpace(media.Description));
    }

    /// <summary>
    /// Matches each legacy view to a stored view by normalized alias, ignoring case, and creates it
    /// when absent. A new view is saved at once so that view.Id holds its stored key before it goes
    /// into ViewIdByLegacyId. Two legacy views that normalize to the same alias map to the same
    /// view, and only the first one creates it.
    /// </summary>
    private async Task ImportViewsAsync(ImportContext context, CancellationToken cancellationToken)
    {
        var existing = await db.Views.ToDictionaryAsync(view => view.Alias, StringComparer.OrdinalIgnoreCase, cancellationToken);
        foreach (var legacyView in context.Snapshot.Views)
        {
            var alias = NormalizeAlias(legacyView.Alias, legacyView.Name);
            if (!existing.TryGetValue(alias, out var view))
            {
                view = new CmsView
                {
                    Alias = alias,
                    Name = FirstNonEmpty(legacyView.Name, legacyView.Alias, $"View {legacyView.Id}"),
                    Path = FirstNonEmpty(legacyView.Path, $"~/Views/Cms/{alias}.cshtml"),
                    CreatedAt = DateTimeOffset.UtcNow,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                db.Views.Add(view);
                await db.SaveChangesAsync(cancellationToken);
                existing[alias] = view;
                context.Result.CreatedViews++;
            }

            // The mapping is recorded for both reused and new views, so later steps do not need to
            // know which case applied.
            context.ViewIdByLegacyId[legacyView.Id] = view.Id;
        }
    }

    /// <summary>
    /// Mirrors ImportViewsAsync for blocks: match by normalized alias ignoring case, create and
    /// save when missing, then record the legacy-to-new id. An existing block keeps its own name
    /// and order.
    /// </summary>
    private async Task ImportBlocksAsync(ImportContext context, CancellationToken cancellationToken)
    {
        var existing = await db.Blocks.ToDictionaryAsync(block => block.Alias, StringComparer.OrdinalIgnoreCase, cancellationToken);
        foreach (var legacyBlock in context.Snapshot.Blocks)
        {
            var alias = NormalizeAlias(legacyBlock.Alias, legacyBlock.Name);
            if (!existing.TryGetValue(alias, out var block))
            {
                block = new CmsBlock
                {
                    Alias = alias,
                    Name = FirstNonEmpty(legacyBlock.Name, legacyBlock.Alias, $"Block {legacyBlock.Id}"),
                    Order = legacyBlock.Order,
                    CreatedAt = DateTimeOffset.UtcNow,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                db.Blocks.Add(block);
                await db.SaveChangesAsync(cancellationToken);
                existing[alias] = block;
                context.Result.CreatedBlocks++;
            }

            context.BlockIdByLegacyId[legacyBlock.Id] = block.Id;
        }
    }

    /// <summary>
    /// Creates or reuses templates by alias, then adds each importable legacy field as a template
    /// field inside a section named after the field's group. Sections and fields are loaded with
    /// the templates so that EnsureSectionAsync and the field lookup see what already exists. New
    /// sections and fields are appended to the in-memory collections, which keeps later lookups in
    /// the same run consistent. The resulting (legacy template id, legacy field id) to field id map
    /// feeds AddContentAttributes.
    /// </summary>
    private async Task ImportTemplatesAsync(ImportContext context, CancellationToken cancellationToken)
    {
        var fieldsById = context.Snapshot.Fields.ToDictionary(field => field.Id);
        var existingTemplates = await db.Templates
            .Include(template => template.Sections)
            .Include(template => template.Fields)
            .ToDictionaryAsync(template => template.Alias, StringComparer.OrdinalIgnoreCase, cancellationToken);

        foreach (var legacyTemplate in context.Snapshot.Templates)
        {
            var alias = NormalizeAlias(legacyTemplate.Alias, legacyTemplate.Name);
            // Takes the first legacy view id in the CSV that has a mapping. For example, "7,3"
            // where only 3 is mapped gives the new id for 3, and no mapped id gives null.
            var viewId = CsvIds(legacyTemplate.ViewIds)
                .Select(oldViewId => context.ViewIdByLegacyId.TryGetValue(oldViewId, out var newViewId) ? newViewId : (long?)null)
                .FirstOrDefault(newViewId => newViewId.HasValue);
            var oldFieldIds = CsvIds(legacyTemplate.FieldIds).ToArray();
            // SeoEnabled is set only on newly created templates, when legacy field id 1 or 2 is
            // listed; a template that already exists keeps its setting.
            var hasSeoFields = oldFieldIds.Contains(1) || oldFieldIds.Contains(2);

            if (!existingTemplates.TryGetValue(alias, out var template))
            {
                template = new CmsTemplate
                {
                    Alias = alias,
                    Name = FirstNonEmpty(legacyTemplate.Name, legacyTemplate.Alias, $"Template {legacyTemplate.Id}"),
                    ViewId = viewId,
                    AllowChildren = legacyTemplate.AllowChildren,
                    SeoEnabled = hasSeoFields,
                    CreatedAt = DateTimeOffset.UtcNow,
                    UpdatedAt = DateTimeOffset.UtcNow
                };
                db.Templates.Add(template);
                await db.SaveChangesAsync(cancellationToken);
                existingTemplates[alias] = template;
                context.Result.CreatedTemplates++;
            }

            context.TemplateIdByLegacyId[legacyTemplate.Id] = template.Id;
            foreach (var oldFieldId in oldFieldIds)
            {
                // Ids missing from the snapshot and system fields rejected by
                // ShouldImportTemplateField are skipped; AddContentAttributes handles those fields
                // separately.
                if (!fieldsById.TryGetValue(oldFieldId, out var legacyField) || !ShouldImportTemplateField(legacyField))
                {
                    continue;
                }

                var section = await EnsureSectionAsync(template, legacyField.Group, cancellationToken);
                var fieldAlias = NormalizeFieldAlias(legacyField.Alias);
                // The lookup is limited to this template and matches by alias only, so an existing
                // field is reused even if its stored type differs from the legacy type.
                var field = template.Fields.FirstOrDefault(candidate => string.Equals(candidate.Alias, fieldAlias, StringComparison.OrdinalIgnoreCase));
                if (field is null)
                {
                    field = new CmsTemplateField
                    {
                        TemplateId = template.Id,
                        SectionId = section.Id,
                        Alias = fieldAlias,
                        Name = FirstNonEmpty(legacyField.Name, legacyField.Alias, fieldAlias),
                        Type = MapFieldType(legacyField.Type),
                        Required = false,
                        Order = legacyField.Id > int.MaxValue ? int.MaxValue : (int)legacyField.Id,
                        SettingsJson = MapFieldSettingsJson(legacyField.Type)
                    };
                    db.TemplateFields.Add(field);
                    await db.SaveChangesAsync(cancellationToken);
                    template.Fields.Add(field);
                    context.Result.CreatedFields++;
                }

                // Keyed by the legacy template and field pair, because the same legacy field can
                // belong to several templates that map to different new fields.
                context.FieldIdByLegacyTemplateAndField[(legacyTemplate.Id, oldFieldId)] = field.Id;
            }
        }
    }

    /// <summary>
    /// Returns the template's section for a legacy group, creating it when missing. A blank group
    /// falls into one shared default section. A new section is ordered after the existing ones:
    /// with two sections already present, Order is 2*10+10 = 30. It is saved immediately so its Id
    /// can be given to fields, and added to template.Sections so the next call finds it.
    /// </summary>
    private async Task<CmsTemplateSection> EnsureSectionAsync(CmsTemplate template, string group, CancellationToken cancellationToken)
    {
        var sectionName = FirstNonEmpty(group, "Пользовательские");
        var sectionAlias = NormalizeAlias(sectionName, sectionName);
        var section = template.Sections.FirstOrDefault(candidate => string.Equals(candidate.Alias, sectionAlias, StringComparison.OrdinalIgnoreCase));
        if (section is not null)
        {
            return section;
        }

        section = new CmsTemplateSection
        {
            TemplateId = template.Id,
            Alias = sectionAlias,
            Name = sectionName,
            Order = (template.Sections.Count * 10) + 10
        };
        db.TemplateSections.Add(section);
        await db.SaveChangesAsync(cancellationToken);
        template.Sections.Add(section);
        return section;
    }

    /// <summary>
    /// Gives each mapped block top-level rules (ParentContentId null) for the templates in its
    /// legacy TemplateIds list. Template ids without a mapping are dropped before
    /// EnsureTemplateRulesAsync runs.
    /// </summary>
    private async Task ImportRootTemplateRulesAsync(ImportContext context, CancellationToken cancellationToken)
    {
        foreach (var legacyBlock in context.Snapshot.Blocks)
        {
            if (!context.BlockIdByLegacyId.TryGetValue(legacyBlock.Id, out var blockId))
            {
                continue;
            }

            var templateIds = CsvIds(legacyBlock.TemplateIds)
                .Where(context.TemplateIdByLegacyId.ContainsKey)
                .Select(id => context.TemplateIdByLegacyId[id])
                .ToArray();

            await EnsureTemplateRulesAsync(blockId, parentContentId: null, templateIds, cancellationToken);
        }
    }

    /// <summary>
    /// For each imported content item, turns the child templates of its legacy template into rules
    /// scoped under that content. Every key in ContentIdByLegacyId comes from a snapshot content
    /// row, so First always finds one. A content item only gets mapped after ImportContentAsync has
    /// found its block, so the block indexer below always has the key.
    /// </summary>
    private async Task ImportChildTemplateRulesAsync(ImportContext context, CancellationToken cancellationToken)
    {
        var legacyTemplateById = context.Snapshot.Templates.ToDictionary(template => template.Id);
        foreach (var contentPair in context.ContentIdByLegacyId)
        {
            var legacyContent = context.Snapshot.Contents.First(content => content.Id == contentPair.Key);
            if (!legacyTemplateById.TryGetValue(legacyContent.TemplateId, out var legacyTemplate))
            {
                continue;
            }

            var templateIds = CsvIds(legacyTemplate.ChildTemplateIds)
                .Where(context.TemplateIdByLegacyId.ContainsKey)
                .Select(id => context.TemplateIdByLegacyId[id])
                .ToArray();
            if (templateIds.Length == 0)
            {
                continue;
            }

            var blockId = context.BlockIdByLegacyId[legacyContent.BlockId];
            await EnsureTemplateRulesAsync(blockId, contentPair.Value, templateIds, cancellationToken);
        }
    }

    /// <summary>
    /// Adds any missing rule for the given block, parent and templates, with one save at the end.
    /// Ids are de-duplicated first. Order starts at 0 and grows by 10 only for rules actually
    /// added, and the first added rule becomes the default. For example, ids [5, 8, 5] where rule 5
    /// already exists add only 8, with Order 0 and IsDefault true. When parentContentId is null,
    /// Entity Framework Core turns the comparison into an IS NULL test.
    /// </summary>
    private async Task EnsureTemplateRulesAsync(
        long blockId,
        long? parentContentId,
        IReadOnlyList<long> templateIds,
        CancellationToken cancellationToken)
    {
        var order = 0;
        foreach (var templateId in templateIds.Distinct())
        {
            var exists = await db.ContentTemplateRules.AnyAsync(rule =>
                rule.BlockId == blockId &&
                rule.ParentContentId == parentContentId &&
                rule.TemplateId == templateId, cancellationToken);
            if (!exists)
            {
                db.ContentTemplateRules.Add(new CmsContentTemplateRule
                {
                    BlockId = blockId,
                    ParentContentId = parentContentId,
                    TemplateId = templateId,
                    Order = order,
                    IsDefault = order == 0
                });
                order += 10;
            }
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Imports content so that parents come before their children. The initial sort puts root items
    /// first (false sorts before true), then orders by Order and Id. Each pass imports every
    /// pending item whose parent is already mapped or is not in the snapshot at all. A pass that
    /// imports nothing means the remaining items wait on parents that were skipped or that form a
    /// cycle, so the first one is imported without a parent and a warning is added. Progress moves
    /// from 55 to 67, reported every 50 items.
    /// </summary>
    private async Task ImportContentsAsync(ImportContext context, IProgress<BriviBexRentaVelImportProgress> progress, CancellationToken cancellationToken)
    {
        var pendingContents = context.Snapshot.Contents
            .OrderBy(content => content.ParentId.HasValue)
            .ThenBy(content => content.Order)
            .ThenBy(content => content.Id)
            .ToList();
        var total = Math.Max(pendingContents.Count, 1);
        var processed = 0;

        while (pendingContents.Count > 0)
        {
            var processedInPass = false;
            foreach (var legacyContent in pendingContents.ToArray())
            {
                // An item waits only while its parent is in the snapshot and still unmapped. A
                // parent id missing from the snapshot does not block it, and ImportContentAsync
                // then stores the item with no parent.
                if (legacyContent.ParentId.HasValue &&
                    context.Snapshot.Contents.Any(candidate => candidate.Id == legacyContent.ParentId.Value) &&
                    !context.ContentIdByLegacyId.ContainsKey(legacyContent.ParentId.Value))
                {
                    continue;
                }

                await ImportContentAsync(context, legacyContent, cancellationToken);
                pendingContents.Remove(legacyContent);
                processedInPass = true;

                processed++;
                if (processed % 50 == 0)
                {
                    // For example, 100 done out of 400 gives 55 + (int)(12*100/400) = 58.
                    var percent = 55 + (int)(12d * processed / total);
                    progress.Report(new BriviBexRentaVelImportProgress(percent, $"Импортируем контент: {processed}/{total}"));
                }
            }

            if (!processedInPass)
            {
                // Index 0 is the earliest pending item in the original sort order, so breaking the
                // deadlock gives the same result on every run.
                var orphanContent = pendingContents[0];
                context.Result.Warnings.Add($"Контент {orphanContent.Id} импортирован без родителя {orphanContent.ParentId}: родитель не найден или зациклен.");
                // The with expression imports a copy whose parent is cleared; the snapshot record
                // keeps its ParentId, so later steps still see the original value.
                await ImportContentAsync(context, orphanContent with { ParentId = null }, cancellationToken);
                pendingContents.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Imports one legacy content item or maps it onto a row that already exists. A blank URL
    /// becomes "/" plus a slug of the name, or of content-{id}. If a row with that URL exists and
    /// no other legacy item claimed it during this run, the item is mapped to it. If it was already
    /// claimed, the method looks for the "{url}-{legacyId}" row an earlier run would have created.
    /// Otherwise it creates new content under a unique URL. For example, on an empty database,
    /// items 10 and 11 both at /about create /about and /about-11; a rerun maps them back to those
    /// same rows.
    /// </summary>
    private async Task ImportContentAsync(ImportContext context, RentaVelLegacyContent legacyContent, CancellationToken cancellationToken)
    {
        // Without a mapped block or template the item is skipped and left out of
        // ContentIdByLegacyId, so its children later fall back to being imported without a parent.
        if (!context.BlockIdByLegacyId.TryGetValue(legacyContent.BlockId, out var blockId) ||
            !context.TemplateIdByLegacyId.TryGetValue(legacyContent.TemplateId, out var templateId))
        {
            context.Result.Warnings.Add($"Контент {legacyContent.Id} пропущен: не найден блок или шаблон.");
            return;
        }

        var normalizedUrl = urlNormalizer.NormalizePath(string.IsNullOrWhiteSpace(legacyContent.Url)
            ? $"/{NormalizeAlias(legacyContent.Name, $"content-{legacyContent.Id}")}"
            : legacyContent.Url);
        var existingByUrl = await db.Contents.AsNoTracking().FirstOrDefaultAsync(content => content.NormalizedUrl == normalizedUrl, cancellationToken);
        if (existingByUrl is not null && !context.ContentIdsMappedThisRun.Contains(existingByUrl.Id))
        {
            context.ContentIdByLegacyId[legacyContent.Id] = existingByUrl.Id;
            context.ContentIdsMappedThisRun.Add(existingByUrl.Id);
            return;
        }

        if (existingByUrl is not null)
        {
            var existingDuplicateByUrl = await FindExistingLegacyDuplicateContentAsync(normalizedUrl, legacyContent.Id, cancellationToken);
            if (existingDuplicateByUrl is not null && !context.ContentIdsMappedThisRun.Contains(existingDuplicateByUrl.Id))
            {
                context.ContentIdByLegacyId[legacyContent.Id] = existingDuplicateByUrl.Id;
                context.ContentIdsMappedThisRun.Add(existingDuplicateByUrl.Id);
                return;
            }
        }

        // Loaded without tracking only to read ViewId: content is listed in the sitemap only when
        // its template has a view and the legacy flag is set.
        var template = await db.Templates.AsNoTracking().FirstAsync(candidate => candidate.Id == templateId, cancellationToken);
        long? parentId = legacyContent.ParentId.HasValue && context.ContentIdByLegacyId.TryGetValue(legacyContent.ParentId.Value, out var mappedParent)
            ? mappedParent
            : null;

        var uniqueUrl = await CreateUniqueContentUrlAsync(normalizedUrl, legacyContent.Id, cancellationToken);
        // This bulk update runs in the database immediately, inside the open transaction and
        // outside the change tracker, so only the item imported last with IsHome set keeps the
        // flag.
        if (legacyContent.IsHome)
        {
            await db.Contents.Where(content => content.IsHome).ExecuteUpdateAsync(setters =>
                setters.SetProperty(content => content.IsHome, false), cancellationToken);
        }

        var content = new CmsContent
        {
            BlockId = blockId,
            TemplateId = templateId,
            ParentId = parentId,
            Name = FirstNonEmpty(legacyContent.Name, $"Content {legacyContent.Id}"),
            Url = uniqueUrl,
            NormalizedUrl = urlNormalizer.NormalizePath(uniqueUrl),
            Order = legacyContent.Order,
            Active = legacyContent.Active,
            IsHome = legacyContent.IsHome,
            AllowDelete = legacyContent.AllowDelete,
            IncludeInSitemap = template.ViewId is not null && legacyContent.IncludeInSitemap,
            RedirectEnabled = legacyContent.RedirectEnabled,
            RedirectUrl = legacyContent.RedirectEnabled ? legacyContent.RedirectUrl : null,
            RedirectStatusCode = legacyContent.RedirectPermanent ? 301 : 302,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        // Attributes are attached to the content's collection before Add, so the single
        // SaveChangesAsync below inserts the content and its attributes together.
        AddContentAttributes(context, legacyContent, content);
        db.Contents.Add(content);
        await db.SaveChangesAsync(cancellationToken);
        context.ContentIdByLegacyId[legacyContent.Id] = content.Id;
        context.ContentIdsMappedThisRun.Add(content.Id);
        context.Result.CreatedContents++;
        // Clearing the tracker after each item keeps it from growing across thousands of inserts;
        // later steps query again instead of relying on entities tracked earlier.
        db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Builds a content item's attributes from the legacy values of its template's fields.
    /// content_title and content_description become seoTitle and seoDescription attributes without
    /// a template field. Other system fields are dropped. For a missing or null value, image and
    /// file fields still get an empty attribute that media binding can attach to later. Every other
    /// value is converted by type, and attributes that end up with no value are not added.
    /// </summary>
    private void AddContentAttributes(ImportContext context, RentaVelLegacyContent legacyContent, CmsContent content)
    {
        // The legacy template always exists here, because ImportContentAsync continues only when
        // the item's TemplateId is mapped, and those keys come from snapshot templates.
        var template = context.Snapshot.Templates.First(template => template.Id == legacyContent.TemplateId);
        var fieldsById = context.Snapshot.Fields.ToDictionary(field => field.Id);

        foreach (var oldFieldId in CsvIds(template.FieldIds))
        {
            if (!fieldsById.TryGetValue(oldFieldId, out var legacyField))
            {
                continue;
            }

            if (legacyField.Alias == "content_title")
            {
                AddStringAttribute(content, null, "seoTitle", legacyContent.Values, legacyField.Alias);
                continue;
            }

            if (legacyField.Alias == "content_description")
            {
                AddStringAttribute(content, null, "seoDescription", legacyContent.Values, legacyField.Alias);
                continue;
            }

            if (!ShouldImportTemplateField(legacyField) ||
                !context.FieldIdByLegacyTemplateAndField.TryGetValue((template.Id, oldFieldId), out var templateFieldId))
            {
                continue;
            }

            // Values are looked up by the raw legacy alias, not by the normalized field alias
            // stored on the attribute.
            if (!legacyContent.Values.TryGetValue(legacyField.Alias, out var rawValue) || rawValue is null)
            {
                var fieldType = MapFieldType(legacyField.Type);
                if (fieldType is CmsFieldType.Images or CmsFieldType.Files)
                {
                    content.Attributes.Add(new CmsContentAttribute
                    {
                        TemplateFieldId = templateFieldId,
                        Alias = NormalizeFieldAlias(legacyField.Alias)
                    });
                }

                continue;
            }

            var attribute = CreateAttribute(templateFieldId, NormalizeFieldAlias(legacyField.Alias), MapFieldType(legacyField.Type), rawValue);
            if (!IsEmptyAttribute(attribute))
            {
                content.Attributes.Add(attribute);
            }
        }
    }

    /// <summary>
    /// Adds a plain string attribute from a legacy value, converted with the invariant culture. A
    /// missing key, a null value, or a string that becomes blank adds nothing.
    /// </summary>
    private static void AddStringAttribute(
        CmsContent content,
        long? templateFieldId,
        string alias,
        IReadOnlyDictionary<string, object?> values,
        string sourceAlias)
    {
        var value = values.TryGetValue(sourceAlias, out var raw)
            ? Convert.ToString(raw, CultureInfo.InvariantCulture)
            : null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        content.Attributes.Add(new CmsContentAttribute
        {
            TemplateFieldId = templateFieldId,
            Alias = alias,
            StringValue = value
        });
    }

    /// <summary>
    /// Puts the raw value into the one typed column that matches the field type. Image and file
    /// types fill no column, so IsEmptyAttribute rejects them in AddContentAttributes. A non-null
    /// image or file value therefore adds no attribute here, and ResolveMediaBindingAsync creates
    /// it later when media is bound.
    /// </summary>
    private static CmsContentAttribute CreateAttribute(long? templateFieldId, string alias, CmsFieldType type, object? rawValue)
    {
        var attribute = new CmsContentAttribute
        {
            TemplateFieldId = templateFieldId,
            Alias = alias
        };

        switch (type)
        {
            case CmsFieldType.Integer:
                // An unconvertible value stores null instead of failing: "12" gives 12, while
                // "abc" throws FormatException inside TryConvert and gives null.
                attribute.IntegerValue = TryConvert<long>(rawValue);
                break;
            case CmsFieldType.Decimal:
                attribute.DecimalValue = TryConvert<decimal>(rawValue);
                break;
            case CmsFieldType.Boolean:
                // A non-null value always yields true or false here: "1" or "true" give true, and
                // "yes" gives false.
                attribute.BooleanValue = ConvertToBool(rawValue);
                break;
            case CmsFieldType.Date:
                attribute.DateValue = ConvertToDate(rawValue);
                break;
            case CmsFieldType.DateTime:
                attribute.DateTimeValue = ConvertToDateTime(rawValue);
                break;
            case CmsFieldType.Images:
            case CmsFieldType.Files:
                break;
            default:
                // String, Html and any other type store the invariant string form of the value.
                attribute.StringValue = Convert.ToString(rawValue, CultureInfo.InvariantCulture);
                break;
        }

        return attribute;
    }

    /// <summary>
    /// Groups legacy settings by their group name, with a blank name falling into one default
    /// group, and reuses stored groups matched by alias ignoring case. A new group's Order is the
    /// number of known groups times 10, so with three known groups it is 30. Settings are matched
    /// by alias only within their group, and one save runs per group.
    /// </summary>
    private async Task ImportSettingsAsync(ImportContext context, CancellationToken cancellationToken)
    {
        var groups = await db.SettingGroups.Include(group => group.Settings).ToDictionaryAsync(group => group.Alias, StringComparer.OrdinalIgnoreCase, cancellationToken);
        foreach (var legacyGroup in context.Snapshot.Settings.GroupBy(setting => setting.Group))
        {
            var groupName = FirstNonEmpty(legacyGroup.Key, "Настройки");
            var groupAlias = NormalizeAlias(groupName, groupName);
            if (!groups.TryGetValue(groupAlias, out var group))
            {
                group = new CmsSettingGroup
                {
                    Alias = groupAlias,
                    Name = groupName,
                    Order = groups.Count * 10
                };
                db.SettingGroups.Add(group);
                await db.SaveChangesAsync(cancellationToken);
                groups[groupAlias] = group;
            }

            foreach (var legacySetting in legacyGroup)
            {
                var alias = NormalizeAlias(legacySetting.Alias, legacySetting.Name);
                if (group.Settings.Any(setting => string.Equals(setting.Alias, alias, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The type comes from the legacy label; a file setting becomes Image when its
                // value ends in an image extension.
                var type = MapSettingType(legacySetting.Type, legacySetting.Value);
                db.Settings.Add(new CmsSetting
                {
                    GroupId = group.Id,
                    Alias = alias,
                    Name = FirstNonEmpty(legacySetting.Name, legacySetting.Alias, alias),
                    Type = type,
                    Required = false,
                    Order = (int)Math.Min(legacySetting.Id, int.MaxValue),
                    ValueJson = SerializeSettingValue(type, legacySetting.Value)
                });
                context.Result.CreatedSettings++;
            }

            await db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Collects the media to import from three sources: snapshot media rows whose RefId is imported
    /// content, file links found in imported content values, and file links in setting values. Ids
    /// with no media row get a placeholder record in the files table. The list is de-duplicated,
    /// sorted and optionally capped. Assets already imported by earlier runs are rebound rather
    /// than downloaded again. The rest are bound one at a time on this context, downloaded in
    /// parallel, and saved in one batch. Finally the JSON of affected attributes and file settings
    /// is rebuilt.
    /// </summary>
    private async Task ImportMediaAsync(
        ImportContext context,
        BriviBexRentaVelImportRequest request,
        string baseUrl,
        string localFilesRoot,
        IProgress<BriviBexRentaVelImportProgress> progress,
        CancellationToken cancellationToken)
    {
        // Keeps the first row per legacy id, so rows from different tables that share an id
        // collapse into one entry for link lookups.
        var mediaById = context.Snapshot.Media
            .GroupBy(media => media.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var mediaToImport = context.Snapshot.Media.Where(media => media.RefId.HasValue && context.ContentIdByLegacyId.ContainsKey(media.RefId.Value)).ToList();

        foreach (var legacyContent in context.Snapshot.Contents)
        {
            if (!context.ContentIdByLegacyId.ContainsKey(legacyContent.Id))
            {
                continue;
            }

            // Only string values are scanned, because links can only appear inside text.
            var files = legacyContent.Values
                .Select(value => value.Value as string)
                .Where(value => value is not null)
                .SelectMany(value => ExtractFileReferences([value!]));

            foreach (var reference in files)
            {
                if (!mediaById.TryGetValue(reference.Id, out var legacyMedia))
                {
                    legacyMedia = new RentaVelLegacyMedia("files", reference.Id, legacyContent.Id, reference.Extension, null, 100000, string.Empty);
                    mediaById[reference.Id] = legacyMedia;
                }
                else if (legacyMedia.RefId is null)
                {
                    // The copy binds this content to the file for this use only; the dictionary
                    // keeps the unbound record, so another content item referencing the same id
                    // gets its own copy.
                    legacyMedia = legacyMedia with { RefId = legacyContent.Id };
                }

                mediaToImport.Add(legacyMedia);
            }
        }

        // Setting links carry no RefId, so ResolveMediaBindingAsync leaves their assets unbound to
        // any content.
        var settingFiles = ExtractFileReferences(context.Snapshot.Settings.Select(setting => setting.Value).OfType<string>());
        foreach (var reference in settingFiles)
        {
            if (!mediaById.TryGetValue(reference.Id, out var legacyMedia))
            {
                legacyMedia = new RentaVelLegacyMedia("files", reference.Id, null, reference.Extension, null, 100000, string.Empty);
                mediaById[reference.Id] = legacyMedia;
            }

            mediaToImport.Add(legacyMedia);
        }

        // The same file referenced from two content items survives DistinctBy twice, because RefId
        // differs. Only the first occurrence in this order is scheduled below, because
        // scheduledMediaKeys blocks the second.
        mediaToImport = mediaToImport
            .DistinctBy(media => (media.Table, media.Id, media.RefId, media.Field))
            .OrderBy(media => media.Order)
            .ThenBy(media => media.Id)
            .ToList();
        // The cap is applied after sorting, so it always keeps the lowest Order and Id values.
        if (request.MaxMediaDownloads is { } maxMediaDownloads)
        {
            mediaToImport = mediaToImport.Take(maxMediaDownloads).ToList();
        }

        var total = Math.Max(mediaToImport.Count, 1);
        var existingMediaByLegacyKey = await LoadExistingLegacyMediaAsync(cancellationToken);
        // Seeded with the keys already stored, so a file is scheduled at most once per table and
        // id across runs and within this one.
        var scheduledMediaKeys = existingMediaByLegacyKey.Keys.ToHashSet();
        var pendingDownloads = new List<PendingMediaDownload>();
        for (var index = 0; index < mediaToImport.Count; index++)
        {
            var legacyMedia = mediaToImport[index];
            var oldUrl = BuildLegacyMediaUrl(baseUrl, legacyMedia);
            var legacyMediaKey = (legacyMedia.Table, legacyMedia.Id);
            // Reports every 100 items, within the 78 to 89 range.
            if ((index + 1) % 100 == 0)
            {
                var percent = 78 + (int)(12d * (index + 1) / total);
                progress.Report(new BriviBexRentaVelImportProgress(percent, $"Обрабатываем файлы: {index + 1}/{total}", oldUrl));
            }

            if (existingMediaByLegacyKey.TryGetValue(legacyMediaKey, out var existing))
            {
                var existingBinding = await ResolveMediaBindingAsync(context, legacyMedia, cancellationToken);
                await EnsureExistingMediaBindingAsync(existing, existingBinding, cancellationToken);
                // The URL falls back from the stored URL, to the storage URL for the key, to the
                // old site URL.
                context.MediaUrlByLegacyId[legacyMedia.Id] = existing.Url ?? storage.GetUrl(existing.StorageKey) ?? oldUrl;
                if (existingBinding.ContentAttributeId is not null)
                {
                    context.AffectedMediaAttributeIds.Add(existingBinding.ContentAttributeId.Value);
                }

                continue;
            }

            if (!scheduledMediaKeys.Add(legacyMediaKey))
            {
                continue;
            }

            // Binding is resolved here, one item at a time, because it uses the shared DbContext,
            // which does not support concurrent use. The downloads below run in parallel and never
            // touch it. A content row missing from the database makes FirstAsync throw
            // InvalidOperationException, which turns into a warning.
            try
            {
                var binding = await ResolveMediaBindingAsync(context, legacyMedia, cancellationToken);
                pendingDownloads.Add(new PendingMediaDownload(index, legacyMedia, oldUrl, localFilesRoot, binding));
            }
            catch (InvalidOperationException ex)
            {
                context.Result.Warnings.Add($"Файл {oldUrl} пропущен: {ex.Message}");
            }
        }

        // Returns unsaved assets ordered by their position in mediaToImport.
        var downloadedMedia = await DownloadPendingMediaAsync(pendingDownloads, context.Result, progress, cancellationToken);
        // All new assets are added at once and saved in one batch, after the parallel work has
        // finished.
        db.MediaAssets.AddRange(downloadedMedia.Select(item => item.Asset));
        await db.SaveChangesAsync(cancellationToken);
        foreach (var item in downloadedMedia)
        {
            // Registering the asset under its legacy key and URL lets UpdateMediaSettingJsonAsync
            // and link rewriting find it.
            existingMediaByLegacyKey[(item.LegacyMedia.Table, item.LegacyMedia.Id)] = item.Asset;
            context.MediaUrlByLegacyId[item.LegacyMedia.Id] = item.Asset.Url ?? storage.GetUrl(item.Asset.StorageKey) ?? item.OldUrl;
            if (item.Asset.ContentAttributeId is not null)
            {
                context.AffectedMediaAttributeIds.Add(item.Asset.ContentAttributeId.Value);
            }
        }

        context.Result.ImportedMedia += downloadedMedia.Count;

        await UpdateMediaAttributeJsonAsync(context, cancellationToken);
        await UpdateMediaSettingJsonAsync(context, cancellationToken);
    }

    /// <summary>
    /// Downloads at most six files at a time. Each failure becomes a warning instead of stopping
    /// the rest. A cancellation from the caller's token is not caught and ends the whole run, while
    /// a timeout inside DownloadMediaAsync is reported as skipped. Warnings are sorted so their
    /// order does not depend on which download finished first. Results are sorted by Index for the
    /// same reason.
    /// </summary>
    private async Task<List<DownloadedMedia>> DownloadPendingMediaAsync(
        IReadOnlyList<PendingMediaDownload> pendingDownloads,
        BriviBexRentaVelImportResult result,
        IProgress<BriviBexRentaVelImportProgress> progress,
        CancellationToken cancellationToken)
    {
        if (pendingDownloads.Count == 0)
        {
            return [];
        }

        var downloadedMedia = new ConcurrentBag<DownloadedMedia>();
        var warnings = new ConcurrentBag<string>();
        // Callbacks run concurrently, so the counter is only changed through Interlocked.
        var processed = 0;
        var parallelOptions = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = 6
        };

        await Parallel.ForEachAsync(
            pendingDownloads,
            parallelOptions,
            async (pending, token) =>
            {
                try
                {
                    var asset = await DownloadMediaAsync(pending.LegacyMedia, pending.OldUrl, pending.LocalFilesRoot, pending.Binding, token);
                    if (asset is null)
                    {
                        warnings.Add($"Не удалось скачать файл {pending.OldUrl}");
                        return;
                    }

                    downloadedMedia.Add(new DownloadedMedia(pending.Index, pending.LegacyMedia, pending.OldUrl, asset));
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    warnings.Add($"Файл {pending.OldUrl} пропущен: истек таймаут скачивания.");
                }
                catch (HttpRequestException ex)
                {
                    warnings.Add($"Файл {pending.OldUrl} пропущен: {ex.Message}");
                }
                catch (IOException ex)
                {
                    warnings.Add($"Файл {pending.OldUrl} пропущен: {ex.Message}");
                }
                finally
                {
                    var current = Interlocked.Increment(ref processed);
                    if (current % 25 == 0 || current == pendingDownloads.Count)
                    {
                        // For example, 50 of 200 done gives 78 + (int)(12*50/200) = 81.
                        var percent = 78 + (int)(12d * current / pendingDownloads.Count);
                        progress.Report(new BriviBexRentaVelImportProgress(percent, $"Скачиваем файлы: {current}/{pendingDownloads.Count}", pending.OldUrl));
                    }
                }
            });

        foreach (var warning in warnings.Order())
        {
            result.Warnings.Add(warning);
        }

        return downloadedMedia.OrderBy(item => item.Index).ToList();
    }

    /// <summary>
    /// Updates the binding of an asset imported earlier. The asset is reloaded with tracking
    /// because the dictionary copy came from a no-tracking query. An attribute binding wins and
    /// clears any direct content link. A content binding is applied only when the asset is bound to
    /// nothing yet, so an existing binding is never moved to another content item. It saves only
    /// when something changed.
    /// </summary>
    private async Task EnsureExistingMediaBindingAsync(CmsMediaAsset existing, MediaBinding binding, CancellationToken cancellationToken)
    {
        if (binding.ContentId is null && binding.ContentAttributeId is null)
        {
            return;
        }

        var media = await db.MediaAssets.FirstOrDefaultAsync(candidate => candidate.Id == existing.Id, cancellationToken);
        if (media is null)
        {
            return;
        }

        var changed = false;
        if (binding.ContentAttributeId is not null)
        {
            if (media.ContentAttributeId != binding.ContentAttributeId)
            {
                media.ContentAttributeId = binding.ContentAttributeId;
                changed = true;
            }

            if (media.ContentId is not null)
            {
                media.ContentId = null;
                changed = true;
            }
        }
        else if (binding.ContentId is not null && media.ContentAttributeId is null && media.ContentId is null)
        {
            media.ContentId = binding.ContentId;
            changed = true;
        }

        if (changed)
        {
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Decides what a legacy media row attaches to. No RefId or an unmapped one gives no binding,
    /// and a blank Field binds the file directly to the content. Otherwise the content's attribute
    /// with the normalized field alias is used. If that attribute is missing it is created, linked
    /// to the template field of the same alias when one exists, and saved immediately so its Id can
    /// go on the asset.
    /// </summary>
    private async Task<MediaBinding> ResolveMediaBindingAsync(
        ImportContext context,
        RentaVelLegacyMedia legacyMedia,
        CancellationToken cancellationToken)
    {
        if (legacyMedia.RefId is null || !context.ContentIdByLegacyId.TryGetValue(legacyMedia.RefId.Value, out var contentId))
        {
            return new MediaBinding(ContentId: null, ContentAttributeId: null);
        }

        if (string.IsNullOrWhiteSpace(legacyMedia.Field))
        {
            return new MediaBinding(ContentId: contentId, ContentAttributeId: null);
        }

        var attribute = await db.ContentAttributes
            .Include(candidate => candidate.Content)
            .FirstOrDefaultAsync(
                candidate => candidate.ContentId == contentId &&
                             candidate.Alias == NormalizeFieldAlias(legacyMedia.Field),
                cancellationToken);
        if (attribute is null)
        {
            var content = await db.Contents.AsNoTracking().FirstAsync(candidate => candidate.Id == contentId, cancellationToken);
            var field = await db.TemplateFields.AsNoTracking().FirstOrDefaultAsync(candidate => candidate.TemplateId == content.TemplateId && candidate.Alias == NormalizeFieldAlias(legacyMedia.Field), cancellationToken);
            attribute = new CmsContentAttribute
            {
                ContentId = contentId,
                TemplateFieldId = field?.Id,
                Alias = NormalizeFieldAlias(legacyMedia.Field)
            };
            db.ContentAttributes.Add(attribute);
            await db.SaveChangesAsync(cancellationToken);
        }

        return new MediaBinding(ContentId: null, ContentAttributeId: attribute.Id);
    }

    /// <summary>
    /// Opens one file and hands it to storage. A file found under the local root always wins. HTTP
    /// is used only when no local root is configured, so a missing local file returns null and the
    /// caller reports it as not downloaded. The HTTP path streams the body, and a three-minute
    /// limit covers both the request and the copy into storage.
    /// </summary>
    private async Task<CmsMediaAsset?> DownloadMediaAsync(
        RentaVelLegacyMedia legacyMedia,
        string oldUrl,
        string localFilesRoot,
        MediaBinding binding,
        CancellationToken cancellationToken)
    {
        var localPath = ResolveLocalMediaPath(localFilesRoot, legacyMedia);
        if (localPath is not null)
        {
            await using var localStream = File.OpenRead(localPath);
            var localFileName = CreateFileName(legacyMedia);
            // The content type comes from the real file's extension and may remain null;
            // SaveMediaAssetAsync then falls back to application/octet-stream.
            ContentTypes.TryGetContentType(localPath, out var contentType);
            return await SaveMediaAssetAsync(legacyMedia, oldUrl, binding, localStream, localFileName, contentType, cancellationToken);
        }

        if (string.IsNullOrWhiteSpace(localFilesRoot))
        {
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linkedCts.CancelAfter(TimeSpan.FromMinutes(3));
            using var response = await httpClient.GetAsync(oldUrl, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(linkedCts.Token);
            var fileName = CreateFileName(legacyMedia);
            // The server's Content-Type header is preferred; only when it is absent is the type
            // guessed from the generated file name.
            var contentType = response.Content.Headers.ContentType?.MediaType;
            if (string.IsNullOrWhiteSpace(contentType))
            {
                ContentTypes.TryGetContentType(fileName, out contentType);
            }

            return await SaveMediaAssetAsync(legacyMedia, oldUrl, binding, stream, fileName, contentType, linkedCts.Token);
        }

        return null;
    }

    /// <summary>
    /// Stores the stream in the legacy folder and builds an unsaved asset carrying any binding. Its
    /// metadata records the source, the legacy table and id, and the old URL.
    /// LoadExistingLegacyMediaAsync relies on those fields to recognise the asset on later runs.
    /// The legacy description becomes the alt text.
    /// </summary>
    private async Task<CmsMediaAsset> SaveMediaAssetAsync(
        RentaVelLegacyMedia legacyMedia,
        string oldUrl,
        MediaBinding binding,
        Stream stream,
        string fileName,
        string? contentType,
        CancellationToken cancellationToken)
    {
        var stored = await storage.SaveAsync(new BriviBexStorageSaveRequest
        {
            Content = stream,
            FileName = fileName,
            ContentType = contentType ?? "application/octet-stream",
            Folder = "legacy"
        }, cancellationToken);

        return new CmsMediaAsset
        {
            ContentId = binding.ContentId,
            ContentAttributeId = binding.ContentAttributeId,
            FileName = stored.FileName,
            ContentType = stored.ContentType,
            Size = stored.Size,
            StorageKey = stored.StorageKey,
            Url = stored.Url,
            Alt = legacyMedia.Description,
            MetadataJson = JsonSerializer.Serialize(new
            {
                legacySource = "rentavel",
                legacyTable = legacyMedia.Table,
                legacyId = legacyMedia.Id,
                oldUrl
            }, JsonOptions),
            CreatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Finds a stored asset by searching the metadata text for key fragments. The markers match the
    /// compact JSON written by SaveMediaAssetAsync, for example "legacyId":42 and
    /// "legacyTable":"files".
    /// </summary>
    private async Task<CmsMediaAsset?> FindExistingLegacyMediaAsync(RentaVelLegacyMedia legacyMedia, CancellationToken cancellationToken)
    {
        var legacyIdMarker = "\"legacyId\":" + legacyMedia.Id.ToString(CultureInfo.InvariantCulture);
        var legacyTableMarker = "\"legacyTable\":\"" + legacyMedia.Table + "\"";

        return await db.MediaAssets
            .AsNoTracking()
            .FirstOrDefaultAsync(
                asset => asset.MetadataJson != null &&
                         asset.MetadataJson.Contains(legacyIdMarker) &&
                         asset.MetadataJson.Contains(legacyTableMarker),
                cancellationToken);
    }

    /// <summary>
    /// Builds a (table, id) to asset map of every asset imported from the legacy source. A
    /// substring filter narrows the rows in the database, and each candidate's metadata is then
    /// parsed. Unparsable JSON, a missing or empty table, or a non-integer id leaves the asset out.
    /// TryAdd keeps the first asset returned for a key.
    /// </summary>
    private async Task<Dictionary<(string Table, long Id), CmsMediaAsset>> LoadExistingLegacyMediaAsync(CancellationToken cancellationToken)
    {
        var candidates = await db.MediaAssets
            .AsNoTracking()
            .Where(asset => asset.MetadataJson != null && asset.MetadataJson.Contains("\"legacySource\":\"rentavel\""))
            .ToListAsync(cancellationToken);
        var result = new Dictionary<(string Table, long Id), CmsMediaAsset>();
        foreach (var asset in candidates)
        {
            try
            {
                using var document = JsonDocument.Parse(asset.MetadataJson!);
                var root = document.RootElement;
                if (root.TryGetProperty("legacyTable", out var tableElement) &&
                    root.TryGetProperty("legacyId", out var idElement) &&
                    tableElement.GetString() is { Length: > 0 } table &&
                    idElement.TryGetInt64(out var id))
                {
                    result.TryAdd((table, id), asset);
                }
            }
            catch (JsonException)
            {
            }
        }

        return result;
    }

    /// <summary>
    /// Rebuilds JsonValue for each attribute that gained or kept media in this run, from all assets
    /// attached to it ordered by Id. Files bound in earlier runs therefore stay in the array
    /// alongside new ones.
    /// </summary>
    private async Task UpdateMediaAttributeJsonAsync(ImportContext context, CancellationToken cancellationToken)
    {
        if (context.AffectedMediaAttributeIds.Count == 0)
        {
            return;
        }

        var attributes = await db.ContentAttributes
            .Include(attribute => attribute.MediaAssets)
            .Where(attribute => context.AffectedMediaAttributeIds.Contains(attribute.Id))
            .ToListAsync(cancellationToken);
        foreach (var attribute in attributes)
        {
            attribute.JsonValue = SerializeMediaValue(attribute.MediaAssets.OrderBy(asset => asset.Id));
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// For every file or image setting, reads the stored JSON string and takes its first file link.
    /// When that legacy id got a URL this run, it finds the stored asset with exactly that URL and
    /// replaces the value with a one-item media array. If the URL is the old-site fallback, no
    /// asset has it and the setting is left unchanged.
    /// </summary>
    private async Task UpdateMediaSettingJsonAsync(ImportContext context, CancellationToken cancellationToken)
    {
        var settings = await db.Settings.Where(setting => setting.Type == CmsFieldType.File || setting.Type == CmsFieldType.Image).ToListAsync(cancellationToken);
        foreach (var setting in settings)
        {
            var raw = ReadJsonString(setting.ValueJson);
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var reference = ExtractFileReferences([raw]).FirstOrDefault();
            if (reference is null || !context.MediaUrlByLegacyId.TryGetValue(reference.Id, out var url))
            {
                continue;
            }

            var asset = await db.MediaAssets.AsNoTracking().FirstOrDefaultAsync(media => media.Url == url, cancellationToken);
            if (asset is not null)
            {
                setting.ValueJson = SerializeMediaValue([asset]);
            }
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Replaces old file links in attribute text, attribute JSON and setting JSON with new URLs. It
    /// first merges every legacy asset stored in the database into the URL map. TryAdd keeps the
    /// URLs already set during this run. A whole match, including any scheme and host, is replaced,
    /// and links whose id has no URL are left as they are.
    /// </summary>
    private async Task RewriteInlineFileLinksAsync(ImportContext context, CancellationToken cancellationToken)
    {
        var existingMedia = await LoadExistingLegacyMediaAsync(cancellationToken);
        foreach (var pair in existingMedia)
        {
            var url = pair.Value.Url ?? storage.GetUrl(pair.Value.StorageKey);
            if (!string.IsNullOrWhiteSpace(url))
            {
                // The map is keyed by legacy id alone, so when two tables share an id, the entry
                // added first is the one used.
                context.MediaUrlByLegacyId.TryAdd(pair.Key.Id, url);
            }
        }

        var attributes = await db.ContentAttributes
            .Where(attribute =>
                (attribute.StringValue != null && attribute.StringValue.Contains("/content/cms/files/")) ||
                (attribute.JsonValue != null && attribute.JsonValue.Contains("/content/cms/files/")))
            .ToListAsync(cancellationToken);
        foreach (var attribute in attributes)
        {
            attribute.StringValue = RewriteFileLinks(attribute.StringValue, context.MediaUrlByLegacyId, context.Result);
            attribute.JsonValue = RewriteFileLinks(attribute.JsonValue, context.MediaUrlByLegacyId, context.Result);
        }

        var settings = await db.Settings.Where(setting => setting.ValueJson != null && setting.ValueJson.Contains("/content/cms/files/")).ToListAsync(cancellationToken);
        foreach (var setting in settings)
        {
            setting.ValueJson = RewriteFileLinks(setting.ValueJson, context.MediaUrlByLegacyId, context.Result);
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Points each block at the content that was its root in the old system. The pattern
    /// RootContentId is &gt; 0 skips null, zero and negative values. Changes stay tracked and are
    /// written by the caller's SaveChangesAsync.
    /// </summary>
    private async Task UpdateBlockDefaultParentsAsync(ImportContext context, CancellationToken cancellationToken)
    {
        foreach (var legacyBlock in context.Snapshot.Blocks.Where(block => block.RootContentId is > 0))
        {
            if (!context.BlockIdByLegacyId.TryGetValue(legacyBlock.Id, out var blockId))
            {
                continue;
            }

            if (!context.ContentIdByLegacyId.TryGetValue(legacyBlock.RootContentId!.Value, out var contentId))
            {
                continue;
            }

            var block = await db.Blocks.FirstOrDefaultAsync(candidate => candidate.Id == blockId, cancellationToken);
            if (block is not null)
            {
                block.DefaultParentContentId = contentId;
            }
        }
    }

    /// <summary>
    /// Returns the normalized URL if no stored content uses it, otherwise appends the legacy id and
    /// then a counter: /about is taken, so legacy 11 tries /about-11, then /about-11-2,
    /// /about-11-3, and so on, until one is free. Each content item is saved as soon as it is
    /// created, so URLs taken earlier in the same run are seen.
    /// </summary>
    private async Task<string> CreateUniqueContentUrlAsync(string requestedUrl, long legacyContentId, CancellationToken cancellationToken)
    {
        var normalizedUrl = urlNormalizer.NormalizePath(requestedUrl);
        var exists = await db.Contents.AsNoTracking().AnyAsync(content => content.NormalizedUrl == normalizedUrl, cancellationToken);
        if (!exists)
        {
            return normalizedUrl;
        }

        var suffix = legacyContentId.ToString(CultureInfo.InvariantCulture);
        for (var index = 0; ; index++)
        {
            var candidate = index == 0 ? $"{normalizedUrl}-{suffix}" : $"{normalizedUrl}-{suffix}-{index + 1}";
            var normalizedCandidate = urlNormalizer.NormalizePath(candidate);
            var candidateExists = await db.Contents.AsNoTracking().AnyAsync(content => content.NormalizedUrl == normalizedCandidate, cancellationToken);
            if (!candidateExists)
            {
                return normalizedCandidate;
            }
        }
    }

    /// <summary>
    /// Rebuilds the first candidate CreateUniqueContentUrlAsync would have picked, so a rerun finds
    /// the row that a URL clash produced last time.
    /// </summary>
    private async Task<CmsContent?> FindExistingLegacyDuplicateContentAsync(string requestedUrl, long legacyContentId, CancellationToken cancellationToken)
    {
        var suffix = legacyContentId.ToString(CultureInfo.InvariantCulture);
        var candidate = urlNormalizer.NormalizePath($"{requestedUrl}-{suffix}");
        return await db.Contents.AsNoTracking().FirstOrDefaultAsync(content => content.NormalizedUrl == candidate, cancellationToken);
    }

    /// <summary>
    /// Falls back from alias to the fallback to "item" before slugging, so the generator never
    /// receives a blank string from here.
    /// </summary>
    private string NormalizeAlias(string alias, string fallback)
    {
        return slugGenerator.GenerateSlug(FirstNonEmpty(alias, fallback, "item"));
    }

    /// <summary>
    /// Field aliases use underscores: a slug such as main-image becomes main_image, and a slug that
    /// comes back blank becomes "field".
    /// </summary>
    private string NormalizeFieldAlias(string alias)
    {
        var normalized = slugGenerator.GenerateSlug(alias).Replace("-", "_", StringComparison.Ordinal);
        return string.IsNullOrWhiteSpace(normalized) ? "field" : normalized;
    }

    /// <summary>
    /// These system aliases never become template fields. Of them, only content_title and
    /// content_description are still copied, as SEO attributes in AddContentAttributes.
    /// </summary>
    private static bool ShouldImportTemplateField(RentaVelLegacyField field)
    {
        return field.Alias is not ("content_id" or "content_view" or "content_name" or "content_root" or "content_main"
            or "content_block" or "content_order" or "content_title" or "content_template" or "content_keywords"
            or "content_url" or "content_allow_redirect" or "content_export_rss_ids" or "content_redirect_permanent"
            or "content_redirect_url" or "_content_allow_image" or "content_export_rss" or "content_in_sitemap"
            or "content_export_rss_title" or "content_allow_deleted" or "content_active" or "content_domain"
            or "_content_allow_redirect" or "_content_file_allow" or "content_description");
    }

    /// <summary>
    /// Matching ignores case and surrounding whitespace, so " Image " gives Images. Any unknown
    /// type becomes String.
    /// </summary>
    private static CmsFieldType MapFieldType(string type)
    {
        return type.Trim().ToLowerInvariant() switch
        {
            "html" => CmsFieldType.Html,
            "integer" => CmsFieldType.Integer,
            "decimal" => CmsFieldType.Decimal,
            "boolean" => CmsFieldType.Boolean,
            "date" => CmsFieldType.Date,
            "image" => CmsFieldType.Images,
            "file" => CmsFieldType.Files,
            _ => CmsFieldType.String
        };
    }

    /// <summary>
    /// Image fields get a settings object with a null maxSize; every other type gets no settings.
    /// </summary>
    private static string? MapFieldSettingsJson(string type)
    {
        return string.Equals(type, "image", StringComparison.OrdinalIgnoreCase)
            ? JsonSerializer.Serialize(new { maxSize = (int?)null }, JsonOptions)
            : null;
    }

    /// <summary>
    /// Accepts both Russian and English type labels, ignoring case and surrounding whitespace. Any
    /// unknown label becomes String.
    /// </summary>
    private static CmsFieldType MapSettingType(string type, string? value)
    {
        return type.Trim().ToLowerInvariant() switch
        {
            "html" or "текст" => CmsFieldType.Html,
            "да/нет" or "checkbox" or "boolean" => CmsFieldType.Boolean,
            "файл" or "file" => LooksLikeImage(value) ? CmsFieldType.Image : CmsFieldType.File,
            _ => CmsFieldType.String
        };
    }

    /// <summary>
    /// A blank value stores null. Booleans become JSON true or false. Everything else becomes a
    /// JSON string, so abc is stored as "abc" with quotes.
    /// </summary>
    private static string? SerializeSettingValue(CmsFieldType type, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (type == CmsFieldType.Boolean)
        {
            return JsonSerializer.Serialize(ConvertToBool(value), JsonOptions);
        }

        return JsonSerializer.Serialize(value, JsonOptions);
    }

    /// <summary>
    /// Serializes a chosen subset of each asset's columns as a camelCase JSON array.
    /// </summary>
    private static string? SerializeMediaValue(IEnumerable<CmsMediaAsset> media)
    {
        return JsonSerializer.Serialize(media.Select(asset => new
        {
            asset.Id,
            asset.FileName,
            asset.ContentType,
            asset.StorageKey,
            asset.Url,
            asset.Alt,
            asset.FocalX,
            asset.FocalY
        }).ToArray(), JsonOptions);
    }

    /// <summary>
    /// Returns the string inside a JSON string literal. Text that is not valid JSON comes back
    /// unchanged, so legacy raw values are still readable.
    /// </summary>
    private static string? ReadJsonString(string? valueJson)
    {
        if (string.IsNullOrWhiteSpace(valueJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<string>(valueJson, JsonOptions);
        }
        catch (JsonException)
        {
            return valueJson;
        }
    }

    /// <summary>
    /// Swaps every file link whose id has a new URL and counts each swap in RewrittenLinks. Blank
    /// input is returned untouched.
    /// </summary>
    private static string? RewriteFileLinks(string? value, Dictionary<long, string> urlByLegacyId, BriviBexRentaVelImportResult result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return FileReferenceRegex().Replace(value, match =>
        {
            if (!long.TryParse(match.Groups["id"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ||
                !urlByLegacyId.TryGetValue(id, out var url))
            {
                return match.Value;
            }

            result.RewrittenLinks++;
            return url;
        });
    }

    /// <summary>
    /// Collects links from all inputs, then keeps one reference per id, the first one seen, so its
    /// extension is the one used. Digit runs too long to fit in a long are skipped.
    /// </summary>
    private static FileReference[] ExtractFileReferences(IEnumerable<string> values)
    {
        return values
            .SelectMany(value => FileReferenceRegex().Matches(value)
                .Select(match =>
                {
                    if (!long.TryParse(match.Groups["id"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    {
                        return null;
                    }

                    return new FileReference(id, match.Groups["ext"].Value);
                })
                .Where(reference => reference is not null)
                .Select(reference => reference!))
            .DistinctBy(reference => reference.Id)
            .ToArray();
    }

    /// <summary>
    /// Builds the old site path from id and extension: id 42 with extension jpg gives
    /// /content/cms/files/42.jpg, prefixed by the base URL when one is set.
    /// </summary>
    private static string BuildLegacyMediaUrl(string baseUrl, RentaVelLegacyMedia media)
    {
        var extension = NormalizeExtension(media.Extension);
        var fileName = $"{media.Id.ToString(CultureInfo.InvariantCulture)}{extension}";
        var path = $"/content/cms/files/{fileName}";
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return path;
        }

        return $"{baseUrl}{path}";
    }

    /// <summary>
    /// Uses the legacy description as the file name, after stripping any directory part. The
    /// extension is appended when the name lacks a recognised one: description price list with
    /// extension pdf gives price list.pdf, and a blank description gives 42.pdf. A name that is
    /// still blank falls back to the id-based form.
    /// </summary>
    private static string CreateFileName(RentaVelLegacyMedia media)
    {
        var extension = NormalizeExtension(media.Extension);
        var originalName = string.IsNullOrWhiteSpace(media.Description)
            ? $"{media.Id.ToString(CultureInfo.InvariantCulture)}{extension}"
            : Path.GetFileName(media.Description.Trim());
        if (!HasKnownExtension(originalName))
        {
            originalName += extension;
        }

        return string.IsNullOrWhiteSpace(originalName)
            ? $"{media.Id.ToString(CultureInfo.InvariantCulture)}{extension}"
            : originalName;
    }

    /// <summary>
    /// Requires both an extension and a MIME mapping for it, so report.xyz counts as lacking one.
    /// </summary>
    private static bool HasKnownExtension(string fileName)
    {
        return !string.IsNullOrWhiteSpace(Path.GetExtension(fileName)) &&
               ContentTypes.TryGetContentType(fileName, out _);
    }

    /// <summary>
    /// Adds a leading dot when missing: jpg gives .jpg, and .jpg stays as it is.
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        return extension[0] == '.' ? extension : $".{extension}";
    }

    private static string? NormalizeBaseUrl(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        return baseUrl.Trim().TrimEnd('/');
    }

    private static string? NormalizeLocalFilesRoot(string? localFilesRoot)
    {
        if (string.IsNullOrWhiteSpace(localFilesRoot))
        {
            return null;
        }

        var path = localFilesRoot.Trim();
        if (path.StartsWith("~/", StringComparison.Ordinal))
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);
        }

        return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
    }

    /// <summary>
    /// Looks for the file in four possible layouts under the root, trying the exact {id}{extension}
    /// name first. If that fails it takes the first file matching {id}.*, which catches files whose
    /// stored extension differs, such as 42.JPG or 42.jpeg for a jpg record. Distinct avoids
    /// scanning the same folder twice when combined paths coincide. Returns null when nothing
    /// matches.
    /// </summary>
    private static string? ResolveLocalMediaPath(string localFilesRoot, RentaVelLegacyMedia media)
    {
        if (string.IsNullOrWhiteSpace(localFilesRoot))
        {
            return null;
        }

        var extension = NormalizeExtension(media.Extension);
        var fileName = $"{media.Id.ToString(CultureInfo.InvariantCulture)}{extension}";
        var candidateFolders = new[]
        {
            Path.Combine(localFilesRoot, "content", "cms", "files"),
            Path.Combine(localFilesRoot, "cms", "files"),
            Path.Combine(localFilesRoot, "files"),
            localFilesRoot
        };

        foreach (var folder in candidateFolders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var candidatePath = Path.Combine(folder, fileName);
            if (File.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        var fallbackPrefix = media.Id.ToString(CultureInfo.InvariantCulture) + ".*";
        foreach (var folder in candidateFolders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            var candidatePath = Directory.EnumerateFiles(folder, fallbackPrefix).FirstOrDefault();
            if (candidatePath is not null)
            {
                return candidatePath;
            }
        }

        return null;
    }

    /// <summary>
    /// Parses a comma-separated id list, skipping blanks and non-numbers: "3, x,,5" gives 3 and 5.
    /// The result is lazy and is re-parsed each time it is enumerated.
    /// </summary>
    private static IEnumerable<long> CsvIds(string value)
    {
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => long.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : (long?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// True when no typed column holds a value, which is always the case for image and file
    /// attributes returned by CreateAttribute.
    /// </summary>
    private static bool IsEmptyAttribute(CmsContentAttribute attribute)
    {
        return attribute.StringValue is null &&
               attribute.IntegerValue is null &&
               attribute.DecimalValue is null &&
               attribute.BooleanValue is null &&
               attribute.DateValue is null &&
               attribute.TimeValue is null &&
               attribute.DateTimeValue is null &&
               attribute.JsonValue is null;
    }

    /// <summary>
    /// Returns null only for cast or format errors. An out-of-range number raises
    /// OverflowException, which is not caught here.
    /// </summary>
    private static T? TryConvert<T>(object? value) where T : struct
    {
        try
        {
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Integers are true when non-zero. Strings are parsed as true/false ignoring case, then as
    /// integers. Anything else, including null and decimals, gives false.
    /// </summary>
    private static bool ConvertToBool(object? value)
    {
        return value switch
        {
            bool boolValue => boolValue,
            sbyte sbyteValue => sbyteValue != 0,
            byte byteValue => byteValue != 0,
            short shortValue => shortValue != 0,
            int intValue => intValue != 0,
            long longValue => longValue != 0,
            string stringValue when bool.TryParse(stringValue, out var parsed) => parsed,
            string stringValue when long.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longValue) => longValue != 0,
            _ => false
        };
    }

    /// <summary>
    /// A DateTime keeps its date part; any other value is parsed from its invariant string, and a
    /// failed parse gives null.
    /// </summary>
    private static DateOnly? ConvertToDate(object? value)
    {
        if (value is DateTime dateTime)
        {
            return DateOnly.FromDateTime(dateTime);
        }

        return DateOnly.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// A DateTime is treated as local time, so the offset is the server's local offset at that
    /// date.
    /// </summary>
    private static DateTimeOffset? ConvertToDateTime(object? value)
    {
        if (value is DateTime dateTime)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Local));
        }

        return DateTimeOffset.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Judges by extension only: logo.SVG counts as an image, and a value without an extension does
    /// not.
    /// </summary>
    private static bool LooksLikeImage(string? value)
    {
        var extension = Path.GetExtension(value ?? string.Empty);
        return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".svg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches an old file link with an optional scheme and host, the files path, a numeric id and
    /// an optional extension. For //old.host/content/cms/files/15.png it captures id 15 and
    /// extension .png, and the whole match, host included, is what RewriteFileLinks replaces.
    /// </summary>
    [GeneratedRegex(@"(?:(?:https?:)?//[^""'\s<>]+)?/content/cms/files/(?<id>\d+)(?<ext>\.[A-Za-z0-9]+)?", RegexOptions.IgnoreCase)]
    private static partial Regex FileReferenceRegex();

    /// <summary>
    /// Per-run state shared by every step. The snapshot and result come from ImportAsync, and the
    /// maps are filled in step order and read by later steps.
    /// </summary>
    private sealed class ImportContext(RentaVelLegacySnapshot snapshot, BriviBexRentaVelImportResult result)
    {
        public RentaVelLegacySnapshot Snapshot { get; } = snapshot;
        public BriviBexRentaVelImportResult Result { get; } = result;
        public Dictionary<long, long> ViewIdByLegacyId { get; } = [];
        public Dictionary<long, long> BlockIdByLegacyId { get; } = [];
        public Dictionary<long, long> TemplateIdByLegacyId { get; } = [];
        /// <summary>
        /// Keyed by legacy template id and legacy field id, because one legacy field can be listed
        /// on several templates.
        /// </summary>
        public Dictionary<(long Template, long Field), long> FieldIdByLegacyTemplateAndField { get; } = [];
        public Dictionary<long, long> ContentIdByLegacyId { get; } = [];
        /// <summary>
        /// New content ids claimed during this run; it stops two legacy items from mapping onto the
        /// same existing row.
        /// </summary>
        public HashSet<long> ContentIdsMappedThisRun { get; } = [];
        /// <summary>
        /// Keyed by legacy media id only; filled during media import and link rewriting, and read
        /// when setting values and links are replaced.
        /// </summary>
        public Dictionary<long, string> MediaUrlByLegacyId { get; } = [];
        /// <summary>
        /// Attributes whose media JSON must be rebuilt after the downloads.
        /// </summary>
        public HashSet<long> AffectedMediaAttributeIds { get; } = [];
    }

    /// <summary>
    /// What an asset attaches to: a content item directly, an attribute, or neither;
    /// ResolveMediaBindingAsync never sets both.
    /// </summary>
    private sealed record MediaBinding(
        long? ContentId,
        long? ContentAttributeId);

    /// <summary>
    /// A download prepared before the parallel phase; Index is the item's position in the sorted
    /// media list and is used to put results back in order.
    /// </summary>
    private sealed record PendingMediaDownload(
        int Index,
        RentaVelLegacyMedia LegacyMedia,
        string OldUrl,
        string LocalFilesRoot,
        MediaBinding Binding);

    /// <summary>
    /// A finished download whose asset is not yet saved.
    /// </summary>
    private sealed record DownloadedMedia(
        int Index,
        RentaVelLegacyMedia LegacyMedia,
        string OldUrl,
        CmsMediaAsset Asset);

    /// <summary>
    /// A file id and extension parsed from a link; the extension includes its dot or is empty.
    /// </summary>
    private sealed record FileReference(long Id, string Extension);
}
