using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvara.EmailTransfer.Core.Configuration;
using Ixvara.EmailTransfer.Core.Jobs;
using MailKit;
using MailKit.Net.Imap;

namespace Ixvara.EmailTransfer.App.ViewModels;

/// <summary>
/// The configuration window over the program's ConfigStore. Nothing reaches config.json before Save.
/// </summary>
public sealed partial class ConfigWindowViewModel : ViewModelBase {
  private readonly ConfigStore m_configStore;
  private readonly JobStateStore m_jobStateStore;

  [ObservableProperty] private string m_configFilePath = "";
  [ObservableProperty] private string m_defaultStorageDirectory = "";
  [ObservableProperty] private string m_defaultImapHost = "";
  /// <summary>
  /// 993 and 587 only hold until InitializeAsync, which overwrites every field from the loaded
  /// config.
  /// </summary>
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
    // The loader hands back the store's own LoadOrCreateAsync, so each call reads the config as it
    // stands then.
    m_jobStateStore = new JobStateStore(configStore, () => configStore.LoadOrCreateAsync());
  }

  public async Task InitializeAsync() {
    var cfg = await m_configStore.LoadOrCreateAsync();
    ConfigFilePath = m_configStore.ConfigFilePath;
    DefaultStorageDirectory = cfg.DefaultStorageDirectory;
    DefaultImapHost = cfg.DefaultServers.IncomingHost;
    DefaultImapPort = cfg.DefaultServers.IncomingPort;
    DefaultImapUseSsl = cfg.DefaultServers.IncomingUseSsl;
    DefaultSmtpHost = cfg.DefaultServers.OutgoingHost;
    DefaultSmtpPort = cfg.DefaultServers.OutgoingPort;
    DefaultSmtpUseSsl = cfg.DefaultServers.OutgoingUseSsl;
    EncryptionKeyBase64 = cfg.Encryption.KeyBase64;

    // Cleared first so that calling InitializeAsync again does not list the jobs twice.
    Jobs.Clear();
    foreach (var job in cfg.UnfinishedJobs) {
      // The path and time are worked out from the job id on each load, not read from the config.
      job.StateFilePath = m_jobStateStore.GetJobStateFilePath(job.JobId);
      // Null when the state file is missing, e.g. after DeleteJobStateFile.
      job.LastModified = File.Exists(job.StateFilePath) ? File.GetLastWriteTime(job.StateFilePath) : null;
      Jobs.Add(job);
    }

    StatusMessage = $"Loaded {ConfigFilePath}";
  }

  /// <summary>
  /// Deletes the job's state file if it is there; the job stays in the list.
  /// </summary>
  public void DeleteJobStateFile(string jobId) {
    var path = m_jobStateStore.GetJobStateFilePath(jobId);
    if (File.Exists(path))
      File.Delete(path);
  }

  /// <summary>
  /// Hands the directory to the desktop's file manager (xdg-open on Linux).
  /// </summary>
  [RelayCommand]
  private void OpenConfigDirectory() {
    var dir = m_configStore.ConfigDirectory;
    try {
      // Checked first so the status line names the missing path.
      if (!Directory.Exists(dir))
        throw new DirectoryNotFoundException($"{dir} does not exist.");

      // UseShellExecute hands the path to the desktop instead of running it. The returned process,
      // if any, is disposed at once and never awaited.
      Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true })?.Dispose();
      StatusMessage = $"Opened {dir}";
    }
    catch (Exception ex) {
      StatusMessage = "Could not open the config directory: " + ex.Message;
    }
  }

  [RelayCommand]
  private void GenerateKey() {
    // Only the field changes. The stored key is replaced on Save.
    EncryptionKeyBase64 = EncryptionSettings.CreateNew().KeyBase64;
    StatusMessage = "Generated a new key. Once saved, older job state files can't be read.";
  }

  [RelayCommand]
  private void ClearJobs() {
    // Only the in-memory list changes. State files stay on disk.
    Jobs.Clear();
    StatusMessage = "Cleared the job list. Save to keep it cleared.";
  }

  /// <summary>
  /// One row for each file and folder directly under the config directory; a folder's size and
  /// counts take in everything below it.
  /// </summary>
  [RelayCommand]
  private void ScanConfigDirectory() {
    // Rows from any earlier scan, config or IMAP, are dropped first.
    DirectoryEntries.Clear();
    var root = new DirectoryInfo(m_configStore.ConfigDirectory);
    foreach (var entry in root.EnumerateFileSystemInfos().OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)) {
      if (entry is DirectoryInfo dir) {
        // AllDirectories: with jobs/one.bin and jobs/a/b/two.bin this gives 2 files, and the next
        // count gives 2 folders, a and a/b.
        var files = dir.GetFiles("*", SearchOption.AllDirectories);
        DirectoryEntries.Add(new DirectoryEntryViewModel {
          Name = dir.Name,
          FullPath = dir.FullName,
          Type = "Directory",
          SizeBytes = files.Sum(f => f.Length),
          FileCount = files.Length,
          DirectoryCount = dir.GetDirectories("*", SearchOption.AllDirectories).Length
        });
      }
      else if (entry is FileInfo file) {
        // For files, FileCount and DirectoryCount keep their defaults.
        DirectoryEntries.Add(new DirectoryEntryViewModel { Name = file.Name, FullPath = file.FullName, Type = "File", SizeBytes = file.Length });
      }
    }

    StatusMessage = $"Scanned {root.FullName}: {DirectoryEntries.Count} entries.";
  }

  /// <summary>
  /// One row for each folder of the selected job's source account: the size of its messages, their
  /// count as Files and its direct sub-folders as Dirs.
  /// </summary>
  [RelayCommand]
  private async Task ScanImapAsync() {
    if (SelectedImapJob is null) {
      StatusMessage = "Select a job to scan its source account.";
      return;
    }

    try {
      // Null means there is no state file. A file that can't be read throws into the catch below
      // instead.
      var state = await m_jobStateStore.TryLoadDecryptedAsync(SelectedImapJob.JobId);
      if (state is null) {
        StatusMessage = $"Job {SelectedImapJob.JobId} has no state file.";
        return;
      }

      using var client = new ImapClient();
      // Connects with the source account and password stored in the job's decrypted state, not
      // with the defaults on this form.
      await EmailTransferJob.ConnectAsync(
        client,
        new EmailAccountSpec { Host = state.SourceHost, Port = state.SourcePort, UseSsl = state.SourceUseSsl, Username = state.SourceEmail },
        new EmailAccountSecrets { Password = state.SourcePassword },
        CancellationToken.None);

      var folders = new List<IMailFolder>();
      // Only personal namespaces are listed. Shared and other users' namespaces are not scanned.
      foreach (var ns in client.PersonalNamespaces)
        folders.AddRange(await client.GetFoldersAsync(ns));

      // Cleared only once login and listing have succeeded, so a failed connection keeps the
      // earlier rows.
      DirectoryEntries.Clear();
      foreach (var folder in folders.OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)) {
        await folder.OpenAsync(FolderAccess.ReadOnly);
        // 0 to -1 fetches every message. A size the server leaves out counts as 0.
        var messages = await folder.FetchAsync(0, -1, MessageSummaryItems.Size);
        DirectoryEntries.Add(new DirectoryEntryViewModel {
          Name = folder.FullName,
          FullPath = folder.FullName,
          Type = "IMAP folder",
          SizeBytes = messages.Sum(m => (long)(m.Size ?? 0)),
          FileCount = folder.Count,
          DirectoryCount = folders.Count(f => f.ParentFolder?.FullName == folder.FullName)
        });
      }

      // A clean logout. On an exception, using disposes the client without one.
      await client.DisconnectAsync(true);
      StatusMessage = $"Scanned {state.SourceEmail}@{state.SourceHost}: {DirectoryEntries.Count} folders.";
    }
    catch (Exception ex) {
      StatusMessage = "IMAP scan failed: " + ex.Message;
    }
  }

  [RelayCommand]
  private async Task SaveAsync() {
    // Loaded again so that jobs registered since the window opened are not lost with other fields.
    var cfg = await m_configStore.LoadOrCreateAsync();
    cfg.DefaultStorageDirectory = DefaultStorageDirectory;
    cfg.DefaultServers.IncomingHost = DefaultImapHost;
    cfg.DefaultServers.IncomingPort = DefaultImapPort;
    cfg.DefaultServers.IncomingUseSsl = DefaultImapUseSsl;
    cfg.DefaultServers.OutgoingHost = DefaultSmtpHost;
    cfg.DefaultServers.OutgoingPort = DefaultSmtpPort;
    cfg.DefaultServers.OutgoingUseSsl = DefaultSmtpUseSsl;
    cfg.Encryption.KeyBase64 = EncryptionKeyBase64;
    // The saved list is the window's own, so ClearJobs followed by Save empties it on disk.
    cfg.UnfinishedJobs = Jobs.ToList();
    await m_configStore.SaveAsync(cfg);
    StatusMessage = "Saved.";

    // Raised only after the save finishes. A save that throws skips the close and leaves the
    // window open.
    if (RequestCloseAsync is not null)
      await RequestCloseAsync(true);
  }

  [RelayCommand]
  private async Task CancelAsync() {
    // Nothing is written. The flag false tells the closer the config was not saved.
    if (RequestCloseAsync is not null)
      await RequestCloseAsync(false);
  }
}
