/*
 * Avalonia user control code-behind; its constructor builds the visual tree declared in the paired
 * AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ProtonUpdater.ViewModels;

namespace ProtonUpdater.Views;

public partial class MainView : UserControl
{ 
    public MainView()
    {
        // Must run before any code touches named child controls, which exist only after loading.
        InitializeComponent();
    }
}
