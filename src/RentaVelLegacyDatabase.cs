/*
 * Reads a legacy MySQL content database into one in-memory snapshot. A single connection is
 * opened, and seven loaders run one after another on it. Each loader calls QueryAsync to turn its
 * query's result set into a list of column-name-to-value dictionaries, then maps each row to a
 * record through the Read helpers. Those helpers give defaults for missing or NULL columns, which
 * keeps the mapping code free of null checks. The connection is disposed once the snapshot is
 * built.
 */
using System.Globalization;
using MySqlConnector;

namespace BriviBex.Import.RentaVel;

internal static class RentaVelLegacyDatabase
{
    public static async Task<RentaVelLegacySnapshot> LoadAsync(string connectionString, CancellationToken cancellationToken)
    {
        // The connection lives until LoadAsync returns, so every loader must finish before it is
        // disposed.
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        // Each loader is awaited in turn in initializer order. A single MySqlConnection cannot run
        // two commands at once, so these calls must not be made concurrent.
        return new RentaVelLegacySnapshot
        {
            Views = await LoadViewsAsync(connection, cancellationToken),
            Fields = await LoadFieldsAsync(connection, cancellationToken),
            Templates = await LoadTemplatesAsync(connection, cancellationToken),
            Blocks = await LoadBlocksAsync(connection, cancellationToken),
            Contents = await LoadContentsAsync(connection, cancellationToken),
            Settings = await LoadSettingsAsync(connection, cancellationToken),
            Media = await LoadMediaAsync(connection, cancellationToken)
        };
    }

    private static async Task<IReadOnlyList<RentaVelLegacyView>> LoadViewsAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        // Rows come back sorted by view_order, and view_id breaks ties, so equal orders still give
        // a stable sequence.
        var rows = await QueryAsync(connection, "select view_id, view_name, view_friendly_name, view_path, view_order from views order by view_order, view_id", cancellationToken);
        return rows.Select(row => new RentaVelLegacyView(
            ReadLong(row, "view_id"),
            ReadString(row, "view_name"),
            ReadString(row, "view_friendly_name"),
            ReadString(row, "view_path"),
            ReadInt(row, "view_order"))).ToArray();
    }

    private static async Task<IReadOnlyList<RentaVelLegacyField>> LoadFieldsAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        var rows = await QueryAsync(connection, "select field_id, field_name, field_friendly_name, field_type, field_group, field_system, field_hidden from fields order by field_id", cancellationToken);
        return rows.Select(row => new RentaVelLegacyField(
            ReadLong(row, "field_id"),
            ReadString(row, "field_name"),
            ReadString(row, "field_friendly_name"),
            ReadString(row, "field_type"),
            ReadString(row, "field_group"),
            ReadBool(row, "field_system"),
            ReadBool(row, "field_hidden"))).ToArray();
    }

    private static async Task<IReadOnlyList<RentaVelLegacyTemplate>> LoadTemplatesAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        // template_views, template_fields and template_templates are read as plain strings and are
        // not parsed here.
        var rows = await QueryAsync(connection, "select template_id, template_name, template_friendly_name, template_views, template_order, template_allow_subpartitions, template_fields, template_templates from templates order by template_order, template_id", cancellationToken);
        return rows.Select(row => new RentaVelLegacyTemplate(
            ReadLong(row, "template_id"),
            ReadString(row, "template_name"),
            ReadString(row, "template_friendly_name"),
            ReadString(row, "template_views"),
            ReadInt(row, "template_order"),
            ReadBool(row, "template_allow_subpartitions"),
            ReadString(row, "template_fields"),
            ReadString(row, "template_templates"))).ToArray();
    }

    private static async Task<IReadOnlyList<RentaVelLegacyBlock>> LoadBlocksAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        // block_content_root may be NULL, so it is read as a nullable long and not defaulted to 0.
        var rows = await QueryAsync(connection, "select block_id, block_name, block_friendly_name, block_order, block_templates, block_content_root from blocks order by block_order, block_id", cancellationToken);
        return rows.Select(row => new RentaVelLegacyBlock(
            ReadLong(row, "block_id"),
            ReadString(row, "block_name"),
            ReadString(row, "block_friendly_name"),
            ReadInt(row, "block_order"),
            ReadString(row, "block_templates"),
            ReadNullableLong(row, "block_content_root"))).ToArray();
    }

    private static async Task<IReadOnlyList<RentaVelLegacyContent>> LoadContentsAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        // MySQL sorts the boolean "content_root is not null" with false first, so rows without a
        // root come before child rows. Within each group, rows then sort by order and id. The
        // query selects every column because the raw row is also handed to the record.
        var rows = await QueryAsync(connection, "select * from contents order by content_root is not null, content_order, content_id", cancellationToken);
        return rows.Select(row => new RentaVelLegacyContent(
            ReadLong(row, "content_id"),
            ReadLong(row, "content_block"),
            ReadLong(row, "content_template"),
            ReadNullableLong(row, "content_root"),
            ReadString(row, "content_url"),
            ReadString(row, "content_name"),
            ReadInt(row, "content_order"),
            ReadBool(row, "content_main"),
            ReadBool(row, "content_active", true),
            ReadBool(row, "content_allow_deleted", true),
            ReadBool(row, "content_in_sitemap"),
            ReadBool(row, "content_allow_redirect"),
            ReadBool(row, "content_redirect_permanent"),
            ReadNullableString(row, "content_redirect_url"),
            row)).ToArray();
    }

    private static async Task<IReadOnlyList<RentaVelLegacySetting>> LoadSettingsAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        // var_value stays nullable, so a NULL setting can be told apart from an empty one.
        var rows = await QueryAsync(connection, "select var_id, var_name, var_friendly_name, var_value, var_type, var_group from vars order by var_group, var_id", cancellationToken);
        return rows.Select(row => new RentaVelLegacySetting(
            ReadLong(row, "var_id"),
            ReadString(row, "var_name"),
            ReadString(row, "var_friendly_name"),
            ReadNullableString(row, "var_value"),
            ReadString(row, "var_type"),
            ReadString(row, "var_group"))).ToArray();
    }

    private static async Task<IReadOnlyList<RentaVelLegacyMedia>> LoadMediaAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        // Files and images are merged into one list, with every file first and then every image.
        // Each record is tagged with its source table name so that equal ids from the two tables
        // can be told apart.
        var result = new List<RentaVelLegacyMedia>();

        // file_ref may be NULL, so it is read as a nullable long.
        var files = await QueryAsync(connection, "select file_id, file_ref, file_extension, file_desc, file_order, file_field from files order by file_order, file_id", cancellationToken);
        result.AddRange(files.Select(row => new RentaVelLegacyMedia(
            "files",
            ReadLong(row, "file_id"),
            ReadNullableLong(row, "file_ref"),
            ReadString(row, "file_extension"),
            ReadNullableString(row, "file_desc"),
            ReadInt(row, "file_order"),
            ReadString(row, "file_field"))));

        var images = await QueryAsync(connection, "select image_id, image_ref, image_extension, image_desc, image_order, image_field from images order by image_order, image_id", cancellationToken);
        result.AddRange(images.Select(row => new RentaVelLegacyMedia(
            "images",
            ReadLong(row, "image_id"),
            ReadNullableLong(row, "image_ref"),
            ReadString(row, "image_extension"),
            ReadNullableString(row, "image_desc"),
            ReadInt(row, "image_order"),
            ReadString(row, "image_field"))));

        return result;
    }

    /// <summary>
    /// Reads the whole result set into memory before returning. Callers can therefore map rows
    /// after the reader is closed, and the next query can use the same connection.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> QueryAsync(MySqlConnection connection, string commandText, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(commandText, connection);
        // The timeout is in seconds and gives large tables two minutes per query.
        command.CommandTimeout = 120;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Keys ignore case, so a lookup such as "Content_Id" still finds the column
            // "content_id".
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < reader.FieldCount; index++)
            {
                // DBNull is stored as null, so the Read helpers only need to check for null. A
                // repeated column name keeps the value of the last such column.
                row[reader.GetName(index)] = await reader.IsDBNullAsync(index, cancellationToken) ? null : reader.GetValue(index);
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Returns an empty string for both a missing column and a NULL value.
    /// </summary>
    internal static string ReadString(IReadOnlyDictionary<string, object?> row, string name) =>
        ReadNullableString(row, name) ?? string.Empty;

    /// <summary>
    /// Non-string values are formatted with the invariant culture, so a decimal such as 1.5 becomes
    /// "1.5" and not "1,5".
    /// </summary>
    internal static string? ReadNullableString(IReadOnlyDictionary<string, object?> row, string name)
    {
        return row.TryGetValue(name, out var value) && value is not null
            ? Convert.ToString(value, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Unlike the other helpers, this one uses the indexer, so a missing column throws
    /// KeyNotFoundException. A NULL value converts to 0.
    /// </summary>
    internal static long ReadLong(IReadOnlyDictionary<string, object?> row, string name) =>
        Convert.ToInt64(row[name], CultureInfo.InvariantCulture);

    internal static long? ReadNullableLong(IReadOnlyDictionary<string, object?> row, string name)
    {
        return row.TryGetValue(name, out var value) && value is not null
            ? Convert.ToInt64(value, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// A missing or NULL column gives 0. A value outside the int range throws OverflowException.
    /// </summary>
    internal static int ReadInt(IReadOnlyDictionary<string, object?> row, string name)
    {
        return row.TryGetValue(name, out var value) && value is not null
            ? Convert.ToInt32(value, CultureInfo.InvariantCulture)
            : 0;
    }

    /// <summary>
    /// Handles the many ways a flag can be stored. Integer types count as true when non-zero.
    /// Strings are tried first as "true" or "false" in any case, then as integers, so "1" is true
    /// and "0" is false. A string such as "yes" matches neither and falls to defaultValue, as does
    /// any type not listed.
    /// </summary>
    internal static bool ReadBool(IReadOnlyDictionary<string, object?> row, string name, bool defaultValue = false)
    {
        if (!row.TryGetValue(name, out var value) || value is null)
        {
            return defaultValue;
        }

        return value switch
        {
            bool boolValue => boolValue,
            sbyte signedByteValue => signedByteValue != 0,
            byte byteValue => byteValue != 0,
            short shortValue => shortValue != 0,
            int intValue => intValue != 0,
            long longValue => longValue != 0,
            string stringValue when bool.TryParse(stringValue, out var parsedBoolValue) => parsedBoolValue,
            string stringValue when long.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLongValue) => parsedLongValue != 0,
            _ => defaultValue
        };
    }
}
