// Stand-in for the TaskScheduler package (the Windows Task Scheduler service), compiled in place of
// that package where there is no Windows. Only the members WindowsTaskSchedulerHelper uses, plus
// Task.Definition for reading a registered job back. Registered jobs live in memory for the process,
// shared by every TaskService; running a job records its run time and starts nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel { LUA, Highest }

    public enum TaskLogonType { None, ServiceAccount }

    public enum TaskInstancesPolicy { Parallel, IgnoreNew }

    // Registering under a name that is taken replaces that job
    public enum TaskCreation { CreateOrUpdate }

    [Flags]
    public enum DaysOfTheWeek
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64
    }

    [Flags]
    public enum MonthsOfTheYear { AllMonths = 4095 }

    public class TaskService : IDisposable
    {
        private static readonly TaskFolder Root = new TaskFolder();

        public TaskFolder RootFolder => Root;

        // Null for a folder that does not exist
        public TaskFolder GetFolder(string folderName)
        {
            return Root.SubFolders.TryGetValue(folderName.Trim('\\'), out TaskFolder folder) ? folder : null;
        }

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>
        /// Nothing is released here, whereas the library's TaskService closes its connection to the
        /// Task Scheduler service when disposed.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        internal readonly Dictionary<string, TaskFolder> SubFolders = new Dictionary<string, TaskFolder>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Task> tasks = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        public TaskFolder CreateFolder(string subFolderName)
        {
            var folder = new TaskFolder();
            SubFolders.Add(subFolderName.Trim('\\'), folder);
            return folder;
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            if (!tasks.Remove(name) && exceptionOnNotExists)
            {
                throw new FileNotFoundException("No scheduled task named " + name);
            }
        }

        public TaskCollection GetTasks() => new TaskCollection(new Dictionary<string, Task>(tasks, tasks.Comparer));

        /// <summary>
        /// The creation mode, user, password and logon type are ignored and registration cannot
        /// fail here; the library passes them to the Task Scheduler service, which checks them.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType,
            string userId, string password, TaskLogonType logonType)
        {
            return tasks[path] = new Task(definition);
        }
    }

    public class TaskCollection
    {
        private readonly Dictionary<string, Task> tasks;

        internal TaskCollection(Dictionary<string, Task> tasks)
        {
            this.tasks = tasks;
        }

        // Null for a name that is not there
        public Task this[string name] => tasks.TryGetValue(name, out Task task) ? task : null;
    }

    public class Task
    {
        internal Task(TaskDefinition definition)
        {
            Definition = definition;
        }

        public TaskDefinition Definition { get; }

        public bool Enabled
        {
            get => Definition.Settings.Enabled;
            set => Definition.Settings.Enabled = value;
        }

        public DateTime LastRunTime { get; private set; }

        // The first time at or after now that a trigger fires; DateTime.MinValue when none will
        public DateTime NextRunTime
        {
            get
            {
                DateTime now = DateTime.Now;
                return Definition.Triggers.Select(t => t.NextRunAfter(now)).Where(t => t != DateTime.MinValue)
                    .DefaultIfEmpty(DateTime.MinValue).Min();
            }
        }

        /// <summary>
        /// Takes no arguments and returns nothing, whereas the library's Run starts the task and
        /// returns its running instance.
        /// </summary>
        public void Run()
        {
            LastRunTime = DateTime.Now;
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
        public string Author { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
        public TaskLogonType LogonType { get; set; }
        public string UserId { get; set; }
    }

    public class TaskSettings
    {
        public bool Enabled { get; set; } = true;
        public bool Hidden { get; set; }
        public bool StartWhenAvailable { get; set; }
        public bool WakeToRun { get; set; }
        public TimeSpan ExecutionTimeLimit { get; set; }
        public TaskInstancesPolicy MultipleInstances { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; }
        public bool StopIfGoingOnBatteries { get; set; }
    }

    public abstract class Trigger
    {
        public DateTime StartBoundary { get; set; } = DateTime.Now;

        // Whether the trigger fires on this day, at StartBoundary's time of day
        protected abstract bool FiresOn(DateTime day);

        // The first firing at or after the given time, looking a year ahead
        internal DateTime NextRunAfter(DateTime after)
        {
            DateTime from = after > StartBoundary ? after : StartBoundary;
            for (DateTime day = from.Date; day <= from.Date.AddDays(366); day = day.AddDays(1))
            {
                DateTime run = day + StartBoundary.TimeOfDay;
                if (run >= from && FiresOn(day))
                {
                    return run;
                }
            }
            return DateTime.MinValue;
        }
    }

    public class TimeTrigger : Trigger
    {
        public TimeTrigger(DateTime startBoundary)
        {
            StartBoundary = startBoundary;
        }

        protected override bool FiresOn(DateTime day) => day == StartBoundary.Date;
    }

    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; set; }

        protected override bool FiresOn(DateTime day) => (day - StartBoundary.Date).Days % DaysInterval == 0;
    }

    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek)
        {
            DaysOfWeek = daysOfWeek;
        }

        public DaysOfTheWeek DaysOfWeek { get; set; }
        // Only every week is scheduled, so the interval is kept and not applied
        public short WeeksInterval { get; set; } = 1;

        protected override bool FiresOn(DateTime day) => (DaysOfWeek & (DaysOfTheWeek)(1 << (int)day.DayOfWeek)) != 0;
    }

    public class MonthlyTrigger : Trigger
    {
        public MonthlyTrigger(int dayOfMonth, MonthsOfTheYear monthsOfYear)
        {
            DaysOfMonth = new[] { dayOfMonth };
            MonthsOfYear = monthsOfYear;
        }

        public int[] DaysOfMonth { get; set; }
        // Only all months are scheduled
        public MonthsOfTheYear MonthsOfYear { get; set; }

        protected override bool FiresOn(DateTime day) => DaysOfMonth.Contains(day.Day);
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
    }
}
