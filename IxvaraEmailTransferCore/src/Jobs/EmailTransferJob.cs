/*
 * Copies messages from a source IMAP account, either into .eml files under a local directory or by
 * appending them to folders on a destination IMAP account. RunAsync connects to the source, and to
 * the destination when that is IMAP. It takes the selected folders, or every folder under the
 * source's personal namespaces when none are selected, and opens each one to total the messages.
 * It then reopens each folder read-only, fetches every UID found by an all-messages search, and
 * stores the message. After each step it reports progress through a single JobProgressSnapshot
 * that it keeps changing.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit.Search;
using MimeKit;

namespace Ixvara.EmailTransfer.Core.Jobs;

public sealed class EmailTransferJob
{
    /// <summary>
    /// Uses its own connection and walks each personal namespace depth-first, returning FullNames
    /// with each parent before its children; the namespace roots themselves are not included.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListFoldersAsync(
        EmailTransferJobDefinition definition,
        CancellationToken cancellationToken)
    {
        using var client = new ImapClient();
        await ConnectAsync(client, definition.SourceAccount, definition.SourceSecrets, cancellationToken);
        var folders = new List<string>();
        foreach (var ns in client.PersonalNamespaces)
        {
            var root = client.GetFolder(ns);
            await ListFoldersRecursiveAsync(root, folders, cancellationToken);
        }

        await client.DisconnectAsync(true, cancellationToken);
        return folders;
    }

    public async Task RunAsync(
        EmailTransferJobDefinition definition,
        Action<JobProgressSnapshot> onProgress,
        CancellationToken cancellationToken)
    {
        using var sourceClient = new ImapClient();
        await ConnectAsync(sourceClient, definition.SourceAccount, definition.SourceSecrets, cancellationToken);

        // The client is null for a local destination; using var accepts null and disposes only a
        // real client.
        using var destClient = definition.Destination is ImapAppendDestination ? new ImapClient() : null;
        IMailFolder? destRoot = null;
        if (destClient is not null && definition.Destination is ImapAppendDestination imapDest)
        {
            await ConnectAsync(destClient, imapDest.Account, imapDest.Secrets, cancellationToken);
            // Destination folders are built under the first personal namespace, so the destination
            // server must report at least one.
            destRoot = destClient.GetFolder(destClient.PersonalNamespaces[0]);
        }

        // An empty selection means every folder, and in that case ListFoldersAsync logs in to the
        // source a second time.
        var selected = definition.SelectedFolders.Count > 0
            ? definition.SelectedFolders
            : await ListFoldersAsync(definition, cancellationToken);

        // This first pass only counts, so TotalMessages is known before any transfer starts.
        var totalMessages = 0;
        foreach (var folderPath in selected)
        {
            var folder = await GetFolderByPathAsync(sourceClient, folderPath, cancellationToken);
            await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
            totalMessages += folder.Count;
        }

        var snapshot = new JobProgressSnapshot { TotalMessages = totalMessages };
        // The same snapshot object is passed each time and then changed, so a handler that keeps
        // the reference sees later values and must copy it to keep a fixed view.
        onProgress(snapshot);

        foreach (var folderPath in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var folder = await GetFolderByPathAsync(sourceClient, folderPath, cancellationToken);
            // IMAP keeps only one selected folder per connection, so each folder is reopened for
            // its transfer pass.
            await folder.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
            snapshot.CurrentFolder = folderPath;
            snapshot.CurrentFolderTotal = folder.Count;
            snapshot.CurrentFolderTransferred = 0;
            onProgress(snapshot);

            // The UIDs are taken once, so messages that arrive in this folder later are not
            // transferred.
            var uids = await folder.SearchAsync(SearchQuery.All, cancellationToken);
            // When the destination is neither type, messages are fetched and counted but not
            // stored.
            var localDest = definition.Destination as LocalDirectoryDestination;
            IMailFolder? imapDestFolder = null;

            if (destClient is not null && destRoot is not null)
            {
                imapDestFolder = await EnsureFolderPathAsync(destRoot, folderPath, cancellationToken);
                await imapDestFolder.OpenAsync(FolderAccess.ReadWrite, cancellationToken);
            }

            foreach (var uid in uids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                MimeMessage message;
                try
                {
                    message = await folder.GetMessageAsync(uid, cancellationToken);
                }
                catch (MessageNotFoundException)
                {
                    // A message the server no longer returns (expunged since the search) still
                    // counts as transferred, so the counters reach their totals; any other fetch
                    // error, such as a lost connection, fails the run.
                    snapshot.CurrentFolderTransferred++;
                    snapshot.TotalTransferred++;
                    onProgress(snapshot);
                    continue;
                }

                if (localDest is not null)
                {
                    // File names join a 17-digit UTC timestamp, precise to the millisecond, with
                    // the UID, so a rerun writes new files beside earlier ones instead of
                    // overwriting them.
                    var safeFolder = SanitizePath(folderPath);
                    var folderDir = Path.Combine(localDest.DirectoryPath, safeFolder);
                    Directory.CreateDirectory(folderDir);
                    var fileName = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{uid.Id}.eml";
                    var filePath = Path.Combine(folderDir, fileName);
                    await using var stream = File.Create(filePath);
                    await message.WriteToAsync(stream, cancellationToken);
                }
                else if (imapDestFolder is not null)
                {
                    // The message is appended with no flags, so read or flagged state from the
                    // source is not carried over.
                    await imapDestFolder.AppendAsync(message, MessageFlags.None, cancellationToken);
                }

                snapshot.CurrentFolderTransferred++;
                snapshot.TotalTransferred++;
                onProgress(snapshot);
            }
        }

        // These disconnects run only on success; an exception skips them, and the clients are then
        // just disposed.
        if (destClient is not null)
        {
            await destClient.DisconnectAsync(true, cancellationToken);
        }

        await sourceClient.DisconnectAsync(true, cancellationToken);
    }

    public static async Task ConnectAsync(
        ImapClient client,
        EmailAccountSpec spec,
        EmailAccountSecrets secrets,
        CancellationToken cancellationToken)
    {
        // With UseSsl, TLS starts at connect; otherwise STARTTLS is used if the server offers it,
        // and the session stays unencrypted if it does not.
        var sslMode = spec.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable;
        await client.ConnectAsync(spec.Host, spec.Port, sslMode, cancellationToken);
        await client.AuthenticateAsync(spec.Username, secrets.Password, cancellationToken);
    }

    private static async Task ListFoldersRecursiveAsync(
        IMailFolder folder,
        List<string> accumulator,
        CancellationToken cancellationToken)
    {
        // Passing false lists all children, not only subscribed ones. Each child's FullName is
        // added before descending into it.
        var subfolders = await folder.GetSubfoldersAsync(false, cancellationToken);
        foreach (var subfolder in subfolders)
        {
            accumulator.Add(subfolder.FullName);
            await ListFoldersRecursiveAsync(subfolder, accumulator, cancellationToken);
        }
    }

    private static async Task<IMailFolder> GetFolderByPathAsync(
        ImapClient client,
        string fullName,
        CancellationToken cancellationToken)
    {
        return await client.GetFolderAsync(fullName, cancellationToken);
    }

    private static async Task<IMailFolder> EnsureFolderPathAsync(
        IMailFolder root,
        string fullName,
        CancellationToken cancellationToken)
    {
        // The path is split on the destination root's separator, and each segment is matched
        // case-insensitively or created. For example, 'Archive/Work' on a server using '/' finds
        // or creates Archive, then Work inside it.
        var parts = fullName.Split(root.DirectorySeparator, StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        foreach (var part in parts)
        {
            var subfolder = await TryGetSubfolderAsync(current, part, cancellationToken);
            subfolder ??= await current.CreateAsync(part, true, cancellationToken);
            current = subfolder;
        }

        return current;
    }

    private static async Task<IMailFolder?> TryGetSubfolderAsync(
        IMailFolder folder,
        string name,
        CancellationToken cancellationToken)
    {
        // All children are listed on every call, so each path segment costs one LIST round trip.
        var subfolders = await folder.GetSubfoldersAsync(false, cancellationToken);
        foreach (var sub in subfolders)
        {
            if (string.Equals(sub.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return sub;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns an IMAP folder path into a relative local path: the path is nested on '/' or '\' and
    /// invalid filename characters in each segment become '_'.
    /// </summary>
    private static string SanitizePath(string folderPath)
    {
        // Split before replacing, since the invalid set holds '/' (and on Windows '\' too).
        var segments = folderPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < segments.Length; i++)
        {
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                segments[i] = segments[i].Replace(ch, '_');
            }

            // A segment made only of dots and spaces, such as '..', would point at the parent or
            // the same directory, so its dots become underscores: '..' gives '__'.
            if (segments[i].Trim().Trim('.').Length == 0)
            {
                segments[i] = segments[i].Replace('.', '_');
            }
        }

        return Path.Combine(segments);
    }
}
