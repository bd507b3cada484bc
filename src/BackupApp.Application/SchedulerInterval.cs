/*
 * Choices for how often scheduled backups repeat: hourly, daily or monthly.
 */
namespace BackupApp.Application;

public enum SchedulerInterval
{
    Hourly,
    Daily,
    Monthly
}
