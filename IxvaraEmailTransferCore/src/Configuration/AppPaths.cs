/*
 * Works out per-user locations for the application's config directory, config file and jobs
 * folder. On Windows the directory sits under LocalApplicationData, and on other systems under
 * .config in the user profile. The file path and the jobs path are both built from that directory.
 */
namespace Ixvara.EmailTransfer.Core.Configuration;

public static class AppPaths
{
    public static string GetConfigDirectory(string appName)
    {
        if (OperatingSystem.IsWindows())
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, appName);
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".config", appName);
    }

    public static string GetConfigFilePath(string appName) =>
        Path.Combine(GetConfigDirectory(appName), "config.json");

    public static string GetJobsDirectory(string appName) =>
        Path.Combine(GetConfigDirectory(appName), "jobs");
}
