using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Ixvara.EmailTransfer.App.ViewModels;
using Ixvara.EmailTransfer.App.Views;
using Ixvara.EmailTransfer.Core.Cli;
using Ixvara.EmailTransfer.Core.Configuration;
using Ixvara.EmailTransfer.Core.Jobs;

namespace Ixvara.EmailTransfer.Tests;

public class StartTests
{
    /// <summary>
    /// Runs the built program with HOME pointed at a directory of the test's own.
    /// </summary>
    private static (int ExitCode, string Output) RunProgram(string home, params string[] args)
    {
        // Runs the built dll through dotnet, so the real Main and its exit code are what's tested.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IxvaraEmailTransferApp.dll"));
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        // HOME decides where the config directory lands, e.g. HOME/.config/IxvaraEmailTransfer in
        // the reset test.
        info.Environment["HOME"] = home;
        using var process = Process.Start(info)!;
        // stdout is read asynchronously while stderr is read in full, so neither pipe can fill and
        // block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    [Fact]
    public void Help_ListsTheThreeOptions()
    {
        // A shared temp HOME is enough, since help never touches the config.
        var (code, output) = RunProgram(Path.GetTempPath(), "--help");

        Assert.Equal(0, code);
        // Expects the assembly version to print as 1.0.0.
        Assert.Contains("IxvaraEmailTransfer 1.0.0", output);
        Assert.Contains("-h, --help", output);
        Assert.Contains("-v, --version", output);
        Assert.Contains("-R, --reset-cfg", output);
    }

    [Fact]
    public void Version_PrintsNameAndVersion()
    {
        var (code, output) = RunProgram(Path.GetTempPath(), "-v");

        Assert.Equal(0, code);
        Assert.Equal("IxvaraEmailTransfer 1.0.0", output.Trim());
    }

    [Fact]
    public void UnknownFlag_PrintsErrorWithHelpAndFails()
    {
        var (code, output) = RunProgram(Path.GetTempPath(), "--bogus");

        // Program returns 2 on a parse error.
        Assert.NotEqual(0, code);
        Assert.Contains("Unknown option '--bogus'", output);
        Assert.Contains("--reset-cfg", output);
    }

    [Fact]
    public void ResetCfg_DeletesTheConfigDirectory()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var configDir = Path.Combine(home, ".config", "IxvaraEmailTransfer");
        Directory.CreateDirectory(Path.Combine(configDir, "jobs"));
        File.WriteAllText(Path.Combine(configDir, "config.json"), "{}");

        var (code, _) = RunProgram(home, "--reset-cfg");

        Assert.Equal(0, code);
        Assert.False(Directory.Exists(configDir));
        Directory.Delete(home, true);
    }

    [Fact]
    public void Parse_StopsAtDoubleDashAndKeepsTheRest()
    {
        // After "--" the parser treats "--version" as a plain argument, not a flag.
        var options = CliParser.Parse(["-h", "--", "--version", "x"]);

        Assert.Null(options.ParseError);
        Assert.True(options.ShowHelp);
        Assert.False(options.ShowVersion);
        Assert.Equal(["--version", "x"], options.RemainingArgs);
    }

    [AvaloniaFact]
    public async Task MainWindow_OpensWithOneJobTab_AndConfigWindowOpens()
    {
        using var temp = new TempConfigStore();
        var vm = new MainWindowViewModel(temp.Store);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        await vm.LoadAsync();

        Assert.Single(vm.Tabs);
        Assert.Same(vm.Tabs[0], vm.SelectedTab);
        // Exactly one job tab view is in the window's visual tree after loading.
        Assert.Single(window.GetVisualDescendants().OfType<JobTabView>());

        var config = new ConfigWindow { DataContext = new ConfigWindowViewModel(temp.Store) };
        config.Show();
        Assert.True(config.IsVisible);
        // Avalonia 11.3 leaves a missing StaticResource unset instead of throwing, so the keys that
        // ConfigWindow looks up are checked here.
        foreach (var key in new[] { "BrushBg0", "BrushBg1", "BrushBorder0", "BrushText1", "BrushWarn" })
        {
            Assert.True(config.TryFindResource(key, out var brush) && brush is Avalonia.Media.IBrush, key);
        }

        config.Close();
        window.Close();
    }

    [Fact]
    public async Task MainWindow_RestoresUnfinishedJobs_AndADamagedStateFileDoesNotStopIt()
    {
        using var temp = new TempConfigStore();
        var cfg = await temp.Store.LoadOrCreateAsync();
        cfg.UnfinishedJobs.Add(new JobResumeInfo { JobId = "saved", DisplayName = "Saved" });
        cfg.UnfinishedJobs.Add(new JobResumeInfo { JobId = "damaged", DisplayName = "Damaged" });
        await temp.Store.SaveAsync(cfg);
        var states = new JobStateStore(temp.Store, () => temp.Store.LoadOrCreateAsync());
        await states.SaveEncryptedAsync(new EmailTransferJobState { JobId = "saved", DisplayName = "Saved", RunState = JobRunState.Failed });
        // Content that can't be decrypted, for the second job only.
        await File.WriteAllTextAsync(states.GetJobStateFilePath("damaged"), "not.a.state");

        var vm = new MainWindowViewModel(temp.Store);
        await vm.LoadAsync();

        // The damaged job still gets its tab, in config order.
        Assert.Equal(["Saved", "Damaged"], vm.Tabs.Select(t => t.DisplayName));
        Assert.Equal("Failed (resumable)", vm.Tabs[0].StatusText);
        Assert.StartsWith("Could not restore job state: ", vm.Tabs[1].StatusText);
        Assert.Equal("damaged", vm.Tabs[1].JobId);
    }
}
