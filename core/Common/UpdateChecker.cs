using System;
using System.Threading;
using System.Threading.Tasks;
using Pribedex.PrintableCal.Data;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Asks the update server which version it offers and compares it with VersionInfo.CurrentVersion.
    /// The events are raised on the thread that started the check when it has a synchronization
    /// context (the UI thread), else on a worker thread.
    /// </summary>
    public class UpdateChecker
    {
        /// <summary>A text file holding the version of the setup next to it.</summary>
        private const string VersionAddress = "https://www.setup-downloads.example/download/PrintableCal_Version.txt";

        private readonly bool _isAutomatic;
        private readonly ProgramSettings _settings;

        /// <param name="isAutomatic">
        /// True for the check the program makes by itself: it is made only when the settings allow
        /// it, and reports only an available update, never a failure.
        /// </param>
        public UpdateChecker(ProgramSettings settings, bool isAutomatic)
        {
            _settings = settings;
            _isAutomatic = isAutomatic;
        }

        public event EventHandler<UpdateInfo> UpdateCheckCompleted;

        public event EventHandler<UpdateInfo> UpdateCheckFailed;

        /// <summary>Starts the check and returns; one of the events follows.</summary>
        public void CheckForUpdate()
        {
            if (_isAutomatic && !_settings.AutoUpdateCheckEnabled) return;
            SynchronizationContext context = SynchronizationContext.Current;
            Task.Run(async () =>
            {
                var info = new UpdateInfo { CurrentVersion = VersionInfo.CurrentVersion };
                try
                {
                    info.AvailableVersion = Version.Parse((await WebUtils.SendAsync(VersionAddress).ConfigureAwait(false)).Trim());
                }
                catch (Exception e)
                {
                    info.ErrorMessage = e.Message;
                }

                EventHandler<UpdateInfo> handler = info.ErrorMessage != null ? (_isAutomatic ? null : UpdateCheckFailed)
                    : (_isAutomatic && !info.UpdateIsAvailable ? null : UpdateCheckCompleted);
                if (handler == null) return;
                if (context != null) context.Post(_ => handler(this, info), null);
                else handler(this, info);
            });
        }
    }
}
