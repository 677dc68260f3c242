using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixvara.EmailTransfer.App.ViewModels;

/// <summary>
/// One source folder in a job tab's list; only checked folders are transferred.
/// </summary>
public sealed partial class FolderItemViewModel : ViewModelBase {
  public FolderItemViewModel(string fullName) {
    FullName = fullName;
  }

  public string FullName { get; }

  [ObservableProperty] private bool m_isSelected;
}
