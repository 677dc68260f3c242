/*
 * Loads and saves AppConfig as indented JSON in the per-user config directory, and lets only one
 * operation at a time touch a given file path. A process-wide dictionary maps each config file
 * path to a one-slot semaphore, so every ConfigStore with the same app name shares one lock.
 * LoadOrCreateAsync creates the directories, reads the file with retries, fills in missing
 * sections and defaults, and writes the result back. SaveAsync writes under the same lock. Each
 * write goes to a uniquely named temp file that is then moved over config.json, and both reads and
 * writes retry on IO and access errors.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Ixvara.EmailTransfer.Core.Configuration;

public sealed class ConfigStore
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively, so hand-edited
    /// property casing still loads.
    /// </summary>
    private static readonly JsonSerializerOptions m_jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The dictionary is static so separate instances share locks. Keys compare ordinally, so paths
    /// that differ only in case get different locks, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> m_fileLocks = new(StringComparer.Ordinal);

    public string AppName { get; }

    public ConfigStore(string appName)
    {
        AppName = appName;
    }

    public string ConfigDirectory => AppPaths.GetConfigDirectory(AppName);
    public string ConfigFilePath => AppPaths.GetConfigFilePath(AppName);
    public string JobsDirectory => AppPaths.GetJobsDirectory(AppName);

    private SemaphoreSlim GetLock() => m_fileLocks.GetOrAdd(ConfigFilePath, _ => new SemaphoreSlim(1, 1));

    public async Task<AppConfig> LoadOrCreateAsync(CancellationToken cancellationToken = default)
    {
        // Directories are created before the lock is taken. CreateDirectory does nothing when they
        // already exist.
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(JobsDirectory);

        var gate = GetLock();
        await gate.WaitAsync(cancellationToken);
        try
        {
            // On a first run a default config with a newly generated key is written and returned.
            if (!File.Exists(ConfigFilePath))
            {
                var defaultConfig = CreateDefault();
                await SaveInternalAsync(defaultConfig, cancellationToken);
                return defaultConfig;
            }

            AppConfig? loaded = null;
            await RetryAsync(async () =>
            {
                await using var stream = new FileStream(
                    ConfigFilePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

                // Malformed JSON throws JsonException, which is not retried; it propagates after
                // the lock is released.
                loaded = await JsonSerializer.DeserializeAsync<AppConfig>(stream, m_jsonOptions, cancellationToken);
            }, cancellationToken);

            // A file holding the JSON literal null deserializes to null and is replaced by
            // defaults.
            if (loaded is null)
            {
                var defaultConfig = CreateDefault();
                await SaveInternalAsync(defaultConfig, cancellationToken);
                return defaultConfig;
            }

            // Ensure missing encryption key gets created and persisted
            loaded.AppName = string.IsNullOrWhiteSpace(loaded.AppName) ? AppName : loaded.AppName;
            // Absent sections are filled in so callers never receive null sub-objects.
            loaded.DefaultServers ??= new MailServerDefaults();
            loaded.UnfinishedJobs ??= new List<JobResumeInfo>();
            loaded.Encryption ??= EncryptionSettings.CreateNew();
            if (string.IsNullOrWhiteSpace(loaded.Encryption.KeyBase64))
            {
                loaded.Encryption = EncryptionSettings.CreateNew();
            }

            if (string.IsNullOrWhiteSpace(loaded.DefaultStorageDirectory))
            {
                loaded.DefaultStorageDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "IxvaraEmailTransfer");
            }

            // The config is written back even when nothing changed, so a generated key or default
            // directory is stored and later loads return the same key.
            await SaveInternalAsync(loaded, cancellationToken);
            return loaded;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(AppConfig config, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(ConfigDirectory);
        var gate = GetLock();
        await gate.WaitAsync(cancellationToken);
        try
        {
            await SaveInternalAsync(config, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Deletes the whole directory, including the job state files kept there, and takes no lock.
    /// </summary>
    public void Reset()
    {
        if (Directory.Exists(ConfigDirectory))
        {
            Directory.Delete(ConfigDirectory, recursive: true);
        }
    }

    private async Task SaveInternalAsync(AppConfig config, CancellationToken cancellationToken)
    {
        // A unique name keeps writers in other processes, which do not share the in-process lock,
        // from sharing one temp file.
        var tmp = Path.Combine(ConfigDirectory, $"config.json.tmp.{Guid.NewGuid():N}");
        await RetryAsync(async () =>
        {
            await using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, config, m_jsonOptions, cancellationToken);
                // Always persist the latest data on disk.
                await stream.FlushAsync(cancellationToken);
            }

            // A retry after a failed move writes the leftover temp file again.
            File.Move(tmp, ConfigFilePath, overwrite: true);
        }, cancellationToken);

        try
        {
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
        }
        catch
        {
            // ignore temp cleanup failures
        }
    }

    /// <summary>
    /// Runs the action up to 12 times and retries only on IOException or
    /// UnauthorizedAccessException. The wait grows linearly, from 50 ms after the first failure to
    /// 550 ms after the eleventh, about 3.3 s in all. On the twelfth failure the when filter is
    /// false and the exception propagates. Cancellation is checked before each attempt and during
    /// each wait.
    /// </summary>
    private static async Task RetryAsync(Func<Task> action, CancellationToken cancellationToken)
    {
        var attempt = 1;
        while (attempt <= 12)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await action();
                return;
            }
            catch (IOException) when (attempt < 12)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50 * attempt), cancellationToken);
            }
            catch (UnauthorizedAccessException) when (attempt < 12)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50 * attempt), cancellationToken);
            }

            attempt++;
        }
    }

    /// <summary>
    /// The default storage directory is a folder inside the user's Documents, the same path
    /// LoadOrCreateAsync fills in when the setting is blank.
    /// </summary>
    private AppConfig CreateDefault()
    {
        return new AppConfig
        {
            AppName = AppName,
            DefaultStorageDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "IxvaraEmailTransfer")
        };
    }
}
