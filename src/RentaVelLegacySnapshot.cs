/*
 * Bundles the legacy lists of views, fields, templates, blocks, contents, settings and media into
 * one object whose lists can be set only during initialization.
 */
namespace BriviBex.Import.RentaVel;

internal sealed class RentaVelLegacySnapshot
{
    /// <summary>
    /// Each list defaults to an empty array, so a list left unset reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<RentaVelLegacyView> Views { get; init; } = Array.Empty<RentaVelLegacyView>();
    public IReadOnlyList<RentaVelLegacyField> Fields { get; init; } = Array.Empty<RentaVelLegacyField>();
    public IReadOnlyList<RentaVelLegacyTemplate> Templates { get; init; } = Array.Empty<RentaVelLegacyTemplate>();
    public IReadOnlyList<RentaVelLegacyBlock> Blocks { get; init; } = Array.Empty<RentaVelLegacyBlock>();
    public IReadOnlyList<RentaVelLegacyContent> Contents { get; init; } = Array.Empty<RentaVelLegacyContent>();
	public IReadOnlyList<RentaVelLegacySetting> Settings { get; init; } = Array.Empty<RentaVelLegacySetting>();
    public IReadOnlyList<RentaVelLegacyMedia> Media { get; init; } = Array.Empty<RentaVelLegacyMedia>();
}
