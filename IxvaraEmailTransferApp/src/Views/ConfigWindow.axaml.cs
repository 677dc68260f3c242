/*
 * Code-behind for a settings window bound to ConfigWindowViewModel: opening the window runs the
 * view model's async initialization, and the view model closes the window through
 * RequestCloseAsync, passing whether settings were saved. It also drags the window from its title
 * bar, writes a picked local folder into the view model and deletes the state file of the job
 * selected in JobsList.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Ixvara.EmailTransfer.App.ViewModels;

namespace Ixvara.EmailTransfer.App.Views;

public partial class ConfigWindow : Window
{
    public ConfigWindow()
    {
        InitializeComponent();
    }

    protected override async void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);

        if (DataContext is ConfigWindowViewModel vm)
        {
            // Initialization runs only if the view model is already the DataContext when the
            // window opens.
            await vm.InitializeAsync();
        }
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is ConfigWindowViewModel vm)
        {
            // Removing before adding keeps one subscription when the same view model is assigned
            // again, so Close is not called twice.
            vm.RequestCloseAsync -= OnRequestCloseAsync;
            vm.RequestCloseAsync += OnRequestCloseAsync;
        }
    }

    private async System.Threading.Tasks.Task OnRequestCloseAsync(bool saved)
    {
        // The flag becomes the dialog result, so a caller awaiting ShowDialog gets true only after
        // a reported save.
        Close(saved);
        await System.Threading.Tasks.Task.CompletedTask;
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        // The close button always reports an unsaved result.
        Close(false);
    }

    private async void BrowseStorageDir_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ConfigWindowViewModel vm)
        {
            return;
        }

        var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions()
        {
            Title = "Select default storage directory",
            AllowMultiple = false
        })).FirstOrDefault();

        if (folder == null)
        {
            return;
        }

        var path = folder.TryGetLocalPath();
        // Folders with no local file-system path give null here and leave the setting unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        vm.DefaultStorageDirectory = path;
        vm.StatusMessage = "Updated default storage directory.";
    }

    private void DeleteSelectedJobState_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ConfigWindowViewModel vm)
        {
            return;
        }

        var list = this.FindControl<ListBox>("JobsList");
        // Nothing is deleted when no job is selected.
        if (list?.SelectedItem is not Ixvara.EmailTransfer.Core.Configuration.JobResumeInfo item)
        {
            return;
        }

        vm.DeleteJobStateFile(item.JobId);
        vm.StatusMessage = "Deleted job state file (if present).";
    }
}
