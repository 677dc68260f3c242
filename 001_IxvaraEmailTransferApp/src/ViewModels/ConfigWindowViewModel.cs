using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvara.EmailTransfer.Core.Configuration;

namespace Ixvara.EmailTransfer.App.ViewModels;

/// <summary>
/// The configuration window over the program's ConfigStore.
/// </summary>
public sealed partial class ConfigWindowViewModel : ViewModelBase {
  private readonly ConfigStore m_configStore;

  [ObservableProperty] private string m_configFilePath = "";
  [ObservableProperty] private string m_defaultStorageDirectory = "";
  [ObservableProperty] private string m_defaultImapHost = "";
  [ObservableProperty] private int m_defaultImapPort = 993;
  [ObservableProperty] private bool m_defaultImapUseSsl = true;
  [ObservableProperty] private string m_defaultSmtpHost = "";
  [ObservableProperty] private int m_defaultSmtpPort = 587;
  [ObservableProperty] private bool m_defaultSmtpUseSsl = true;
  [ObservableProperty] private string m_encryptionKeyBase64 = "";
  [ObservableProperty] private JobResumeInfo? m_selectedImapJob;
  [ObservableProperty] private string m_statusMessage = "";

  public ObservableCollection<JobResumeInfo> Jobs { get; } = new();
  public ObservableCollection<DirectoryEntryViewModel> DirectoryEntries { get; } = new();

  /// <summary>
  /// Raised to close the window; the flag says whether the config was saved.
  /// </summary>
  public event Func<bool, Task>? RequestCloseAsync;

  public ConfigWindowViewModel(ConfigStore configStore) {
    m_configStore = configStore;
  }

  public Task InitializeAsync() => Task.CompletedTask;

  public void DeleteJobStateFile(string jobId) {
  }

  [RelayCommand]
  private void OpenConfigDirectory() {
  }

  [RelayCommand]
  private void GenerateKey() {
  }

  [RelayCommand]
  private void ClearJobs() {
  }

  [RelayCommand]
  private void ScanConfigDirectory() {
  }

  [RelayCommand]
  private Task ScanImapAsync() => Task.CompletedTask;

  [RelayCommand]
  private Task SaveAsync() => Task.CompletedTask;

  [RelayCommand]
  private async Task CancelAsync() {
    if (RequestCloseAsync is not null)
      await RequestCloseAsync(false);
  }
}
