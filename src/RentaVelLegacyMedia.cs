/*
 * Holds one legacy media row as a record whose constructor copies each argument unchanged into the
 * matching init-only property, with no checks.
 */
namespace BriviBex.Import.RentaVel;

internal sealed record RentaVelLegacyMedia
{
	public RentaVelLegacyMedia(string Table, long Id, long? RefId, string Extension, string Description, int Order, string? Field)
	{
		this.Table = Table;
		this.Id = Id;
		this.RefId = RefId;
		this.Extension = Extension;
		this.Description = Description;
		this.Order = Order;
		this.Field = Field;
	}

	public string Table { get; init; }
	public long Id { get; init; }
	/// <summary>
	/// Nullable, so a row may carry no reference id.
	/// </summary>
	public long? RefId { get; init; }
	public string Extension { get; init; }
	public string Description { get; init; }
	public int Order { get; init; }
	public string? Field { get; init; }
}
