namespace BriviBex.Import.RentaVel;

/// <summary>
/// One legacy setting row; all text fields are non-nullable strings but the constructor does not
/// reject null, so readers should not assume they are filled.
/// </summary>
internal sealed record RentaVelLegacySetting
{
	public RentaVelLegacySetting(long Id, string Alias, string Name, string Value, string Type, string Group)
	{
		this.Id = Id;
		this.Alias = Alias;
		this.Name = Name;
		// Value stays raw text whatever Type says, so a number or boolean setting still has to be
		// parsed before use.
		this.Value = Value;
		this.Type = Type;
		this.Group = Group;
	}

	public long Id { get; init; }

    /// <summary>
    /// source: icb_settings.alias
    /// legacy config key used for direct lookup.
    /// this is the most important field for importer logic.
    /// </summary>
    public string Alias { get; init; }

    /// <summary>
    /// source: icb_settings.name
    /// legacy admin UI label / text title.
    /// usually not enough by itself as a stable key because names are text and may change.
    /// prefer Alias for logic, and use Name as fallback or for admin display.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// source: icb_settings.value
    /// actual stored setting value.
    /// for cross-environment/table-copied import, this can contain table ids such as group_id/item ids.
    /// do not treat it as a final target PK unless it was remapped through Alias or re-queried.
    /// </summary>
    public string Value { get; init; }

    /// <summary>
    /// source: icb_settings.type
    /// legacy setting data type.
    /// observed examples:
    /// - input
    /// - textarea
    /// - text
    /// - number
    /// - image
    /// - boolean
    /// - tags
    /// importer should consider this when normalizing Value.
    /// </summary>
    public string Type { get; init; }

    /// <summary>
    /// source: icb_settings.group
    /// legacy admin grouping / component context.
    /// this is a key clue for grouping imported settings by module/component.
    /// stronger than looking at type alone.
    /// </summary>
    public string Group { get; init; }
}
