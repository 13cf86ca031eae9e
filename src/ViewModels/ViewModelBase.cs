/*
 * Common base giving view models property change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ProtonUpdater.ViewModels;

public class ViewModelBase : ObservableObject
{
}
