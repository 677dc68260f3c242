/*
 * Runs one email transfer job for a tab. The view binds to the source and destination settings
 * held here; these are turned into a job definition and run by the transfer engine on a worker
 * thread. Progress from the engine is copied into bound properties and per-folder lines. Settings,
 * passwords and progress are saved through the job state store so TryResumeAsync can restore a tab
 * later. The job id is added to the config's unfinished-jobs list when a run starts and removed
 * only when the run completes. The start and cancel commands share one cancellation source, and
 * which of them is available follows RunState.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvara.EmailTransfer.Core.Configuration;
using Ixvara.EmailTransfer.Core.Jobs;

namespace Ixvara.EmailTransfer.App.ViewModels;

public sealed partial class JobTabViewModel : ViewModelBase {
  private readonly ConfigStore m_configStore;
  private readonly Func<Task<AppConfig>> m_getConfig;
  private readonly JobStateStore m_jobStateStore;
  /// <summary>
  /// One engine instance serves both folder listing and runs.
  /// </summary>
  private readonly EmailTransferJob m_jobEngine = new EmailTransferJob();
  /// <summary>
  /// Holds the current run's source, or null when no run is active. StartAsync clears it only if it
  /// still holds that run's own source, so a newer run's source is not dropped.
  /// </summary>
  private CancellationTokenSource? m_cts;
  /// <summary>
  /// MinValue lets the first save pass the one-second throttle in PersistStateAsync.
  /// </summary>
  private DateTimeOffset m_lastPersistUtc = DateTimeOffset.MinValue;

  [ObservableProperty] private string m_jobId;
  [ObservableProperty] private string m_displayName = "";
  [ObservableProperty] private JobRunState m_runState;
  [ObservableProperty] private string m_statusText = "Not started";

  [ObservableProperty] private string m_sourceHost = "";
  [ObservableProperty] private int m_sourcePort = 993;
  [ObservableProperty] private bool m_sourceUseSsl = true;
  [ObservableProperty] private string m_sourceUsername = "";
  [ObservableProperty] private string m_sourcePassword = "";

  /// <summary>
  /// These strings are the values compared in BuildDefinition and TryResumeAsync; anything other
  /// than "Imap" is treated as a local directory.
  /// </summary>
  public IReadOnlyList<string> DestinationModes { get; } = new[] { "LocalDirectory", "Imap" };
  [ObservableProperty] private string m_destinationMode;

  [ObservableProperty] private string m_localDirectoryPath = "";

  [ObservableProperty] private string m_destHost = "";
  [ObservableProperty] private int m_destPort = 993;
  [ObservableProperty] private bool m_destUseSsl = true;
  [ObservableProperty] private string m_destUsername = "";
  [ObservableProperty] private string m_destPassword = "";

  public ObservableCollection<FolderItemViewModel> FolderItems { get; } = new();

  [ObservableProperty] private int m_totalMessages;
  [ObservableProperty] private int m_totalTransferred;
  [ObservableProperty] private string m_currentFolder = "";
  [ObservableProperty] private int m_currentFolderTotal;
  [ObservableProperty] private int m_currentFolderTransferred;

  public ObservableCollection<FolderProgressLineViewModel> FolderProgressLines { get; } = new();

  public JobTabViewModel(ConfigStore configStore, Func<Task<AppConfig>> getConfig) {
    m_configStore = configStore;
    m_getConfig = getConfig;
    m_jobStateStore = new JobStateStore(configStore, getConfig);
    // A new tab gets a fresh id of 32 hex digits without hyphens; TryResumeAsync replaces it with
    // the saved one.
    JobId = Guid.NewGuid().ToString("N");
    DestinationMode = "LocalDirectory";

    // Not awaited, so the constructor returns before the config is read.
    LoadDefaultsAsync();
  }

  private async Task LoadDefaultsAsync() {
    try {
      var cfg = await m_getConfig();
      // The default path is applied only if the field is still blank, so a path typed or restored
      // meanwhile is kept.
      if (string.IsNullOrWhiteSpace(LocalDirectoryPath))
        LocalDirectoryPath = cfg.DefaultStorageDirectory;
    }
    catch {
      // ignore
    }
  }

  /// <summary>
  /// Fraction done, e.g. 25 of 100 gives 0.25; a zero total gives 0 instead of dividing by zero.
  /// </summary>
  public double TotalProgress => TotalMessages > 0 ? (double)TotalTransferred / TotalMessages : 0;

  public double CurrentFolderProgress => CurrentFolderTotal > 0 ? (double)CurrentFolderTransferred / CurrentFolderTotal : 0;

  public async Task TryResumeAsync(string jobId) {
    var state = await m_jobStateStore.TryLoadDecryptedAsync(jobId);
    if (state is null)
      return;

    JobId = state.JobId;
    DisplayName = state.DisplayName;
    // A job saved as Running was cut off mid-run, so it is shown as resumable rather than running,
    // and restored as Cancelled so that it can be started again.
    RunState = state.RunState == JobRunState.Running ? JobRunState.Cancelled : state.RunState;
    // The status text is chosen from the saved state before the Running-to-Cancelled remap.
    StatusText = state.RunState switch {
      JobRunState.Running   => "Resumable (was running)",
      JobRunState.Failed    => "Failed (resumable)",
      _                     => state.RunState.ToString()
    };

    SourceUsername = state.SourceEmail;
    SourceHost = state.SourceHost;
    SourcePort = state.SourcePort;
    SourceUseSsl = state.SourceUseSsl;
    SourcePassword = state.SourcePassword;

    DestinationMode = state.DestinationKind == "Imap" ? "Imap" : "LocalDirectory";
    LocalDirectoryPath = state.LocalDirectoryPath ?? "";
    DestHost = state.DestinationHost ?? "";
    // Missing destination values fall back to the same defaults a new tab uses.
    DestPort = state.DestinationPort ?? 993;
    DestUseSsl = state.DestinationUseSsl ?? true;
    DestUsername = state.DestinationEmail ?? "";
    DestPassword = state.DestinationPassword ?? "";

    TotalMessages = state.Progress.TotalMessages;
    TotalTransferred = state.Progress.TotalTransferred;
    CurrentFolder = state.Progress.CurrentFolder;
    CurrentFolderTotal = state.Progress.CurrentFolderTotal;
    CurrentFolderTransferred = state.Progress.CurrentFolderTransferred;
    // These two computed properties have no generated notification, so it is raised here after
    // their inputs change.
    OnPropertyChanged(nameof(TotalProgress));
    OnPropertyChanged(nameof(CurrentFolderProgress));
  }

  [RelayCommand]
  private async Task RefreshFoldersAsync() {
    StatusText = "Connecting…";
    var def = BuildDefinition();
    try {
      // CancellationToken.None means the Cancel command cannot stop a listing.
      var folders = await m_jobEngine.ListFoldersAsync(def, CancellationToken.None);
      FolderItems.Clear();
      // The list is rebuilt sorted case-insensitively with every folder selected, so earlier
      // selections are lost. Without a listing, FolderItems is empty and the definition carries an
      // empty folder list.
      foreach (var f in folders.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        FolderItems.Add(new FolderItemViewModel(f) { IsSelected = true });

      StatusText = $"Found {FolderItems.Count} folders";
    }
    catch (Exception ex) {
      StatusText = "Folder listing failed: " + ex.Message;
    }
  }

  [RelayCommand(CanExecute = nameof(CanStart))]
  private async Task StartAsync() {
    // Disposes any source left from an earlier run before a new one is made.
    if (m_cts is not null) {
      await m_cts.CancelAsync();
      m_cts.Dispose();
      m_cts = null;
    }

    var cts = new CancellationTokenSource();
    m_cts = cts;
    var ct = cts.Token;

    RunState = JobRunState.Running;
    StatusText = "Running";
    // CanStart and CanCancel depend on RunState, so both commands are re-queried.
    StartCommand.NotifyCanExecuteChanged();
    CancelCommand.NotifyCanExecuteChanged();

    var def = BuildDefinition();
    // The job is listed as unfinished before its first save. That save runs while RunState is
    // Running, so it may be skipped by the throttle.
    await RegisterAsUnfinishedAsync(def);
    await PersistStateAsync(def, null);

    try {
      // If the token is already cancelled, the task never starts and the cancelled branch below
      // runs.
      await Task.Run(async () => {
        await m_jobEngine.RunAsync(def, progress => {
          // Progress callbacks arrive on the worker thread, so all bound properties and the
          // progress lines are updated on the UI thread. Invoke waits for that update, so the
          // engine's shared snapshot is read before it changes again and every update comes before
          // the run's end is shown. The save is not awaited, so a failure while persisting here
          // is not seen by the surrounding try.
          Avalonia.Threading.Dispatcher.UIThread.Invoke(async () => {
            CurrentFolder = progress.CurrentFolder;
            CurrentFolderTotal = progress.CurrentFolderTotal;
            CurrentFolderTransferred = progress.CurrentFolderTransferred;
            TotalMessages = progress.TotalMessages;
            TotalTransferred = progress.TotalTransferred;
            StatusText = $"Transferring… {TotalTransferred}/{TotalMessages}";
            UpdateFolderProgressLines(progress);
            OnPropertyChanged(nameof(TotalProgress));
            OnPropertyChanged(nameof(CurrentFolderProgress));
            await PersistStateAsync(def, null);
          });
        }, ct);
      }, ct);

      // Only completion removes the job from the unfinished list; its saved state file is not
      // rewritten here.
      RunState = JobRunState.Completed;
      StatusText = "Completed";
      await UnregisterAsUnfinishedAsync();
    }
    catch (OperationCanceledException) {
      // A cancelled job stays registered as unfinished. Because RunState is no longer Running,
      // this save skips the throttle.
      RunState = JobRunState.Cancelled;
      StatusText = "Cancelled";
      await PersistStateAsync(def, null);
    }
    catch (Exception ex) {
      RunState = JobRunState.Failed;
      StatusText = "Failed: " + ex.Message;
      // The exception's full text is stored as LastError.
      await PersistStateAsync(def, ex);
    }
    finally {
      if (ReferenceEquals(m_cts, cts))
        m_cts = null;

      cts.Dispose();
      StartCommand.NotifyCanExecuteChanged();
      CancelCommand.NotifyCanExecuteChanged();
    }
  }

  /// <summary>
  /// Completed and Running both block a start.
  /// </summary>
  private bool CanStart() => RunState is JobRunState.NotStarted or JobRunState.Cancelled or JobRunState.Failed;

  [RelayCommand(CanExecute = nameof(CanCancel))]
  private void Cancel() => m_cts?.Cancel();

  private bool CanCancel() => RunState == JobRunState.Running;

  private EmailTransferJobDefinition BuildDefinition() {
    // Folders go in the order shown, identified by FullName.
    var selected = FolderItems.Where(f => f.IsSelected).Select(f => f.FullName).ToList();

    var def = new EmailTransferJobDefinition {
      JobId = JobId,
      DisplayName = DisplayName,
      SourceAccount = new EmailAccountSpec {
        Host = SourceHost,
        Port = SourcePort,
        UseSsl = SourceUseSsl,
        Username = SourceUsername
      },
      SourceSecrets = new EmailAccountSecrets {
        Password = SourcePassword
      },
      SelectedFolders = selected
    };

    // An exact, case-sensitive match selects the IMAP destination.
    if (DestinationMode == "Imap") {
      def.Destination = new ImapAppendDestination {
        Account = new EmailAccountSpec {
          Host = DestHost,
          Port = DestPort,
          UseSsl = DestUseSsl,
          Username = DestUsername
        },
        Secrets = new EmailAccountSecrets { Password = DestPassword }
      };
    }
    else {
      // A blank path falls back to a IxvaraEmailTransfer folder under My Documents. The saved
      // state records this resolved path.
      def.Destination = new LocalDirectoryDestination {
        DirectoryPath = string.IsNullOrWhiteSpace(LocalDirectoryPath)
          ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IxvaraEmailTransfer")
          : LocalDirectoryPath
      };
    }

    return def;
  }

  private async Task PersistStateAsync(EmailTransferJobDefinition def, Exception? error) {
    var now = DateTimeOffset.UtcNow;
    // Saves during a run are throttled to at most one per second, and a call inside that window is
    // dropped, so the stored snapshot can lag the last progress shown. The save on failure or
    // cancel always goes through.
    if (RunState == JobRunState.Running && now - m_lastPersistUtc < TimeSpan.FromSeconds(1))
      return;

    // The timestamp is taken before the save, so a failed save still starts a new throttle window.
    m_lastPersistUtc = now;

    // Progress is read from the bound properties, which the UI-thread callback has just set.
    var state = new EmailTransferJobState {
      JobId = def.JobId,
      DisplayName = def.DisplayName,
      LastUpdatedUtc = now,
      RunState = RunState,
      SourceEmail = def.SourceAccount.Username,
      SourceHost = def.SourceAccount.Host,
      SourcePort = def.SourceAccount.Port,
      SourceUseSsl = def.SourceAccount.UseSsl,
      SourcePassword = def.SourceSecrets.Password,
      DestinationKind = def.Destination.Kind,
      Progress = new JobProgressSnapshot {
        CurrentFolder = CurrentFolder,
        CurrentFolderTotal = CurrentFolderTotal,
        CurrentFolderTransferred = CurrentFolderTransferred,
        TotalMessages = TotalMessages,
        TotalTransferred = TotalTransferred
      },
      LastError = error?.ToString()
    };

    // Only the active destination kind's fields are filled; the others stay unset and
    // TryResumeAsync maps them to defaults.
    if (def.Destination is LocalDirectoryDestination local) {
      state.LocalDirectoryPath = local.DirectoryPath;
    }
    else if (def.Destination is ImapAppendDestination imap) {
      state.DestinationEmail = imap.Account.Username;
      state.DestinationHost = imap.Account.Host;
      state.DestinationPort = imap.Account.Port;
      state.DestinationUseSsl = imap.Account.UseSsl;
      state.DestinationPassword = imap.Secrets.Password;
    }

    await m_jobStateStore.SaveEncryptedAsync(state);
  }

  private void UpdateFolderProgressLines(JobProgressSnapshot progress) {
    // A snapshot with no folder name leaves the lines unchanged.
    if (string.IsNullOrWhiteSpace(progress.CurrentFolder))
      return;

    // Folders are matched case-insensitively, so "Inbox" and "INBOX" share one line.
    var line = FolderProgressLines.FirstOrDefault(x => string.Equals(x.FolderName, progress.CurrentFolder, StringComparison.OrdinalIgnoreCase));
    if (line is null) {
      line = new FolderProgressLineViewModel(progress.CurrentFolder);
      FolderProgressLines.Add(line);
    }

    // After this loop exactly one line is active.
    foreach (var l in FolderProgressLines)
      l.IsActive = ReferenceEquals(l, line);

    line.Total = progress.CurrentFolderTotal;
    line.Transferred = progress.CurrentFolderTransferred;
    // For example, 3 of 12 gives 0.25; a total of zero or less gives 0.
    line.Progress = progress.CurrentFolderTotal <= 0 ? 0 : (double)progress.CurrentFolderTransferred / progress.CurrentFolderTotal;
  }

  private async Task RegisterAsUnfinishedAsync(EmailTransferJobDefinition def) {
    var cfg = await m_getConfig();
    // Restarting a cancelled or failed job adds no second entry, and the config is not saved in
    // that case.
    if (cfg.UnfinishedJobs.Any(j => j.JobId == def.JobId))
      return;

    cfg.UnfinishedJobs.Add(new JobResumeInfo {
      JobId = def.JobId,
      DisplayName = def.DisplayName,
      LastUpdatedUtc = DateTimeOffset.UtcNow
    });

    await m_configStore.SaveAsync(cfg);
  }

  private async Task UnregisterAsUnfinishedAsync() {
    var cfg = await m_getConfig();
    // Removes every entry with this id, and saves the config even when none matched.
    cfg.UnfinishedJobs.RemoveAll(j => j.JobId == JobId);
    await m_configStore.SaveAsync(cfg);
  }
}
