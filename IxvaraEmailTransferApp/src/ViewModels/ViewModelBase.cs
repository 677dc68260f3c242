using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixvara.EmailTransfer.App.ViewModels;

/// <summary>
/// Shared base, so every view model gets the toolkit's property change notification.
/// </summary>
public abstract class ViewModelBase : ObservableObject {
}
