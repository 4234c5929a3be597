/*
 * Settings of one backup job that WindowsTaskSchedulerHelper turns into a scheduled task: the
 * frequency and its matching time fields set when it runs, and the rest becomes the command line
 * the job relaunches the program with.
 */
using System;

namespace VHDBuilder
{
    /// <summary>
    /// A scheduled backup job as registered by WindowsTaskSchedulerHelper
    /// </summary>
    public class ScheduledTask
    {
        public string TaskName { get; set; }
        public BackupType BackupType { get; set; }
        public string SourceDrive { get; set; } = "C:\\";
        public bool Enabled { get; set; }
        public ScheduleFrequency Frequency { get; set; }
        /// <summary>
        /// For a job that runs once, the date and time of that single run.
        /// </summary>
        public DateTime NextRunTime { get; set; }
        // Time of day of the repeating runs
        public TimeSpan RunTime { get; set; }
        public DayOfWeek[] WeeklyDays { get; set; }
        public int MonthlyDay { get; set; }
        public string ClientName { get; set; } = "";
        public string Format { get; set; } = "VHDX";
        public string OutputPath { get; set; } = "";
        public bool UseVSS { get; set; } = true;
        public bool Verify { get; set; }
        public bool Bootable { get; set; }
        public string ParentVhdPath { get; set; } = "";
    }
}
