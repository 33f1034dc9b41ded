/*
 * Mirrors a background status source for a progress UI. Each StatusChanged event is marshalled
 * onto the given dispatcher, where the percentage and description are copied into bindable
 * properties. A percentage change also updates the title text and, where the platform supports it,
 * the Windows taskbar progress bar.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Taskbar;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class StatusViewModel : BaseViewModel
    {
        private readonly Dispatcher _dispatcher;
        private string _description;
        private double _percentComplete;

        public StatusViewModel(IStatus status, Dispatcher dispatcher)
        {
            // A null status is allowed; the view model then never receives updates.
            if (status != null)
                status.StatusChanged += Status_StatusChanged;
            _dispatcher = dispatcher;
        }

        public double PercentComplete
        {
            get => _percentComplete;
            private set
            {
                // Changes of 0.5 or less are ignored to limit UI updates. For example, going from
                // 40.0 to 40.4 keeps 40.0, while 40.0 to 40.6 updates.
                if (Math.Abs(_percentComplete - value) > 0.5)
                {
                    _percentComplete = value;
                    RaisePropertyChanged("PercentComplete");
                    RaisePropertyChanged(() => Title);
                    if (TaskbarManager.IsPlatformSupported)
                    {
                        var taskBar = TaskbarManager.Instance;
                        // At 99.5 or more the taskbar progress is cleared instead of being shown
                        // as full.
                        if (PercentComplete >= 99.5)
                        {
                            taskBar.SetProgressState(TaskbarProgressBarState.NoProgress);
                        }
                        else
                        {
                            // Convert.ToInt32 rounds to the nearest whole number with ties going
                            // to even, so 42.5 is shown as 42.
                            taskBar.SetProgressValue(Convert.ToInt32(PercentComplete), 100);
                        }
                    }
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (_description == value) return;
                _description = value;
                RaisePropertyChanged("Description");
                RaisePropertyChanged(() => Title);
            }
        }

        public string Title => $"Creating Calendar... {PercentComplete:F0}%";

        /// <summary>
        /// This is async void because it is an event handler. InvokeAsync runs the property updates
        /// on the dispatcher thread, where bindings and taskbar calls must run.
        /// </summary>
        private async void Status_StatusChanged(object sender, EventArgs e)
        {
            await _dispatcher.InvokeAsync(() =>
            {
                var status = (IStatus) sender;
                PercentComplete = status.PercentComplete;
                // StatusDescription must be non-null, because it is trimmed.
                Description = status.StatusDescription.Trim();
            });
        }
    }
}
