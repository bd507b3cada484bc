using BackupApp.Application;
using BackupApp.Domain;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace BackupApp.Infrastructure;

/// <summary>
/// Yields a hashed snapshot of every file under each source folder, subfolders included.
/// </summary>
public sealed class FileScanner : IFileScanner
{
    public async IAsyncEnumerable<FileSnapshot> ScanAsync(IEnumerable<string> sourceFolders, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        EnumerationOptions options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        };
        foreach (string sourceFolder in sourceFolders)
        {
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceFolder));
            // The folder's own name leads the relative path, so two sources never share a storage path.
            string folderName = Path.GetFileName(root);
            foreach (string fullPath in Directory.EnumerateFiles(root, "*", options))
            {
                FileInfo info = new FileInfo(fullPath);
                byte[] hash;
                await using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    hash = await SHA256.HashDataAsync(stream, cancellationToken);
                }
                yield return new FileSnapshot(fullPath, Path.Combine(folderName, Path.GetRelativePath(root, fullPath)), info.Length, info.LastWriteTimeUtc, Convert.ToHexString(hash));
            }
        }
    }
}
