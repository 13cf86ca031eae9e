using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ProtonUpdater.Services;
using ProtonUpdater.ViewModels;
using ProtonUpdater.Views;

namespace ProtonUpdater;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window here; any other lifetime gets none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateMainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The main window holding MainView, whose view model reaches the window's storage through StorageService.
    /// </summary>
    public static Window CreateMainWindow()
    {
        var window = new Window { Title = "PROTON Updater", Content = new MainView() };
        // The window has to exist before its view model, because StorageService is built on it.
        window.DataContext = new MainViewModel(new StorageService(window));
        return window;
    }
}
