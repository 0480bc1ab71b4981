// Stand-in for Emby's SDK (only the members MidaRa calls; no behaviour).
namespace MediaBrowser.Model.Tasks
{
    public interface IScheduledTask
    {
        string Name { get; }
        string Key { get; }
        string Description { get; }
        string Category { get; }
        Task Execute(CancellationToken cancellationToken, IProgress<double> progress);
        IEnumerable<TaskTriggerInfo> GetDefaultTriggers();
    }

    public interface IConfigurableScheduledTask
    {
        bool IsHidden { get; }
        bool IsEnabled { get; }
        bool IsLogged { get; }
    }

    public class TaskTriggerInfo
    {
        public const string TriggerDaily = "DailyTrigger";
        public const string TriggerWeekly = "WeeklyTrigger";
        public const string TriggerInterval = "IntervalTrigger";
        public const string TriggerStartup = "StartupTrigger";
        public string Type { get; set; }
        public long? IntervalTicks { get; set; }
        public long? TimeOfDayTicks { get; set; }
        public DayOfWeek? DayOfWeek { get; set; }
    }

    public class TaskOptions { }

    public interface ITaskManager
    {
        void QueueScheduledTask<T>(TaskOptions options) where T : IScheduledTask;
    }
}
