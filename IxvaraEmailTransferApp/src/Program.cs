using Avalonia;
using Ixvara.EmailTransfer.Core;
using Ixvara.EmailTransfer.Core.Cli;
using Ixvara.EmailTransfer.Core.Configuration;

namespace Ixvara.EmailTransfer.App;

internal static class Program
{
    /// <summary>
    /// Handles the command-line flags first; without any, starts the desktop application.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "";
        var options = CliParser.Parse(args);
        // A parse error beats every flag. It exits with 2 and writes the help to stderr.
        if (options.ParseError is not null)
        {
            Console.Error.WriteLine(options.ParseError);
            Console.Error.WriteLine(CliParser.GetHelpText(AppConstants.AppName, version));
            return 2;
        }

        // Help, version and reset are checked in this order, so only the first one set takes
        // effect.
        if (options.ShowHelp)
        {
            Console.WriteLine(CliParser.GetHelpText(AppConstants.AppName, version));
            return 0;
        }

        if (options.ShowVersion)
        {
            Console.WriteLine($"{AppConstants.AppName} {version}");
            return 0;
        }

        if (options.ResetConfig)
        {
            var store = new ConfigStore(AppConstants.AppName);
            store.Reset();
            Console.WriteLine($"Deleted {store.ConfigDirectory}");
            return 0;
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
