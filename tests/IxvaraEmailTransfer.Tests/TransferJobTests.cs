/*
 * Runs the job tab's view model end to end against the IMAP server fixture that xUnit shares
 * across the "imap" collection. Each test first resets the server's mailboxes to the listed
 * folders and message counts, then builds jobs over a throwaway config store and drives their
 * commands. It checks status text, counters, written .eml files or the destination mailbox. The
 * resume tests depend on job state that one view model saves in the store and a fresh one loads by
 * JobId.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Ixvara.EmailTransfer.App.ViewModels;
using Ixvara.EmailTransfer.Core.Configuration;
using Ixvara.EmailTransfer.Core.Jobs;
using MailKit;

namespace Ixvara.EmailTransfer.Tests;

/// <summary>
/// The job tab's jobs against the project's Dovecot server.
/// </summary>
[Collection("imap")]
public class TransferJobTests
{
    /// <summary>
    /// Shared with other tests in the collection, so every test resets it before use.
    /// </summary>
    private readonly ImapServer m_server;

    public TransferJobTests(ImapServer server)
    {
        m_server = server;
    }

    /// <summary>
    /// Every job built from one store shares that store's saved state, which the resume tests rely
    /// on; the password parameter lets a test supply a wrong or empty one.
    /// </summary>
    private static JobTabViewModel NewJob(ConfigStore store, string password = ImapServer.SourcePassword) =>
        new(store, () => store.LoadOrCreateAsync())
        {
            DisplayName = "test job",
            SourceHost = ImapServer.Host,
            SourcePort = ImapServer.Port,
            SourceUseSsl = false,
            SourceUsername = ImapServer.SourceUser,
            SourcePassword = password
        };

    /// <summary>
    /// Points the destination at the second account on the same server, so a run copies between two
    /// mailboxes there.
    /// </summary>
    private static void SetImapDestination(JobTabViewModel job)
    {
        job.DestinationMode = "Imap";
        job.DestHost = ImapServer.Host;
        job.DestPort = ImapServer.Port;
        job.DestUseSsl = false;
        job.DestUsername = ImapServer.DestUser;
        job.DestPassword = ImapServer.DestPassword;
    }

    private static async Task RunAsync(JobTabViewModel job)
    {
        await job.StartCommand.ExecuteAsync(null);
        // Runs any work still queued on the Avalonia UI dispatcher, so updates queued during the
        // run are applied before the assertions read them.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task RefreshFolders_ListsAllFoldersChecked_OrReportsTheFailure()
    {
        await m_server.ResetAsync(("INBOX", 1), ("Work/Sub", 1), ("Archive", 1));
        using var temp = new TempConfigStore();

        var job = NewJob(temp.Store);
        await job.RefreshFoldersCommand.ExecuteAsync(null);
        // Only three folders were created, but "Work" appears as the parent of "Work/Sub", and the
        // list comes back sorted by name.
        Assert.Equal(["Archive", "INBOX", "Work", "Work/Sub"], job.FolderItems.Select(f => f.FullName));
        Assert.All(job.FolderItems, f => Assert.True(f.IsSelected));

        // A wrong password and an empty host both surface as a status prefix, and the awaited
        // command still completes without throwing.
        var wrongPassword = NewJob(temp.Store, "wrong");
        await wrongPassword.RefreshFoldersCommand.ExecuteAsync(null);
        Assert.StartsWith("Folder listing failed: ", wrongPassword.StatusText);

        var noHost = NewJob(temp.Store);
        noHost.SourceHost = "";
        await noHost.RefreshFoldersCommand.ExecuteAsync(null);
        Assert.StartsWith("Folder listing failed: ", noHost.StatusText);
    }

    [AvaloniaFact]
    public async Task TransferToLocalDirectory_WritesNestedEmlFiles_AndCompletes()
    {
        // 30 + 20 + 25 gives the 75 messages expected in the totals below.
        await m_server.ResetAsync(("INBOX", 30), ("Work", 20), ("Work/Sub", 25));
        using var temp = new TempConfigStore();
        var target = Directory.CreateTempSubdirectory().FullName;

        var job = NewJob(temp.Store);
        job.LocalDirectoryPath = target;
        // Refreshing first loads the folder list with every folder checked, so all three folders
        // take part in the run.
        await job.RefreshFoldersCommand.ExecuteAsync(null);
        await RunAsync(job);

        Assert.Equal("Completed", job.StatusText);
        Assert.Equal(75, job.TotalMessages);
        Assert.Equal(75, job.TotalTransferred);
        Assert.Equal(1.0, job.TotalProgress);
        Assert.Equal(30, Directory.GetFiles(Path.Combine(target, "INBOX"), "*.eml").Length);
        Assert.Equal(20, Directory.GetFiles(Path.Combine(target, "Work"), "*.eml").Length);
        // The IMAP path "Work/Sub" becomes nested directories on disk.
        Assert.Equal(25, Directory.GetFiles(Path.Combine(target, "Work", "Sub"), "*.eml").Length);
        Assert.Equal(
            [("INBOX", 30, 30), ("Work", 20, 20), ("Work/Sub", 25, 25)],
            job.FolderProgressLines.Select(l => (l.FolderName, l.Transferred, l.Total)));
        Assert.All(job.FolderProgressLines, l => Assert.Equal(1.0, l.Progress));
        // A completed job no longer appears among the store's unfinished jobs.
        Assert.Empty((await temp.Store.LoadOrCreateAsync()).UnfinishedJobs);
        Directory.Delete(target, true);
    }

    [AvaloniaFact]
    public async Task TransferToImap_CreatesTheFolderPathsAndAppends()
    {
        await m_server.ResetAsync(("INBOX", 2), ("Work/Sub", 3));
        using var temp = new TempConfigStore();

        var job = NewJob(temp.Store);
        SetImapDestination(job);
        await job.RefreshFoldersCommand.ExecuteAsync(null);
        await RunAsync(job);

        Assert.Equal("Completed", job.StatusText);
        // A separate connection as the destination user reads back what the run appended.
        using var dest = await ImapServer.ConnectAsync(ImapServer.DestUser, ImapServer.DestPassword);
        var sub = await dest.GetFolderAsync("Work/Sub");
        await sub.OpenAsync(FolderAccess.ReadOnly);
        Assert.Equal(3, sub.Count);
        await dest.Inbox.OpenAsync(FolderAccess.ReadOnly);
        Assert.Equal(2, dest.Inbox.Count);
    }

    [AvaloniaFact]
    public async Task LostSourceConnection_FailsTheRun_AndClosesTheDestination()
    {
        await m_server.ResetAsync(("INBOX", 3));
        using var temp = new TempConfigStore();

        var job = NewJob(temp.Store);
        SetImapDestination(job);
        // The server drops the source connection once the first message is copied.
        job.PropertyChanged += (_, e) =>
        {
            // The handler sees every property change, and this condition fires once, when the
            // first message has been counted.
            if (e.PropertyName == nameof(job.TotalTransferred) && job.TotalTransferred == 1)
            {
                m_server.Doveadm("kick", ImapServer.SourceUser);
                // Blocks the handler so the kick can take effect before the run moves on to the
                // next message.
                Thread.Sleep(200);
            }
        };
        await RunAsync(job);

        Assert.StartsWith("Failed: ", job.StatusText);
        // Polls up to 30 times at 100 ms, about three seconds, for the destination session to
        // close; the trailing space matches the user name as a whole word.
        for (var i = 0; i < 30 && m_server.Doveadm("who").Contains(ImapServer.DestUser + " "); i++)
        {
            await Task.Delay(100);
        }

        Assert.DoesNotContain(ImapServer.DestUser + " ", m_server.Doveadm("who"));
    }

    [AvaloniaFact]
    public async Task Cancel_StopsTheRun_KeepsTheJob_AndItResumes()
    {
        await m_server.ResetAsync(("INBOX", 3));
        using var temp = new TempConfigStore();

        var job = NewJob(temp.Store);
        job.LocalDirectoryPath = Directory.CreateTempSubdirectory().FullName;
        // The run is started without awaiting it, so the cancel lands while it is still in
        // progress.
        var run = job.StartCommand.ExecuteAsync(null);
        job.CancelCommand.Execute(null);
        await run;

        Assert.Equal("Cancelled", job.StatusText);
        Assert.True(job.StartCommand.CanExecute(null));
        // A cancelled job stays in the unfinished list under its JobId.
        Assert.Contains((await temp.Store.LoadOrCreateAsync()).UnfinishedJobs, j => j.JobId == job.JobId);

        // A new view model on the same store restores the job's status and local directory from
        // the saved state.
        var resumed = NewJob(temp.Store);
        await resumed.TryResumeAsync(job.JobId);
        Assert.Equal("Cancelled", resumed.StatusText);
        Assert.Equal(job.LocalDirectoryPath, resumed.LocalDirectoryPath);
        Assert.True(resumed.StartCommand.CanExecute(null));
        await RunAsync(resumed);
        Assert.Equal("Completed", resumed.StatusText);
        Directory.Delete(job.LocalDirectoryPath, true);
    }

    [AvaloniaFact]
    public async Task Resume_AfterAFailedOrCutOffRun_RestoresTheJobAndCanStart()
    {
        using var temp = new TempConfigStore();
        // No host fails at once, within a second of the save at the start of the run.
        var failed = NewJob(temp.Store, "wrong");
        failed.SourceHost = "";
        await RunAsync(failed);
        Assert.StartsWith("Failed: ", failed.StatusText);

        // The empty password here shows that the "wrong" password checked below comes from the
        // saved state.
        var resumedFailed = NewJob(temp.Store, "");
        await resumedFailed.TryResumeAsync(failed.JobId);
        Assert.Equal("Failed (resumable)", resumedFailed.StatusText);
        Assert.Equal("wrong", resumedFailed.SourcePassword);
        Assert.True(resumedFailed.StartCommand.CanExecute(null));

        // A run cut off by closing the program leaves its last saved state at Running.
        var states = new JobStateStore(temp.Store, () => temp.Store.LoadOrCreateAsync());
        // The state is written directly with RunState Running and 4 of 10 messages done, which the
        // resumed job reports as 4 / 10 = 0.4.
        await states.SaveEncryptedAsync(new EmailTransferJobState
        {
            JobId = "cutoff",
            RunState = JobRunState.Running,
            Progress = new JobProgressSnapshot { TotalMessages = 10, TotalTransferred = 4 }
        });
        var resumedCutOff = NewJob(temp.Store);
        await resumedCutOff.TryResumeAsync("cutoff");
        Assert.Equal("Resumable (was running)", resumedCutOff.StatusText);
        Assert.Equal(0.4, resumedCutOff.TotalProgress);
        Assert.True(resumedCutOff.StartCommand.CanExecute(null));
    }
}
