using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProtonUpdater.Libraries;
using ProtonUpdater.Services;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ProtonUpdater.ViewModels;

/// <summary>
/// View model of MainView: finds the device, sorts the update files of a folder and uploads them.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Loaded once and shared by every instance, so a status change swaps between these two
    /// objects.
    /// </summary>
    private static readonly IImage OkImage = new Bitmap(AssetLoader.Open(new Uri("avares://ProtonUpdater/Assets/ok.png")));
    private static readonly IImage ErrorImage = new Bitmap(AssetLoader.Open(new Uri("avares://ProtonUpdater/Assets/error.png")));
    private static readonly Assembly ProgramAssembly = typeof(MainViewModel).Assembly;

    private readonly IStorageService _storageService;
    private readonly McuMgr _mcuMgr = new();

    /// <summary>
    /// The version of each image that the last scan read from the device.
    /// </summary>
    private Dictionary<byte, string> _deviceImages = [];

    private List<UpdateFile> _updateFiles = [];
    private List<UpdateFile> _selectedUpdateFiles = [];
    private CancellationTokenSource? _abort;

    [ObservableProperty]
    private string[] _serialPorts = [];

    [ObservableProperty]
    private int _selectedPortIndex = -1;

    /// <summary>
    /// Index 4 selects 115200 in Baudrates.
    /// </summary>
    [ObservableProperty]
    private int _selectedBaudrateIndex = 4;

    [ObservableProperty]
    private IImage? _portStatusImage;

    [ObservableProperty]
    private string _currentFirmware = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFolderSelectionEnabled), nameof(IsSkipOptionEnabled), nameof(IsMaxBaudrateOptionEnabled), nameof(CanStartUpdate))]
    private bool _isIdle = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFolderSelectionEnabled), nameof(IsSkipOptionEnabled), nameof(CanStartUpdate))]
    private bool _deviceFound;

    [ObservableProperty]
    private IImage? _folderStatusImage;

    [ObservableProperty]
    private string? _selectedFolder;

    [ObservableProperty]
    private string _selectedFiles = "";

    [ObservableProperty]
    private string _skippedFiles = "";

    [ObservableProperty]
    private bool _skipUpToDateFiles = true;

    [ObservableProperty]
    private bool _useMaxBaudrate;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private string _timeRemaining = "";

    [ObservableProperty]
    private double _taskProgress;

    [ObservableProperty]
    private double _totalProgress;

    [ObservableProperty]
    private bool _canAbort;

    public MainViewModel(IStorageService storageService)
    {
        _storageService = storageService;
    }

    public int[] Baudrates { get; } = [9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600];

    public string InfoTitle { get; } = ProgramAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? "";

    public string InfoVersion { get; } = ProgramAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    public string InfoDescription { get; } = ProgramAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "";

    public string InfoNotes { get; } = ProgramAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    public bool IsFolderSelectionEnabled => IsIdle && DeviceFound;

    public bool IsSkipOptionEnabled => IsIdle && DeviceFound;

    public bool IsMaxBaudrateOptionEnabled => IsIdle;

    /// <summary>
    /// _selectedUpdateFiles raises no change, so SortUpdateFiles raises CanStartUpdate itself.
    /// </summary>
    public bool CanStartUpdate => IsIdle && DeviceFound && _selectedUpdateFiles.Count > 0;

    /// <summary>
    /// Asks each serial port in turn for its image state and selects the first port that answers.
    /// </summary>
    [RelayCommand]
    private async Task ScanDevices()
    {
        IsIdle = false;
        Status = "Scanning for devices...";
        DeviceFound = false;
        // Cleared before scanning, so a failed scan keeps no versions of an earlier device and
        // nothing is skipped.
        _deviceImages = [];
        SerialPorts = SerialPort.GetPortNames();
        var baudrate = Baudrates[SelectedBaudrateIndex];
        // Stops at the first port that answers. A port that fails to open or gives a bad reply
        // throws and is passed over.
        for (var i = 0; i < SerialPorts.Length && !DeviceFound; i++)
        {
            try
            {
                // Disposed after each try, so the port is closed again before the next port or
                // before StartUpdate opens it.
                using var port = new SerialPort(SerialPorts[i], baudrate);
                // Task.Run keeps the blocking serial I/O off the UI thread.
                _deviceImages = await Task.Run(() => _mcuMgr.ReadImageStateAsync(port));
                SelectedPortIndex = i;
                DeviceFound = true;
            }
            catch (Exception)
            {
                // No device answers on this port.
            }
        }

        PortStatusImage = DeviceFound ? OkImage : ErrorImage;
        CurrentFirmware = string.Join(", ", _deviceImages.Select(image => $"image {image.Key}: {image.Value}"));
        // SelectedPortIndex is only read when a device was found.
        Status = DeviceFound ? "Device found on " + SerialPorts[SelectedPortIndex] : "No device found.";
        // Re-checks the loaded files against the versions just read.
        SortUpdateFiles();
        IsIdle = true;
    }

    [RelayCommand]
    private async Task OpenFolder()
    {
        // The dialog opens at the folder chosen before, if there is one.
        var startLocation = SelectedFolder is null ? null : await _storageService.OpenFolderFromPathAsync(SelectedFolder);
        var folder = await _storageService.OpenFolderDialogAsync(startLocation);
        if (folder is null)
        {
            return;
        }

        // Falls back to the URI when the folder has no local path.
        SelectedFolder = folder.TryGetLocalPath() ?? folder.Path.ToString();
        _updateFiles = [];
        await foreach (var item in folder.GetItemsAsync())
        {
            if (item is IStorageFile file && file.Name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) &&
                await ReadFirmwareVersionAsync(file) is { } version)
            {
                // The image number is the number that the name ends with, 0 when it ends in none.
                byte.TryParse(Regex.Match(file.Name, @"(\d+)\.bin$", RegexOptions.IgnoreCase).Groups[1].Value, out var image);
                // A number above 255, as in name_300.bin, also fails the parse and gives image 0.
                _updateFiles.Add(new UpdateFile(file, image, version));
            }
        }

        // Files are sent in name order.
        _updateFiles = [.. _updateFiles.OrderBy(updateFile => updateFile.File.Name)];
        FolderStatusImage = _updateFiles.Count > 0 ? OkImage : ErrorImage;
        if (_updateFiles.Count == 0)
        {
            Status = "The folder holds no update file.";
        }

        SortUpdateFiles();
    }

    [RelayCommand]
    private async Task StartUpdate()
    {
        IsIdle = false;
        CanAbort = true;
        _abort = new CancellationTokenSource();
        var token = _abort.Token;
        // A copy, so the files sent are those selected at start.
        var files = _selectedUpdateFiles.ToList();
        // Max baudrate overrides the choice for this update only and leaves SelectedBaudrateIndex
        // unchanged.
        var baudrate = UseMaxBaudrate ? Baudrates.Max() : Baudrates[SelectedBaudrateIndex];
        var stopwatch = Stopwatch.StartNew();
        var index = 0;
        // Progress created here posts its reports to the UI thread.
        var progress = new Progress<(int, float)>(report =>
        {
            TaskProgress = report.Item2;
            // index is shared with the loop and counts the files already sent. With 2 files, the
            // first done and the second at 50, this gives (100 + 50) / 2 = 75.
            TotalProgress = (index * 100.0 + report.Item2) / files.Count;
            // Without a first report there is no rate to estimate from, and dividing by 0 would
            // fail.
            if (TotalProgress > 0)
            {
                // Remaining = elapsed × (100 − p) / p. For example, 30 s at 25 % gives 90 s.
                TimeRemaining = TimeSpan.FromSeconds(Math.Round(stopwatch.Elapsed.TotalSeconds * (100 - TotalProgress) / TotalProgress)).ToString();
            }
        });
        string? error = null;
        try
        {
            using var port = new SerialPort(SerialPorts[SelectedPortIndex], baudrate);
            // The token is checked before each file, so after an abort no further file is started.
            for (; index < files.Count && !token.IsCancellationRequested; index++)
            {
                var updateFile = files[index];
                Status = $"Sending {updateFile.File.Name} to image {updateFile.Image}...";
                await Task.Run(() => _mcuMgr.UploadImageAsync(updateFile.Image, updateFile.File, port, progress, token));
            }
        }
        catch (Exception e)
        {
            error = e.Message;
        }

        // A cancelled upload fails with the file's name, so a cancelled token tells an abort apart.
        Status = token.IsCancellationRequested ? "Update aborted." : error is null ? "Update finished." : "Update failed: " + error;
        TimeRemaining = "";
        CanAbort = false;
        IsIdle = true;
    }

    [RelayCommand]
    private void Abort() => _abort?.Cancel();

    partial void OnSkipUpToDateFilesChanged(bool value) => SortUpdateFiles();

    /// <summary>
    /// Selects the update files, skipping those at the device's version when SkipUpToDateFiles is ticked.
    /// </summary>
    private void SortUpdateFiles()
    {
        var skipped = _updateFiles.Where(updateFile => SkipUpToDateFiles &&
            _deviceImages.TryGetValue(updateFile.Image, out var version) && version == updateFile.Version).ToList();
        _selectedUpdateFiles = [.. _updateFiles.Except(skipped)];
        SelectedFiles = string.Join(", ", _selectedUpdateFiles.Select(updateFile => updateFile.File.Name));
        SkippedFiles = string.Join(", ", skipped.Select(updateFile => updateFile.File.Name));
        OnPropertyChanged(nameof(CanStartUpdate));
    }

    /// <summary>
    /// Reads the version of the file's MCUboot image header, as the device reports it.
    /// </summary>
    /// <returns>The version, or null when the file does not start with an MCUboot image header.</returns>
    private static async Task<string?> ReadFirmwareVersionAsync(IStorageFile file)
    {
        await using var stream = await file.OpenReadAsync();
        // 28 bytes cover the magic word at offset 0 and the version at offsets 20 to 27.
        var header = new byte[28];
        // A file shorter than the header returns a short count instead of throwing, and is
        // rejected.
        if (await stream.ReadAtLeastAsync(header, header.Length, false) < header.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x96f3b83d)
        {
            return null;
        }

        var build = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24));
        return $"{header[20]}.{header[21]}.{BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(22))}" + (build != 0 ? $".{build}" : "");
    }

    private sealed record UpdateFile(IStorageFile File, byte Image, string Version);
}
