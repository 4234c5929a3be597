/*
 * Fixed value sets for backup kind, log severity, theme, task state and schedule frequency; the
 * scheduler helper switches on ScheduleFrequency and prints BackupType names.
 */
namespace VHDBuilder
{
    // Enums
    public enum BackupType
    {
        Full,
        Incremental,
        Differential
    }

    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }

    public enum AppTheme
    {
        Light,
        Dark
    }

    public enum TaskStatus
    {
        Scheduled,
        Running,
        Completed,
        Failed,
        Disabled
    }

    public enum ScheduleFrequency
    {
        Once,
        Daily,
        Weekly,
        Monthly
    }
}
