/*
 * Registers, runs, queries and removes Windows Task Scheduler entries that start this same program
 * with backup arguments, all kept in one named folder. Every public method opens its own
 * TaskService for the call and turns any exception into false or null instead of throwing, so
 * callers get no error detail. CreateWindowsTask turns a ScheduledTask into a definition: one
 * trigger chosen by frequency, a command line from BuildCommandLineArgs, and registration under
 * the SYSTEM account. The remaining lookups find a task by name in that folder, so tasks
 * registered elsewhere are invisible to them. TaskEventArgs carries a ScheduledTask to event
 * handlers.
 */
using System;
using Microsoft.Win32.TaskScheduler;
using System.IO;
using System.Text.RegularExpressions;

namespace VHDBuilder
{
    public class TaskEventArgs : EventArgs
    {
        public ScheduledTask Task { get; }
        public TaskEventArgs(ScheduledTask task) { Task = task; }
    }

    // Windows Task Scheduler Helper
    public static class WindowsTaskSchedulerHelper
    {
        /// <summary>
        /// Folder under the scheduler root; every method reads or writes tasks only here.
        /// </summary>
        private const string TaskFolderPath = @"VHD Builder";

        /// <summary>
        /// A true result means only that connecting and reading the root folder worked, not that
        /// creating folders or registering tasks will.
        /// </summary>
        public static bool HasTaskSchedulerPermissions()
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    // The read itself is the probe; its value is unused.
                    var rootFolder = ts.RootFolder;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CreateWindowsTask(ScheduledTask task)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    // GetFolder gives null while the folder doesn't exist; create it then
                    TaskFolder folder = ts.GetFolder(TaskFolderPath) ?? ts.RootFolder.CreateFolder(TaskFolderPath);

                    // Delete existing task if it exists
                    try
                    {
                        // The false argument keeps a missing task from raising, so the catch below
                        // is left for other failures; the delete makes re-registration replace any
                        // earlier task of the same name.
                        folder.DeleteTask(task.TaskName, false);
                    }
                    catch
                    {
                        // Task doesn't exist, that's fine
                    }

                    // Create new task definition
                    TaskDefinition td = ts.NewTask();
                    // Shows the enum name and drive, for example "VHD Builder - Full backup of
                    // C:\".
                    td.RegistrationInfo.Description = $"VHD Builder - {task.BackupType} backup of {task.SourceDrive}";
                    td.RegistrationInfo.Author = "VHD Builder - Contoso Archive Systems";

                    // Set security context - Run with highest privileges without storing password
                    td.Principal.RunLevel = TaskRunLevel.Highest;
                    // ServiceAccount with SYSTEM lets registration pass null user and password
                    // further down.
                    td.Principal.LogonType = TaskLogonType.ServiceAccount;
                    // Use SYSTEM account which doesn't require password storage
                    td.Principal.UserId = "SYSTEM";

                    // Task settings
                    td.Settings.Enabled = task.Enabled;
                    td.Settings.Hidden = false;
                    // A start missed while the machine was off runs as soon as it can afterwards.
                    td.Settings.StartWhenAvailable = true;
                    td.Settings.WakeToRun = false;
                    td.Settings.ExecutionTimeLimit = TimeSpan.FromHours(24);
                    // If the previous run is still going when the trigger fires, the new start is
                    // dropped; the 24-hour limit above bounds how long that can last.
                    td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;

                    // Configure trigger
                    Trigger? trigger = null;
                    // A frequency outside these cases leaves trigger null, and the task is
                    // registered without one, so it runs only when started by hand.
                    switch (task.Frequency)
                    {
                        case ScheduleFrequency.Once:
                            // Once uses the full NextRunTime; the other cases take only the
                            // RunTime time of day and anchor it to today.
                            trigger = new TimeTrigger(task.NextRunTime);
                            break;
                        case ScheduleFrequency.Daily:
                            var dailyTrigger = new DailyTrigger(1);
                            // RunTime 02:30 gives a boundary of today at 02:30, repeating every
                            // day from there.
                            dailyTrigger.StartBoundary = DateTime.Today.Add(task.RunTime);
                            dailyTrigger.DaysInterval = 1;
                            trigger = dailyTrigger;
                            break;
                        case ScheduleFrequency.Weekly:
                            // The constructor's Sunday is overwritten two lines down by the
                            // configured days.
                            var weeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Sunday);
                            weeklyTrigger.StartBoundary = DateTime.Today.Add(task.RunTime);
                            weeklyTrigger.DaysOfWeek = ConvertDaysOfWeek(task.WeeklyDays);
                            weeklyTrigger.WeeksInterval = 1;
                            trigger = weeklyTrigger;
                            break;
                        case ScheduleFrequency.Monthly:
                            // The constructor's day 1 is overwritten by MonthlyDay, so MonthlyDay
                            // 15 fires on the 15th of every month.
                            var monthlyTrigger = new MonthlyTrigger(1, MonthsOfTheYear.AllMonths);
                            monthlyTrigger.StartBoundary = DateTime.Today.Add(task.RunTime);
                            monthlyTrigger.DaysOfMonth = new int[] { task.MonthlyDay };
                            monthlyTrigger.MonthsOfYear = MonthsOfTheYear.AllMonths;
                            trigger = monthlyTrigger;
                            break;
                    }

                    if (trigger != null)
                    {
                        td.Triggers.Add(trigger);
                    }

                    // Configure action - run the application with backup parameters
                    string appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // Built at registration, so the timestamp in the output filename is taken now.
                    string arguments = BuildCommandLineArgs(task);

                    td.Actions.Add(new ExecAction(appPath, arguments));

                    // Register the task with SYSTEM account (no password required)
                    folder.RegisterTaskDefinition(
                        task.TaskName,
                        td,
                        TaskCreation.CreateOrUpdate,
                        null,
                        null,
                        TaskLogonType.ServiceAccount);

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true even when no task had that name, since the false argument suppresses that
        /// case; a missing folder ends in the catch and returns false.
        /// </summary>
        public static bool DeleteWindowsTask(string taskName)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    var folder = ts.GetFolder(TaskFolderPath);
                    folder.DeleteTask(taskName, false);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// False means the name did not resolve to a task in the folder or the call failed; the two
        /// are not told apart.
        /// </summary>
        public static bool SetTaskEnabled(string taskName, bool enabled)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    var folder = ts.GetFolder(TaskFolderPath);
                    var task = folder.GetTasks()[taskName];
                    if (task != null)
                    {
                        task.Enabled = enabled;
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the task at once regardless of its trigger; true means the start was requested,
        /// not that the backup succeeded.
        /// </summary>
        public static bool RunTaskNow(string taskName)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    var folder = ts.GetFolder(TaskFolderPath);
                    var task = folder.GetTasks()[taskName];
                    if (task != null)
                    {
                        task.Run();
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Any error also reads as absent, so false can mean the scheduler could not be reached.
        /// </summary>
        public static bool TaskExists(string taskName)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    var folder = ts.GetFolder(TaskFolderPath);
                    var task = folder.GetTasks()[taskName];
                    return task != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null covers both a missing task and a failed lookup.
        /// </summary>
        public static DateTime? GetLastRunTime(string taskName)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    var folder = ts.GetFolder(TaskFolderPath);
                    var task = folder.GetTasks()[taskName];
                    return task?.LastRunTime;
                }
            }
            catch
            {
                return null;
            }
        }

        public static DateTime? GetNextRunTime(string taskName)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    var folder = ts.GetFolder(TaskFolderPath);
                    var task = folder.GetTasks()[taskName];
                    return task?.NextRunTime;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the flag set by OR, so {Monday, Friday} gives Monday|Friday, duplicates change
        /// nothing and an empty array gives 0; a null array throws, which CreateWindowsTask turns
        /// into false.
        /// </summary>
        private static DaysOfTheWeek ConvertDaysOfWeek(DayOfWeek[] days)
        {
            DaysOfTheWeek result = 0;
            foreach (var day in days)
            {
                switch (day)
                {
                    case DayOfWeek.Sunday: result |= DaysOfTheWeek.Sunday; break;
                    case DayOfWeek.Monday: result |= DaysOfTheWeek.Monday; break;
                    case DayOfWeek.Tuesday: result |= DaysOfTheWeek.Tuesday; break;
                    case DayOfWeek.Wednesday: result |= DaysOfTheWeek.Wednesday; break;
                    case DayOfWeek.Thursday: result |= DaysOfTheWeek.Thursday; break;
                    case DayOfWeek.Friday: result |= DaysOfTheWeek.Friday; break;
                    case DayOfWeek.Saturday: result |= DaysOfTheWeek.Saturday; break;
                }
            }
            return result;
        }

        private static string BuildCommandLineArgs(ScheduledTask task)
        {
            // Get a safe filename for the client
            string safeClientName = task.ClientName;

            // Replace invalid filename characters
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                // For example "Acme/Corp" becomes "Acme_Corp"; a null ClientName throws here and
                // the caller returns false.
                safeClientName = safeClientName.Replace(invalid, '_');
            }

            // Determine format extension
            string extension = ".vhdx";
            // Matched case-insensitively; any other value, "VHDX" included, keeps ".vhdx".
            if (task.Format.Equals("VHD", StringComparison.OrdinalIgnoreCase))
            {
                extension = ".vhd";
            }
            else if (task.Format.Equals("ISO", StringComparison.OrdinalIgnoreCase))
            {
                extension = ".iso";
            }

            // Generate the filename
            string dateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // Gives names shaped like "Acme_Full_yyyyMMdd_HHmmss.vhdx" inside OutputPath.
            string filename = $"{safeClientName}_{task.BackupType}_{dateTime}{extension}";
            string fullOutputPath = Path.Combine(task.OutputPath, filename);

            // Escape quotes so the client name stays a single argument
            string quotedClientName = task.ClientName.Replace("\"", "\\\"");
            // Trailing backslashes are doubled so they don't escape the closing quote: C:\ goes out as "C:\\"
            string quotedSourceDrive = Regex.Replace(task.SourceDrive ?? "", @"\\+$", "$0$0");

            // Format is passed exactly as stored, so "vhd" stays lowercase here even though the
            // extension test ignored case; BackupType goes out as its enum name.
            var args = $"-s \"{quotedSourceDrive}\" -o \"{fullOutputPath}\" -c \"{quotedClientName}\" -f {task.Format} -t {task.BackupType}";

            if (task.UseVSS) args += " --vss";
            if (task.Verify) args += " --verify";
            if (task.Bootable) args += " --bootable";
            // The parent path is added only when set, which an incremental or differential run can
            // use to name its base image.
            if (!string.IsNullOrEmpty(task.ParentVhdPath)) args += $" -p \"{task.ParentVhdPath}\"";

            return args;
        }
    }
}
