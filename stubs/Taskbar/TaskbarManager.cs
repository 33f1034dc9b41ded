// Stand-in for Microsoft.WindowsAPICodePack.Taskbar (TaskbarManager, TaskbarProgressBarState), the
// progress bar of a Windows taskbar button. There is no Windows taskbar here: IsPlatformSupported
// is false and the progress calls show nothing.
namespace Microsoft.WindowsAPICodePack.Taskbar
{
    /// <summary>The states of a taskbar button's progress bar.</summary>
    public enum TaskbarProgressBarState
    {
        NoProgress
    }

    /// <summary>The taskbar of the shell; one instance.</summary>
    public class TaskbarManager
    {
        private TaskbarManager()
        {
        }

        /// <summary>False: no Windows taskbar is here.</summary>
        public static bool IsPlatformSupported => false;

        public static TaskbarManager Instance { get; } = new TaskbarManager();

        public void SetProgressState(TaskbarProgressBarState state)
        {
        }

        public void SetProgressValue(int currentValue, int maximumValue)
        {
        }
    }
}
