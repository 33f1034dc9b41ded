/*
 * Base for the view models, sharing licensing and program settings statically among all of them.
 */
using GalaSoft.MvvmLight;
using Pribedex.PrintableCal.Data;

namespace UI.Wpf.ViewModel
{
    public abstract class BaseViewModel : ViewModelBase
    {
        public static LicensingViewModel Licensing { get; set; }
        public static ProgramSettings ProgramSettings { get; set; }
    }
}
