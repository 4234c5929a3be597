/*
 * Registers backup jobs through WindowsTaskSchedulerHelper and reads them back from the Task
 * Scheduler classes, checking the relaunch command line, each frequency's trigger and the next or
 * last run time. Jobs share the "VHD Builder" folder, so every test uses a unique name, and
 * re-registering a name shows it is replaced. The last test takes one job through disable, run and
 * delete, then checks that calls on the deleted name report failure.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32.TaskScheduler;
using VHDBuilder;
using Xunit;

namespace VHDBuilder.Tests
{
    public class WindowsTaskSchedulerHelperTests
    {
        /// <summary>
        /// A GUID suffix keeps names apart, since registered jobs outlive each test and share one
        /// folder.
        /// </summary>
        private static string NewName() => "Backup " + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Fetches the definition the helper registered in the "VHD Builder" folder.
        /// </summary>
        private static TaskDefinition Registered(string name)
        {
            using (var service = new TaskService())
            {
                return service.GetFolder("VHD Builder").GetTasks()[name].Definition;
            }
        }

        [Fact]
        public void DailyJobRelaunchesTheProgramWithTheBackupCommandLine()
        {
            var job = new ScheduledTask
            {
                TaskName = NewName(), Frequency = ScheduleFrequency.Daily, RunTime = new TimeSpan(2, 30, 0), Enabled = true,
                BackupType = BackupType.Incremental, SourceDrive = "D:", OutputPath = "/backups", ClientName = "Acme/West",
                Format = "vhd", Verify = true, ParentVhdPath = "/backups/base.vhd"
            };

            Assert.True(WindowsTaskSchedulerHelper.CreateWindowsTask(job));

            Assert.True(WindowsTaskSchedulerHelper.TaskExists(job.TaskName));
            // The first run is today at the run time unless that has passed: at 01:00 the expected
            // run is 02:30 today, at 03:00 it is 02:30 tomorrow.
            DateTime firstRun = DateTime.Today.Add(job.RunTime);
            Assert.Equal(firstRun >= DateTime.Now ? firstRun : firstRun.AddDays(1), WindowsTaskSchedulerHelper.GetNextRunTime(job.TaskName));
            var action = (ExecAction)Registered(job.TaskName).Actions.Single();
            // The job relaunches this program's own assembly.
            Assert.Equal(typeof(WindowsTaskSchedulerHelper).Assembly.Location, action.Path);
            // The client name is kept as given after -c but becomes Acme_West in the output file
            // name, which adds the backup type, an eight-digit date, a six-digit time and the
            // format as extension; --vss comes from UseVSS's default of true.
            Assert.Matches(@"^-s ""D:"" -o ""/backups/Acme_West_Incremental_\d{8}_\d{6}\.vhd"" -c ""Acme/West"" -f vhd -t Incremental" +
                @" --vss --verify -p ""/backups/base\.vhd""$", action.Arguments);

            job.Format = "ISO";
            job.UseVSS = job.Verify = false;
            job.Bootable = true;
            job.ParentVhdPath = null;
            job.SourceDrive = @"C:\";
            Assert.True(WindowsTaskSchedulerHelper.CreateWindowsTask(job));
            // With VSS and verify off and bootable on, only --bootable follows; a null parent
            // drops -p, ISO gives a lowercase .iso extension, and the source's trailing backslash
            // is doubled so the closing quote is not read as escaped.
            Assert.Matches(@"^-s ""C:\\\\"" -o .*_\d{6}\.iso"" -c ""Acme/West"" -f ISO -t Incremental --bootable$", ((ExecAction)Registered(job.TaskName).Actions.Single()).Arguments);
        }

        [Fact]
        public void EachFrequencyGetsItsTriggerAndTheSameNameIsReplaced()
        {
            var job = new ScheduledTask
            {
                TaskName = NewName(), Frequency = ScheduleFrequency.Weekly, RunTime = new TimeSpan(23, 15, 0), Enabled = true,
                WeeklyDays = new[] { DayOfWeek.Sunday, DayOfWeek.Wednesday, DayOfWeek.Saturday }
            };
            Assert.True(WindowsTaskSchedulerHelper.CreateWindowsTask(job));
            var weekly = (WeeklyTrigger)Registered(job.TaskName).Triggers.Single();
            // The three chosen DayOfWeek values become one combined DaysOfTheWeek flag.
            Assert.Equal(DaysOfTheWeek.Sunday | DaysOfTheWeek.Wednesday | DaysOfTheWeek.Saturday, weekly.DaysOfWeek);
            // The next run must land on one of the chosen days at 23:15.
            DateTime next = WindowsTaskSchedulerHelper.GetNextRunTime(job.TaskName).Value;
            Assert.Contains(next.DayOfWeek, job.WeeklyDays);
            Assert.Equal(job.RunTime, next.TimeOfDay);

            job.Frequency = ScheduleFrequency.Monthly;
            job.MonthlyDay = 15;
            // Re-registering under the same name swaps the weekly trigger for a monthly one on day
            // 15.
            Assert.True(WindowsTaskSchedulerHelper.CreateWindowsTask(job));
            Assert.Equal(new[] { 15 }, ((MonthlyTrigger)Registered(job.TaskName).Triggers.Single()).DaysOfMonth);
            Assert.Equal(15, WindowsTaskSchedulerHelper.GetNextRunTime(job.TaskName).Value.Day);

            job.Frequency = ScheduleFrequency.Once;
            // A one-off job runs at NextRunTime itself, here three days ahead at 04:00.
            job.NextRunTime = DateTime.Today.AddDays(3).AddHours(4);
            Assert.True(WindowsTaskSchedulerHelper.CreateWindowsTask(job));
            Assert.Equal(job.NextRunTime, WindowsTaskSchedulerHelper.GetNextRunTime(job.TaskName));

            // A null client name makes registration fail, reported as false rather than as an
            // exception.
            job.ClientName = null;
            Assert.False(WindowsTaskSchedulerHelper.CreateWindowsTask(job));
        }

        [Fact]
        public void KnownJobsAreEnabledRunAndDeletedAndUnknownOnesAreRefused()
        {
            var job = new ScheduledTask { TaskName = NewName(), Frequency = ScheduleFrequency.Daily, Enabled = true };
            Assert.True(WindowsTaskSchedulerHelper.HasTaskSchedulerPermissions());
            Assert.True(WindowsTaskSchedulerHelper.CreateWindowsTask(job));

            // Disabling writes through to the registered definition's settings.
            Assert.True(WindowsTaskSchedulerHelper.SetTaskEnabled(job.TaskName, false));
            Assert.False(Registered(job.TaskName).Settings.Enabled);
            DateTime before = DateTime.Now;
            Assert.True(WindowsTaskSchedulerHelper.RunTaskNow(job.TaskName));
            // RunTaskNow records a last run time inside the window around the call.
            Assert.InRange(WindowsTaskSchedulerHelper.GetLastRunTime(job.TaskName).Value, before, DateTime.Now);

            Assert.True(WindowsTaskSchedulerHelper.DeleteWindowsTask(job.TaskName));
            Assert.False(WindowsTaskSchedulerHelper.TaskExists(job.TaskName));
            // After deletion the enable, run and next-run calls report false or null instead of
            // throwing.
            Assert.False(WindowsTaskSchedulerHelper.SetTaskEnabled(job.TaskName, true));
            Assert.False(WindowsTaskSchedulerHelper.RunTaskNow(job.TaskName));
            Assert.Null(WindowsTaskSchedulerHelper.GetNextRunTime(job.TaskName));
        }
    }

    public class BackupComboItemTests
    {
        [Fact]
        public void AListShowsABackupByItsText()
        {
            using (var list = new ComboBox())
            {
                // With no DisplayMember the combo box shows the item's own text, so a
                // BackupComboItem reads as its DisplayText, and as empty text when none is set.
                Assert.Equal("Acme - Full - 2026-12-13", list.GetItemText(new BackupComboItem { DisplayText = "Acme - Full - 2026-12-13" }));
                Assert.Equal("", list.GetItemText(new BackupComboItem()));
            }
        }
    }
}
