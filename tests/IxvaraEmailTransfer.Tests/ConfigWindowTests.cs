using Ixvara.EmailTransfer.App.ViewModels;
using Ixvara.EmailTransfer.Core.Configuration;
using Ixvara.EmailTransfer.Core.Jobs;

namespace Ixvara.EmailTransfer.Tests;

/// <summary>
/// Shares one ImapServer with the other "imap" classes. xUnit runs tests in one collection one at a
/// time.
/// </summary>
[Collection("imap")]
public class ConfigWindowTests
{
    private readonly ImapServer m_server;

    public ConfigWindowTests(ImapServer server)
    {
        m_server = server;
    }

    /// <summary>
    /// A config with two unfinished jobs, each with a state file for the source account.
    /// </summary>
    private static async Task<ConfigWindowViewModel> OpenAsync(TempConfigStore temp)
    {
        // Both jobs point at the test server's source account, so either can be scanned.
        var cfg = await temp.Store.LoadOrCreateAsync();
        var states = new JobStateStore(temp.Store, () => temp.Store.LoadOrCreateAsync());
        foreach (var id in new[] { "job1", "job2" })
        {
            cfg.UnfinishedJobs.Add(new JobResumeInfo { JobId = id, DisplayName = id });
            await states.SaveEncryptedAsync(new EmailTransferJobState
            {
                JobId = id,
                SourceHost = ImapServer.Host,
                SourcePort = ImapServer.Port,
                SourceEmail = ImapServer.SourceUser,
                SourcePassword = ImapServer.SourcePassword
            });
        }

        await temp.Store.SaveAsync(cfg);
        var vm = new ConfigWindowViewModel(temp.Store);
        await vm.InitializeAsync();
        return vm;
    }

    [Fact]
    public async Task Save_WritesTheFields_AndLoadsAgain_CancelSavesNothing()
    {
        using var temp = new TempConfigStore();
        var vm = await OpenAsync(temp);
        Assert.Equal(["job1", "job2"], vm.Jobs.Select(j => j.JobId));
        Assert.True(File.Exists(vm.Jobs[0].StateFilePath));
        Assert.NotNull(vm.Jobs[0].LastModified);

        bool? closedWith = null;
        vm.RequestCloseAsync += saved => { closedWith = saved; return Task.CompletedTask; };
        vm.DefaultImapHost = "imap.example.org";
        vm.DefaultImapPort = 143;
        vm.DefaultSmtpUseSsl = false;
        vm.DefaultStorageDirectory = "/srv/mail";
        vm.GenerateKeyCommand.Execute(null);
        var key = vm.EncryptionKeyBase64;
        await vm.CancelCommand.ExecuteAsync(null);
        Assert.False(closedWith);
        // The new key differs from the stored one, so the key still being different proves Cancel
        // wrote nothing.
        Assert.NotEqual(key, (await temp.Store.LoadOrCreateAsync()).Encryption.KeyBase64);

        await vm.SaveCommand.ExecuteAsync(null);
        Assert.True(closedWith);
        var again = new ConfigWindowViewModel(temp.Store);
        await again.InitializeAsync();
        Assert.Equal(
            ("imap.example.org", 143, false, "/srv/mail", key),
            (again.DefaultImapHost, again.DefaultImapPort, again.DefaultSmtpUseSsl, again.DefaultStorageDirectory, again.EncryptionKeyBase64));
        // The path filled in on load must not be written to config.json.
        Assert.DoesNotContain("stateFilePath", await File.ReadAllTextAsync(temp.Store.ConfigFilePath));

        // A move onto config.json that fails for a moment, here on a directory in its place, is retried.
        File.Delete(temp.Store.ConfigFilePath);
        // With a directory at the config path, the move fails until the directory is deleted after
        // 300 ms. The pending save must still finish.
        Directory.CreateDirectory(temp.Store.ConfigFilePath);
        var save = vm.SaveCommand.ExecuteAsync(null);
        await Task.Delay(300);
        Directory.Delete(temp.Store.ConfigFilePath);
        await save;
        // The pattern catches any temporary file left beside config.json after the retried move.
        Assert.Equal(["config.json"], Directory.GetFiles(temp.Store.ConfigDirectory, "config.json*").Select(Path.GetFileName));
        Assert.Equal(key, (await temp.Store.LoadOrCreateAsync()).Encryption.KeyBase64);
    }

    [Fact]
    public async Task ClearList_IsSaved_AndDeleteRemovesOnlyThatStateFile()
    {
        using var temp = new TempConfigStore();
        var vm = await OpenAsync(temp);
        var (first, second) = (vm.Jobs[0].StateFilePath, vm.Jobs[1].StateFilePath);

        // Deleting job1's file must leave job2's in place.
        vm.DeleteJobStateFile("job1");
        Assert.False(File.Exists(first));
        Assert.True(File.Exists(second));

        vm.ClearJobsCommand.Execute(null);
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Empty((await temp.Store.LoadOrCreateAsync()).UnfinishedJobs);
    }

    [Fact]
    public async Task ScanConfigDirectory_CountsFoldersRecursively()
    {
        using var temp = new TempConfigStore();
        var vm = await OpenAsync(temp);
        var nested = Path.Combine(temp.Store.JobsDirectory, "a", "b");
        Directory.CreateDirectory(nested);
        // 1000 + 2000 = 3000 bytes, shown as "2.9 KB" since 3000 / 1024 ≈ 2.93.
        await File.WriteAllBytesAsync(Path.Combine(temp.Store.JobsDirectory, "one.bin"), new byte[1000]);
        await File.WriteAllBytesAsync(Path.Combine(nested, "two.bin"), new byte[2000]);

        vm.ScanConfigDirectoryCommand.Execute(null);

        var jobs = Assert.Single(vm.DirectoryEntries, e => e.Name == "jobs");
        Assert.Equal(("Directory", 2, 2, "2.9 KB"), (jobs.Type, jobs.FileCount, jobs.DirectoryCount, jobs.SizeDisplay));
        Assert.Equal("File", Assert.Single(vm.DirectoryEntries, e => e.Name == "config.json").Type);
        // One encrypted state file for each of the two jobs from OpenAsync.
        Assert.Equal(2, vm.DirectoryEntries.Count(e => e.Name.EndsWith(".json.enc")));
    }

    [Fact]
    public async Task ScanImap_ListsTheSourceFolders_OrSaysWhyNot()
    {
        // Work/Sub brings in its parent Work, which holds no messages.
        await m_server.ResetAsync(("INBOX", 2), ("Work/Sub", 3));
        using var temp = new TempConfigStore();
        var vm = await OpenAsync(temp);

        await vm.ScanImapCommand.ExecuteAsync(null);
        // No job is selected yet.
        Assert.StartsWith("Select a job", vm.StatusMessage);

        vm.SelectedImapJob = vm.Jobs[0];
        await vm.ScanImapCommand.ExecuteAsync(null);
        Assert.Equal(
            [("INBOX", 2, 0), ("Work", 0, 1), ("Work/Sub", 3, 0)],
            vm.DirectoryEntries.Select(e => (e.Name, e.FileCount, e.DirectoryCount)));
        Assert.True(vm.DirectoryEntries[2].SizeBytes > 0);

        vm.DeleteJobStateFile("job1");
        await vm.ScanImapCommand.ExecuteAsync(null);
        Assert.Equal("Job job1 has no state file.", vm.StatusMessage);

        // Unreadable content makes the load throw, reported as a scan failure rather than as a
        // missing file.
        await File.WriteAllTextAsync(vm.Jobs[1].StateFilePath, "damaged");
        vm.SelectedImapJob = vm.Jobs[1];
        await vm.ScanImapCommand.ExecuteAsync(null);
        Assert.StartsWith("IMAP scan failed: ", vm.StatusMessage);
    }
}
