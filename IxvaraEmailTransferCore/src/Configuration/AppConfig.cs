/*
 * Defines the settings object stored as config.json, with its nested server defaults,
 * resumable-job entries and encryption settings. Every property has a default, so a newly built
 * AppConfig can be used at once, and each construction draws a fresh random key through
 * EncryptionSettings.CreateNew. Properties marked JsonIgnore are filled in at runtime or computed,
 * and are never written to the file.
 */
namespace Ixvara.EmailTransfer.Core.Configuration;

public sealed class AppConfig
{
    public string AppName { get; set; } = "IxvaraEmailTransfer";
    public MailServerDefaults DefaultServers { get; set; } = new();
    public string DefaultStorageDirectory { get; set; } = "";
    public List<JobResumeInfo> UnfinishedJobs { get; set; } = new();
    /// <summary>
    /// During deserialization this generated key is replaced by the stored one when the file has
    /// it. ConfigStore replaces a missing or blank key after load.
    /// </summary>
    public EncryptionSettings Encryption { get; set; } = EncryptionSettings.CreateNew();
}

public sealed class MailServerDefaults
{
    public string IncomingHost { get; set; } = "";
    /// <summary>
    /// 993 and 587 are the conventional ports for IMAP over TLS and for SMTP submission.
    /// </summary>
    public int IncomingPort { get; set; } = 993;
    public bool IncomingUseSsl { get; set; } = true;

    public string OutgoingHost { get; set; } = "";
    public int OutgoingPort { get; set; } = 587;
    public bool OutgoingUseSsl { get; set; } = true;
}

public sealed class JobResumeInfo
{
    public string JobId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTimeOffset LastUpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The job's state file and its last write time, filled in for the configuration window's list;
    /// not stored in config.json.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StateFilePath { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? LastModified { get; set; }
}

public sealed class EncryptionSettings
{
    public string Algorithm { get; set; } = "AesGcm";
    public int KeyBytes { get; set; } = 32;
    public int NonceBytes { get; set; } = 12;
    public int TagBytes { get; set; } = 16;
    public string KeyBase64 { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] Key => Convert.FromBase64String(KeyBase64);

    public static EncryptionSettings CreateNew()
    {
        var settings = new EncryptionSettings();
        // The key length follows KeyBytes, 32 bytes by default, which gives a 256-bit AES key.
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(settings.KeyBytes);
        settings.KeyBase64 = Convert.ToBase64String(key);
        return settings;
    }
}
