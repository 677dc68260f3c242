using Avalonia;
using Avalonia.Headless;
using Ixvara.EmailTransfer.Core.Configuration;

[assembly: AvaloniaTestApplication(typeof(Ixvara.EmailTransfer.Tests.TestAppBuilder))]

namespace Ixvara.EmailTransfer.Tests;

/// <summary>
/// The program's own App, with its resources and theme, on Avalonia's headless platform.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A ConfigStore under a config directory of its own, deleted again when the test ends.
/// </summary>
public sealed class TempConfigStore : IDisposable
{
    public ConfigStore Store { get; } = new("IxvaraEmailTransferTest-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Store.Reset();
}
