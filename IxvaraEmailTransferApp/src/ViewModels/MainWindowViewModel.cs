using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvara.EmailTransfer.Core.Configuration;

namespace Ixvara.EmailTransfer.App.ViewModels;

/// <summary>
/// The job tabs of the main window, all over the one ConfigStore of the program.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase {
  public MainWindowViewModel(ConfigStore configStore) {
    ConfigStore = configStore;
  }

  public ConfigStore ConfigStore { get; }

  public ObservableCollection<JobTabViewModel> Tabs { get; } = new();

  [ObservableProperty] private JobTabViewModel? m_selectedTab;

  /// <summary>
  /// Restores one tab for each unfinished job, or opens one new tab when there are none. A state
  /// file that can't be read leaves its tab with the reason in StatusText.
  /// </summary>
  public async Task LoadAsync() {
    var cfg = await ConfigStore.LoadOrCreateAsync();
    foreach (var job in cfg.UnfinishedJobs) {
      var tab = CreateTab();
      tab.JobId = job.JobId;
      tab.DisplayName = job.DisplayName;
      try {
        await tab.TryResumeAsync(job.JobId);
      }
      catch (Exception ex) {
        tab.StatusText = "Could not restore job state: " + ex.Message;
      }

      Tabs.Add(tab);
    }

    if (Tabs.Count == 0)
      NewJob();

    SelectedTab = Tabs[0];
  }

  [RelayCommand]
  private void NewJob() {
    var tab = CreateTab();
    Tabs.Add(tab);
    SelectedTab = tab;
  }

  private JobTabViewModel CreateTab() => new(ConfigStore, () => ConfigStore.LoadOrCreateAsync());
}
