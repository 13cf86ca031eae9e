using System.Diagnostics;
using System.IO.Ports;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ProtonUpdater.Libraries;
using ProtonUpdater.ViewModels;
using ProtonUpdater.Views;

namespace ProtonUpdater.Tests;

public class MainViewModelTests
{
    /// <summary>
    /// Matches the versions that Device is started with in these tests.
    /// </summary>
    private const string Firmware = "image 0: 1.0.0, image 1: 2.1.0";

    [AvaloniaFact]
    public void MainWindowShowsMainViewWithTheAssemblysInfo()
    {
        var window = App.CreateMainWindow();
        window.Show();

        var viewModel = Assert.IsType<MainViewModel>(window.DataContext);
        Assert.IsType<MainView>(window.Content);
        // Every image with a width must have loaded its source, so the asset URIs have to resolve.
        Assert.All(window.GetVisualDescendants().OfType<Image>().Where(image => image.Width > 0), image => Assert.NotNull(image.Source));
        Assert.Equal(("PROTON Updater", "1.0.0"), (viewModel.InfoTitle, viewModel.InfoVersion));
        Assert.StartsWith("Updates the firmware of a PROTON device", viewModel.InfoDescription);
        Assert.StartsWith("Copyright", viewModel.InfoNotes);
    }

    [AvaloniaFact]
    public async Task ScanSelectsThePortWhereTheDeviceAnswers()
    {
        var viewModel = new MainViewModel(new FolderService(""));
        // No Device is running yet, so no port answers.
        await viewModel.ScanDevicesCommand.ExecuteAsync(null);
        Assert.Equal(("No device found.", ""), (viewModel.Status, viewModel.CurrentFirmware));
        // Kept so the second scan can be shown to swap to the other image.
        var errorImage = viewModel.PortStatusImage;

        using var device = new Device(["0=1.0.0", "1=2.1.0"]);
        await viewModel.ScanDevicesCommand.ExecuteAsync(null);

        Assert.Equal(Device.Port, viewModel.SerialPorts[viewModel.SelectedPortIndex]);
        Assert.Equal(Firmware, viewModel.CurrentFirmware);
        Assert.NotSame(errorImage, viewModel.PortStatusImage);
        Assert.True(viewModel.IsFolderSelectionEnabled);
    }

    [Fact]
    public async Task ImageStateReadRejectsAnEchoOfItsRequest()
    {
        // This device echoes the request, which must not pass as an answer.
        using var echo = new Device(null, "PIPE");
        using var port = new SerialPort(Device.Port, 115200);

        await Assert.ThrowsAsync<InvalidDataException>(() => new McuMgr().ReadImageStateAsync(port));
    }

    [AvaloniaFact]
    public async Task OpenFolderSelectsOrSkipsUpdateFilesByTheDevicesVersions()
    {
        using var device = new Device(["0=1.0.0", "1=2.1.0"]);
        // The tuple numbers after the name start with major, minor, revision and build. Only the
        // proton files are expected to count as update files.
        var folder = Device.Folder(("proton_0.bin", 1, 0, 0, 0, 100), ("proton_1.bin", 2, 1, 0, 7, 100), ("notes.bin", 0, 0, 0, 0, 10), ("readme.txt", 1, 0, 0, 0, 100));
        var storage = new FolderService(folder);
        var viewModel = await ScannedWithFolder(storage);

        Assert.Equal((folder, "proton_1.bin", "proton_0.bin"), (viewModel.SelectedFolder, viewModel.SelectedFiles, viewModel.SkippedFiles));
        viewModel.SkipUpToDateFiles = false;
        Assert.Equal(("proton_0.bin, proton_1.bin", ""), (viewModel.SelectedFiles, viewModel.SkippedFiles));
        var okImage = viewModel.FolderStatusImage;

        // The second folder holds no .bin file.
        storage.Path = Device.Folder(("readme.txt", 1, 0, 0, 0, 100));
        await viewModel.OpenFolderCommand.ExecuteAsync(null);

        // The dialog must start at the folder opened before.
        Assert.Equal(folder, storage.StartLocation?.TryGetLocalPath());
        Assert.Equal(("The folder holds no update file.", ""), (viewModel.Status, viewModel.SelectedFiles));
        Assert.NotSame(okImage, viewModel.FolderStatusImage);
        Assert.False(viewModel.CanStartUpdate);
    }

    [AvaloniaFact]
    public async Task UpdateUploadsEachSelectedFileToItsImage()
    {
        using var device = new Device(["0=1.0.0", "1=2.1.0"]);
        // Both versions differ from the device's, so both files are sent.
        var viewModel = await ScannedWithFolder(new FolderService(Device.Folder(("proton_0.bin", 1, 1, 0, 0, 10000), ("proton_1.bin", 2, 2, 3, 0, 5000))));

        await viewModel.StartUpdateCommand.ExecuteAsync(null);
        Assert.Equal(("Update finished.", 100.0, 100.0), (viewModel.Status, viewModel.TaskProgress, viewModel.TotalProgress));

        // The rescan reads the uploaded versions, so both files now count as up to date.
        await viewModel.ScanDevicesCommand.ExecuteAsync(null);
        Assert.Equal("image 0: 1.1.0, image 1: 2.2.3", viewModel.CurrentFirmware);
        Assert.Equal("proton_0.bin, proton_1.bin", viewModel.SkippedFiles);
    }

    [AvaloniaFact]
    public async Task UpdateRunsAtTheMaximumBaudrateWhenTicked()
    {
        using var device = new Device(["0=1.0.0"]);
        // A large file keeps the port open long enough to read its speed during the upload.
        var viewModel = await ScannedWithFolder(new FolderService(Device.Folder(("proton.bin", 1, 1, 0, 0, 400000))));
        viewModel.UseMaxBaudrate = true;
        string? speed = null;
        // The speed is read at the first progress report, while the upload holds the port open.
        viewModel.PropertyChanged += (_, e) => speed ??= e.PropertyName == nameof(viewModel.TaskProgress) ? Stty("speed") : null;

        await viewModel.StartUpdateCommand.ExecuteAsync(null);

        Assert.Equal(("921600", "Update finished."), (speed, viewModel.Status));
        // The selected baudrate stays as it was.
        Assert.Equal(115200, viewModel.Baudrates[viewModel.SelectedBaudrateIndex]);
    }

    [AvaloniaFact]
    public async Task AbortStopsTheUploadAndSendsNoFurtherFile()
    {
        using var device = new Device(["0=1.0.0", "1=2.1.0"]);
        // The first file is large, so the abort lands during its upload, and the second file must
        // never be sent.
        var folder = Device.Folder(("proton_0.bin", 1, 1, 0, 0, 400000), ("proton_1.bin", 2, 2, 0, 0, 100));
        var viewModel = await ScannedWithFolder(new FolderService(folder));
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(viewModel.TaskProgress) && viewModel.TaskProgress > 0)
            {
                Assert.True(viewModel.CanAbort);
                viewModel.AbortCommand.Execute(null);
            }
        };

        await viewModel.StartUpdateCommand.ExecuteAsync(null);
        Assert.Equal("Update aborted.", viewModel.Status);

        await viewModel.ScanDevicesCommand.ExecuteAsync(null);
        // Neither image's version has changed after the abort.
        Assert.Equal(Firmware, viewModel.CurrentFirmware);

        // An upload that is cancelled before its next chunk fails instead of returning as done.
        var file = await new Window().StorageProvider.TryGetFileFromPathAsync(Path.Combine(folder, "proton_1.bin"));
        using var port = new SerialPort(Device.Port, 115200);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new McuMgr().UploadImageAsync(1, file!, port, null, new CancellationToken(true)));
    }

    [AvaloniaFact]
    public async Task UpdateFailsWhenTheDeviceStopsAnswering()
    {
        using var device = new Device(["0=1.0.0"]);
        var viewModel = await ScannedWithFolder(new FolderService(Device.Folder(("proton.bin", 1, 1, 0, 0, 100))));
        // The device stops answering after the scan, before the update starts.
        device.Stub!.Kill();

        await viewModel.StartUpdateCommand.ExecuteAsync(null);

        // The upload's error names the file it failed on.
        Assert.Equal("Update failed: Failed to program file: proton.bin", viewModel.Status);
        Assert.True(viewModel.IsIdle);
    }

    private static async Task<MainViewModel> ScannedWithFolder(FolderService storage)
    {
        var viewModel = new MainViewModel(storage);
        await viewModel.ScanDevicesCommand.ExecuteAsync(null);
        await viewModel.OpenFolderCommand.ExecuteAsync(null);
        return viewModel;
    }

    private static string Stty(string setting)
    {
        // stty -F prints the settings of the given port rather than of the terminal.
        using var stty = Process.Start(new ProcessStartInfo("stty", ["-F", Device.Port, setting]) { RedirectStandardOutput = true })!;
        return stty.StandardOutput.ReadToEnd().Trim();
    }
}
