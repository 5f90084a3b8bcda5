namespace BriviBex.Import.RentaVel;

/// <summary>
/// One row of legacy block content; the positional constructor copies each argument as is, so
/// nothing here checks ranges, nulls or whether ParentId points at a real row.
/// </summary>
internal sealed record RentaVelLegacyContent
{
	/// <summary>
	/// Parameters are in the same order as the properties, so a caller passing positionally must
	/// keep that order; RedirectUrl and Url are plain strings with no null check here.
	/// </summary>
	public RentaVelLegacyContent(long Id, long BlockId, long TemplateId, long? ParentId, string Url, string Name, int Order, bool IsHome, bool Active, bool AllowDelete, bool IncludeInSitemap, bool RedirectEnabled, bool RedirectPermanent, string RedirectUrl, IReadOnlyDictionary<string, object?> Values)
    {
        this.Id = Id;
        this.BlockId = BlockId;
        this.TemplateId = TemplateId;
        this.ParentId = ParentId;
        this.Url = Url;
        this.Name = Name;
        this.Order = Order;
        this.IsHome = IsHome;
        this.Active = Active;
        this.AllowDelete = AllowDelete;
        this.IncludeInSitemap = IncludeInSitemap;
        this.RedirectEnabled = RedirectEnabled;
        this.RedirectPermanent = RedirectPermanent;
        this.RedirectUrl = RedirectUrl;
        this.Values = Values;
    }

	public long Id { get; init; }
    /// <summary>
    /// source: icb_block_contents.block_id
    /// legacy FK to icb_blocks.id.
    /// current meaning: identifies the owning block/module instance for this content row.
    /// </summary>
    public long BlockId { get; init; }

    /// <summary>
    /// source: icb_block_contents.block_template_id
    /// legacy FK to icb_tpl.id, not icb_block_templates.id.
    /// current meaning: identifies the active container/page template selected for this content row.
    /// it is not the module's base block template.
    /// </summary>
    public long TemplateId { get; init; }
    /// <summary>
    /// source: icb_block_contents.parent_id
    /// legacy self FK to icb_block_contents.id.
    /// current meaning: when set, this content row is not an independent editable page content but a
    /// dependent section/block content nested inside another content.
    ///
    /// import impact:
    /// - treat a non-null Parent_Id as a child content, not a top-level content
    /// - child content should usually not be imported as an editable cms_content page
    /// - child content should usually not create a page url
    /// - child content should usually not be included in top-level content tree/listing,
    ///   except when the target model intentionally needs nested content support
    /// - child content should normally be attached as nested data/value of its parent entity
    /// - this is especially important for generic-menu style contents, where an item has
    ///   title/description/link/published and may also own another generic-menu content
    /// - if nested content is not supported by the target model, skip child content and
    ///   prevent it from becoming a standalone page
    /// </summary>
    public long? ParentId { get; init; }
    public string Url { get; init; }
    public string Name { get; init; }
    public int Order { get; init; }
    public bool IsHome { get; init; }
    public bool Active { get; init; }
    public bool AllowDelete { get; init; }
    public bool IncludeInSitemap { get; init; }
    /// <summary>
    /// RedirectUrl and RedirectPermanent only carry meaning when RedirectEnabled is true; the
    /// record itself does not enforce that pairing.
    /// </summary>
    public bool RedirectEnabled { get; init; }
    public bool RedirectPermanent { get; init; }
    public string RedirectUrl { get; init; }
    /// <summary>
    /// Field values keyed by name; entries may hold null, and the dictionary reference is kept as
    /// given, so callers should not mutate the source afterwards.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Values { get; init; }
}
