/*
 * Stores a job's run state, including source and destination passwords, as AES-GCM-encrypted JSON
 * in files named job_<id>.json.enc in the config directory. JobStateStore serializes
 * EmailTransferJobState, encrypts it with the key from the current AppConfig and writes the packed
 * text; loading reverses these steps. The config is fetched through the supplied delegate on every
 * save and load, so the key used is whatever that delegate returns at that moment.
 */
using System.Text.Json;
using Ixvara.EmailTransfer.Core.Configuration;
using Ixvara.EmailTransfer.Core.Crypto;

namespace Ixvara.EmailTransfer.Core.Jobs;

public sealed class EmailTransferJobState
{
    public string JobId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastUpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public JobRunState RunState { get; set; } = JobRunState.NotStarted;

    // Source
    public string SourceEmail { get; set; } = "";
    public string SourcePassword { get; set; } = "";
    public string SourceHost { get; set; } = "";
    public int SourcePort { get; set; }
    public bool SourceUseSsl { get; set; }

    // Destination
    public string DestinationKind { get; set; } = ""; // Imap | LocalDirectory
    /// <summary>
    /// These are nullable because only one set applies: the IMAP fields or LocalDirectoryPath.
    /// </summary>
    public string? DestinationEmail { get; set; }
    public string? DestinationPassword { get; set; }
    public string? DestinationHost { get; set; }
    public int? DestinationPort { get; set; }
    public bool? DestinationUseSsl { get; set; }
    public string? LocalDirectoryPath { get; set; }

    public JobProgressSnapshot Progress { get; set; } = new();
    public string? LastError { get; set; }
}

public sealed class JobStateStore
{
    private static readonly JsonSerializerOptions m_jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly ConfigStore m_configStore;
    private readonly Func<Task<AppConfig>> m_getConfig;

    public JobStateStore(ConfigStore configStore, Func<Task<AppConfig>> getConfig)
    {
        m_configStore = configStore;
        m_getConfig = getConfig;
    }

    public string GetJobStateFilePath(string jobId)
    {
        // Creates the config directory as a side effect, so callers can write to the returned path
        // straight away.
        Directory.CreateDirectory(m_configStore.ConfigDirectory);
        return Path.Combine(m_configStore.ConfigDirectory, $"job_{jobId}.json.enc");
    }

    public async Task SaveEncryptedAsync(EmailTransferJobState state, CancellationToken cancellationToken = default)
    {
        var cfg = await m_getConfig();
        var json = JsonSerializer.Serialize(state, m_jsonOptions);
        var packed = CryptoService.EncryptToPackedBase64(cfg.Encryption.Key, json);
        // Replaces any earlier state file for the same JobId.
        await File.WriteAllTextAsync(GetJobStateFilePath(state.JobId), packed, cancellationToken);
    }

    /// <summary>
    /// Returns null when no file exists or the stored JSON is null. A wrong key, altered content or
    /// bad format throws from decryption instead.
    /// </summary>
    public async Task<EmailTransferJobState?> TryLoadDecryptedAsync(
        string jobId,
        CancellationToken cancellationToken = default)
    {
        var path = GetJobStateFilePath(jobId);
        if (!File.Exists(path))
        {
            return null;
        }

        var cfg = await m_getConfig();
        var packed = await File.ReadAllTextAsync(path, cancellationToken);
        // After config.json is reset or its key regenerated, earlier state files can no longer be
        // decrypted.
        var json = CryptoService.DecryptFromPackedBase64(cfg.Encryption.Key, packed);
        return JsonSerializer.Deserialize<EmailTransferJobState>(json, m_jsonOptions);
    }
}
