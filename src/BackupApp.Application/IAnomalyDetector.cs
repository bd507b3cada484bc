/*
 * Judges from the files about to be copied whether the run looks suspicious, with the reason.
 */
using BackupApp.Domain;

namespace BackupApp.Application;

public interface IAnomalyDetector
{
    bool IsSuspicious(IReadOnlyList<FileSnapshot> changedFiles, out string reason);
}
