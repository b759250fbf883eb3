// Stand-in for CommunityToolkit.Maui (not served here): a plain folder picker the host sets; the default one says no picker is available.
namespace CommunityToolkit.Maui.Storage;

public interface IFolderPicker
{
    Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default);
}

public record Folder(string Path, string Name);

public class FolderPickerResult
{
    public FolderPickerResult(Folder? folder, Exception? exception)
    {
        Folder = folder;
        Exception = exception;
    }

    public Folder? Folder { get; }
    public Exception? Exception { get; }
    public bool IsSuccessful => Exception is null && Folder is not null;
}

public static class FolderPicker
{
    public static IFolderPicker Default { get; set; } = new UnavailableFolderPicker();

    sealed class UnavailableFolderPicker : IFolderPicker
    {
        public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new FolderPickerResult(null,
                new NotSupportedException("No folder picker is available on this platform.")));
    }
}
