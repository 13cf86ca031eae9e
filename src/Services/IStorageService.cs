/*
 * Declares how to get an Avalonia storage folder, either from a picker dialog or from a path;
 * either result may be null.
 */
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace ProtonUpdater.Services
{
    public interface IStorageService
    {
        Task<IStorageFolder?> OpenFolderDialogAsync(IStorageFolder? startLocation = null);
        Task<IStorageFolder?> OpenFolderFromPathAsync(string folderPath);
    }
}
