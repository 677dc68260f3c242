using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Ixvara.EmailTransfer.App.ViewModels;
using Ixvara.EmailTransfer.App.Views;
using Ixvara.EmailTransfer.Core;
using Ixvara.EmailTransfer.Core.Configuration;

namespace Ixvara.EmailTransfer.App;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window. Under any other lifetime no window
        // is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(new ConfigStore(AppConstants.AppName))
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
