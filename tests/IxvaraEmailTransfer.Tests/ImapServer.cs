using System.Diagnostics;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Ixvara.EmailTransfer.Tests;

/// <summary>
/// Binds the "imap" collection name to a single ImapServer shared by all its classes.
/// </summary>
[CollectionDefinition("imap")]
public class ImapCollection : ICollectionFixture<ImapServer>
{
}

/// <summary>
/// The project's Dovecot server (imap-server/imap-server.sh), started once for the tests that
/// need it, with its two accounts.
/// </summary>
public sealed class ImapServer
{
    public const string Host = "127.0.0.1";
    /// <summary>
    /// Plain IMAP on loopback. ConnectAsync below uses no TLS.
    /// </summary>
    public const int Port = 10143;
    public const string SourceUser = "source";
    public const string SourcePassword = "source-pass";
    public const string DestUser = "dest";
    public const string DestPassword = "dest-pass";

    private readonly string m_dir;

    public ImapServer()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries to the first directory that holds imap-server.
        while (!Directory.Exists(Path.Combine(root.FullName, "imap-server")))
        {
            root = root.Parent!;
        }

        m_dir = Path.Combine(root.FullName, "imap-server");
        using var start = Process.Start(Path.Combine(m_dir, "imap-server.sh"), "start");
        start.WaitForExit();
        // The start script must exit with 0, or the fixture, and every test that needs it, fails.
        Assert.Equal(0, start.ExitCode);
    }

    /// <summary>
    /// Empties both accounts, then appends count messages to each named folder of the source.
    /// </summary>
    public async Task ResetAsync(params (string Folder, int Count)[] content)
    {
        foreach (var user in new[] { SourceUser, DestUser })
        {
            // The accounts are emptied by deleting their mail storage on disk, not through IMAP.
            var home = Path.Combine(m_dir, "run", "mail", user);
            if (Directory.Exists(home))
            {
                Directory.Delete(home, true);
            }
        }

        using var client = await ConnectAsync(SourceUser, SourcePassword);
        foreach (var (folderName, count) in content)
        {
            // INBOX always exists. Any other name is created one part at a time.
            var folder = folderName == "INBOX" ? client.Inbox : await CreateAsync(client, folderName);
            for (var i = 0; i < count; i++)
            {
                var message = new MimeMessage();
                message.From.Add(MailboxAddress.Parse("sender@example.com"));
                message.To.Add(MailboxAddress.Parse("source@example.com"));
                message.Subject = $"{folderName} {i}";
                message.Body = new TextPart("plain") { Text = $"Message {i} of {folderName}" };
                await folder.AppendAsync(message, MessageFlags.None);
            }
        }
    }

    /// <summary>
    /// Runs doveadm against this server, e.g. "kick source" or "who", and returns its output.
    /// </summary>
    public string Doveadm(params string[] arguments)
    {
        var info = new ProcessStartInfo("doveadm") { RedirectStandardOutput = true };
        // -c ties doveadm to this server's own generated config.
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add(Path.Combine(m_dir, "run", "dovecot.conf"));
        arguments.ToList().ForEach(info.ArgumentList.Add);
        using var doveadm = Process.Start(info)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot stall doveadm.
        var output = doveadm.StandardOutput.ReadToEnd();
        doveadm.WaitForExit();
        return output;
    }

    public static async Task<ImapClient> ConnectAsync(string user, string password)
    {
        var client = new ImapClient();
        await client.ConnectAsync(Host, Port, SecureSocketOptions.None);
        await client.AuthenticateAsync(user, password);
        return client;
    }

    private static async Task<IMailFolder> CreateAsync(ImapClient client, string fullName)
    {
        var folder = client.GetFolder(client.PersonalNamespaces[0])!;
        foreach (var part in fullName.Split('/'))
        {
            var subfolders = await folder.GetSubfoldersAsync(false);
            // An existing part is reused, so after "Work" exists, "Work/Sub" creates only Sub.
            folder = subfolders.FirstOrDefault(f => f.Name == part) ?? (await folder.CreateAsync(part, true))!;
        }

        return folder;
    }
}
