namespace Oblatix.CyveTor.Shared.Screenshots.Store.Provider;

/// <summary>
/// A file store for screenshots addressed by '/'-separated paths: files are read and written as streams,
/// directories listed and deleted.
/// </summary>
public interface IScreenshotStoreProvider
{
    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Opens the file for reading; throws <see cref="FileNotFoundException"/> where there is none.
    /// </summary>
    Task<Stream> OpenFileReadStreamAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// Opens the file for writing, replacing any file at the path.
    /// </summary>
    Task<Stream> OpenFileWriteStreamAsync(string path, CancellationToken cancellationToken);

    Task DeleteDirectoryAsync(string path, DeleteDirectoryCondition condition, CancellationToken cancellationToken);

    Task DeleteFileAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// The names of the directories directly in the directory.
    /// </summary>
    IAsyncEnumerable<string> GetDirectoriesAsync(string path, CancellationToken cancellationToken);

    /// <summary>
    /// The names of the files directly in the directory.
    /// </summary>
    IAsyncEnumerable<string> GetFilesAsync(string path, CancellationToken cancellationToken);
}
