using Avalonia.Controls;
using Avalonia.Interactivity;
using Ixvara.EmailTransfer.App.ViewModels;

namespace Ixvara.EmailTransfer.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    protected override async void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);

        if (DataContext is MainWindowViewModel vm)
        {
            // Loads once the window is shown, after the base handler has run.
            await vm.LoadAsync();
        }
    }

    private async void Configuration_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // A fresh view model on the main window's store for each click. The dialog's result is
        // ignored.
        var window = new ConfigWindow { DataContext = new ConfigWindowViewModel(vm.ConfigStore) };
        await window.ShowDialog<bool>(this);
    }
}
