using BackupApp.Application;
using BackupApp.Domain;

namespace BackupApp.Infrastructure;

/// <summary>
/// Flags a change set that holds files with extensions ransomware gives the files it encrypts.
/// </summary>
public sealed class AnomalyDetector : IAnomalyDetector
{
    private static readonly string[] RansomwareExtensions = { ".locked", ".encrypted", ".crypt", ".crypted" };

    public bool IsSuspicious(IReadOnlyList<FileSnapshot> changedFiles, out string reason)
    {
        List<FileSnapshot> suspiciousFiles = changedFiles.Where(snapshot => RansomwareExtensions.Contains(Path.GetExtension(snapshot.FullPath), StringComparer.OrdinalIgnoreCase)).ToList();
        reason = suspiciousFiles.Count == 0 ? string.Empty : $"{suspiciousFiles.Count} changed file(s) with a ransomware extension, first: {suspiciousFiles[0].FullPath}";
        return suspiciousFiles.Count > 0;
    }
}
