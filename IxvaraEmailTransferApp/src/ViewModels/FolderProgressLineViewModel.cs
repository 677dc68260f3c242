using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixvara.EmailTransfer.App.ViewModels;

/// <summary>
/// Progress of one folder in a run; Progress is Transferred / Total, from 0 to 1.
/// </summary>
public sealed partial class FolderProgressLineViewModel : ViewModelBase {
  public FolderProgressLineViewModel(string folderName) {
    FolderName = folderName;
  }

  public string FolderName { get; }

  [ObservableProperty] private bool m_isActive;
  [ObservableProperty] private int m_total;
  [ObservableProperty] private int m_transferred;
  [ObservableProperty] private double m_progress;
}
