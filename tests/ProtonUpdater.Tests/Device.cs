using System.Buffers.Binary;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using ProtonUpdater.Services;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ProtonUpdater.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProtonUpdater.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A serial port, Device.Port, with the device stand-in behind it (images such as "0=1.0.0"), or
/// without images only the given socat address. GetPortNames lists it in the README's test namespace.
/// </summary>
internal sealed class Device : IDisposable
{
    public const string Port = "/dev/ttyUSB9";
    private readonly string _link = Path.Combine(Directory.CreateTempSubdirectory().FullName, "device");
    private readonly Process _socat;

    public Device(string[]? images, string peer = "")
    {
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} {(images is null ? peer : $"pty,raw,echo=0,link={_link}")}");
        while (!File.Exists(Port) || (images is not null && !File.Exists(_link)))
        {
            Thread.Sleep(20);
        }

        if (images is not null)
        {
            Stub = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "DeviceStub.dll"), _link, .. images]);
        }
    }

    public Process? Stub { get; }

    public void Dispose()
    {
        foreach (var process in new[] { Stub, _socat })
        {
            process?.Kill();
            process?.WaitForExit();
        }

        File.Delete(Port);
    }

    /// <summary>
    /// A new folder holding the given files; an update file gets an MCUboot header with its version.
    /// </summary>
    public static string Folder(params (string Name, byte Major, byte Minor, ushort Revision, uint Build, int Size)[] files)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in files)
        {
            var data = new byte[file.Size];
            Random.Shared.NextBytes(data);
            if (file.Size >= 28)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(data, 0x96f3b83d);
                (data[20], data[21]) = (file.Major, file.Minor);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(22), file.Revision);
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(24), file.Build);
            }

            File.WriteAllBytes(Path.Combine(folder, file.Name), data);
        }

        return folder;
    }
}

/// <summary>
/// Hands back the folder at Path for the folder dialog, as the headless platform has no picker.
/// </summary>
internal sealed class FolderService(string path) : IStorageService
{
    private readonly Window _window = new();

    public string Path { get; set; } = path;

    public IStorageFolder? StartLocation { get; private set; }

    public Task<IStorageFolder?> OpenFolderDialogAsync(IStorageFolder? startLocation = null)
    {
        StartLocation = startLocation;
        return OpenFolderFromPathAsync(Path);
    }

    public Task<IStorageFolder?> OpenFolderFromPathAsync(string folderPath) => _window.StorageProvider.TryGetFolderFromPathAsync(folderPath);
}
