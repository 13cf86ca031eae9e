/*
 * Wraps a window's storage provider so callers can pick a folder through a dialog or resolve one
 * from a path; both return null when nothing is chosen or found.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;
using System;

namespace ProtonUpdater.Services;
public class StorageService : IStorageService
{
    private readonly Window _target;
    public StorageService(Window window)
    {
        _target = window;
    }

    public async Task<IStorageFolder?> OpenFolderDialogAsync(IStorageFolder? startLocation = null)
    {
        var folders = await _target.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Open Folder",
            SuggestedStartLocation = startLocation,
        });
        // A cancelled picker yields an empty list, which maps to null; only the first folder is
        // used.
        return folders.Count >= 1 ? folders[0] : null;
    }

    public async Task<IStorageFolder?> OpenFolderFromPathAsync(string folderPath)
    {
        return await _target.StorageProvider.TryGetFolderFromPathAsync(folderPath);
    }
}
