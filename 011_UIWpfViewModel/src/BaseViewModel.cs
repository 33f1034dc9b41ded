/*
 * Abstract MvvmLight base that gives every view model the same static Licensing and
 * ProgramSettings, shared process-wide, not per instance.
 */
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Interfaces;
using GalaSoft.MvvmLight;

namespace UI.Wpf.ViewModel
{
    public abstract class BaseViewModel : ViewModelBase
    {
        public static LicensingViewModel Licensing { get; set; }
        public static ProgramSettings ProgramSettings { get; set; }

        protected BaseViewModel()
        {
        }
    }
}
