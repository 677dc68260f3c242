/*
 * Describes a transfer job: a source IMAP account with its password, one destination, and the
 * folders to copy. JobDestination is abstract and has two subclasses, a local directory and
 * another IMAP account, each reporting a Kind string; EmailTransferJob chooses its behaviour by
 * runtime type. A new definition gets a fresh 32-hex-digit JobId and a local-directory
 * destination.
 */
namespace Ixvara.EmailTransfer.Core.Jobs;

public sealed class EmailAccountSpec
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 993;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = "";
}

public sealed class EmailAccountSecrets
{
    public string Password { get; set; } = "";
}

public abstract class JobDestination
{
    public abstract string Kind { get; }
}

public sealed class LocalDirectoryDestination : JobDestination
{
    public override string Kind => "LocalDirectory";
    public string DirectoryPath { get; set; } = "";
}

public sealed class ImapAppendDestination : JobDestination
{
    public override string Kind => "Imap";
    public EmailAccountSpec Account { get; set; } = new();
    public EmailAccountSecrets Secrets { get; set; } = new();
}

public sealed class EmailTransferJobDefinition
{
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "";

    public EmailAccountSpec SourceAccount { get; set; } = new();
    public EmailAccountSecrets SourceSecrets { get; set; } = new();

    public JobDestination Destination { get; set; } = new LocalDirectoryDestination();

    /// <summary>
    /// An empty list makes EmailTransferJob copy every folder it can list on the source.
    /// </summary>
    public List<string> SelectedFolders { get; set; } = new();
}
