// Stands in for the BriviBex CMS: the media storage the host hands to its modules.
namespace BriviBex.Abstractions;

/// <summary>
/// Stores uploaded files and gives their public URLs.
/// </summary>
public interface IBriviBexStorage
{
    /// <summary>
    /// Saves the content of a file and describes the stored copy.
    /// </summary>
    Task<BriviBexStorageSaveResult> SaveAsync(BriviBexStorageSaveRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the public URL of a stored file, or null when the key is blank.
    /// </summary>
    string? GetUrl(string storageKey);
}

/// <summary>
/// Describes a file to store.
/// </summary>
public sealed class BriviBexStorageSaveRequest
{
    /// <summary>
    /// Gets or sets the file content.
    /// </summary>
    public required Stream Content { get; set; }

    /// <summary>
    /// Gets or sets the original file name.
    /// </summary>
    public required string FileName { get; set; }

    /// <summary>
    /// Gets or sets the MIME type.
    /// </summary>
    public required string ContentType { get; set; }

    /// <summary>
    /// Gets or sets the storage folder.
    /// </summary>
    public string? Folder { get; set; }
}

/// <summary>
/// Describes a stored file.
/// </summary>
public sealed record BriviBexStorageSaveResult(string FileName, string ContentType, long Size, string StorageKey, string? Url);

/// <summary>
/// Stores files in a folder on disk and serves them under a public URL prefix.
/// </summary>
public sealed class BriviBexFileSystemStorage(string rootPath, string publicPrefix) : IBriviBexStorage
{
    /// <inheritdoc />
    public async Task<BriviBexStorageSaveResult> SaveAsync(BriviBexStorageSaveRequest request, CancellationToken cancellationToken)
    {
        var name = $"{Guid.NewGuid():N}{Path.GetExtension(request.FileName)}";
        var storageKey = string.IsNullOrWhiteSpace(request.Folder) ? name : $"{request.Folder.Trim('/')}/{name}";
        var path = Path.Combine(rootPath, storageKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using (var target = File.Create(path))
        {
            await request.Content.CopyToAsync(target, cancellationToken);
        }

        return new BriviBexStorageSaveResult(request.FileName, request.ContentType, new FileInfo(path).Length, storageKey, GetUrl(storageKey));
    }

    /// <inheritdoc />
    public string? GetUrl(string storageKey)
    {
        return string.IsNullOrWhiteSpace(storageKey) ? null : $"{publicPrefix.TrimEnd('/')}/{storageKey}";
    }
}
