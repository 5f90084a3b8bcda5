/*
 * Immutable, value-compared records hold legacy view, field, template and block rows; templates
 * and blocks refer to other rows only through plain string columns rather than typed collections.
 */
namespace BriviBex.Import.RentaVel
{
    internal sealed record RentaVelLegacyView(
        long Id,
        string Alias,
        string Name,
        string Path,
        int Order);

    internal sealed record RentaVelLegacyField(
        long Id,
        string Alias,
        string Name,
        string Type,
        string Group,
        bool IsSystem,
        bool Hidden);

    internal sealed record RentaVelLegacyTemplate(
        long Id,
        string Alias,
        string Name,
        string ViewIds,
        int Order,
        bool AllowChildren,
        string FieldIds,
        string ChildTemplateIds);

    /// <summary>
    /// RootContentId is nullable, so a block may carry no root content.
    /// </summary>
    internal sealed record RentaVelLegacyBlock(
        long Id,
        string Alias,
        string Name,
        int Order,
        string TemplateIds,
        long? RootContentId);
}
