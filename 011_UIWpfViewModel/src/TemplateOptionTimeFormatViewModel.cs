/*
 * Lets the user pick a time format from labelled examples. The constructor renders the current
 * time in each of six formats and wraps each sample in a label, so Formats stays in the same order
 * as AllowedFormats. DisplayValue maps between the enum stored in the option and these labels: by
 * list position when read, and by label prefix when written. Reset announces DisplayValue again so
 * the bound label follows the restored value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionTimeFormatViewModel : TemplateOptionViewModelBase
    {
        /// <summary>
        /// The order matters: Formats is filled in this order, and DisplayValue relies on both
        /// lists lining up by index.
        /// </summary>
        private static readonly List<TimeFormat> AllowedFormats = new List<TimeFormat>
        {
            TimeFormat.System,
            TimeFormat.Shortened,
            TimeFormat.Formatted12,
            TimeFormat.Formatted24,
            TimeFormat.Military,
            TimeFormat.Numeric
        };

        public TemplateOptionTimeFormatViewModel(TemplateOptionTimeFormat option,
            TemplateFileViewModel parent) : base(option, parent)
        {
            foreach (var displayFormat in AllowedFormats)
            {
                // The sample text uses the time at construction and is not refreshed later.
                var str = CalendarUtils.GetTimeString(displayFormat, DateTime.Now);
                // Each label starts with the prefix that the DisplayValue setter matches on, so
                // changing a label's wording means changing the matching test too.
                switch (displayFormat)
                {
                    case TimeFormat.System:
                        str = $"System default ({str})";
                        break;
                    case TimeFormat.Shortened:
                        str = $"Shortened ({str})";
                        break;
                    case TimeFormat.Military:
                        str = $"Military ({str})";
                        break;
                    case TimeFormat.Numeric:
                        str = $"Numeric ({str})";
                        break;
                    case TimeFormat.Formatted12:
                        str = $"12-hour ({str})";
                        break;
                    case TimeFormat.Formatted24:
                        str = $"24-hour ({str})";
                        break;
                }

                Formats.Add(str);
            }
        }

        public string DisplayValue
        {
            get
            {
                // Value must be a TimeFormat in AllowedFormats; any other format gives index -1,
                // and the indexer throws.
                return Formats[AllowedFormats.IndexOf((TimeFormat) Value)];
            }
            set
            {
                // Choosing the current format, or text that matches no prefix, changes nothing and
                // raises no notification.
                var strValue = value;
                var curValue = (TimeFormat) Value;
                // Each branch sets Value, announces the new label and refreshes dependent
                // controls. The check against the current value skips redundant refreshes.
                if (strValue.StartsWith("System default") &&
                    curValue != TimeFormat.System)
                {
                    Value = TimeFormat.System;
                    RaisePropertyChanged(nameof(DisplayValue));
                    RefreshDependentControls();
                }
                else if (strValue.StartsWith("Shortened") &&
                         curValue != TimeFormat.Shortened)
                {
                    Value = TimeFormat.Shortened;
                    RaisePropertyChanged(nameof(DisplayValue));
                    RefreshDependentControls();
                }
                else if (strValue.StartsWith("12-hour") &&
                         curValue != TimeFormat.Formatted12)
                {
                    Value = TimeFormat.Formatted12;
                    RaisePropertyChanged(nameof(DisplayValue));
                    RefreshDependentControls();
                }
                else if (strValue.StartsWith("24-hour") &&
                         curValue != TimeFormat.Formatted24)
                {
                    Value = TimeFormat.Formatted24;
                    RaisePropertyChanged(nameof(DisplayValue));
                    RefreshDependentControls();
                }
                else if (strValue.StartsWith("Military") &&
                         curValue != TimeFormat.Military)
                {
                    Value = TimeFormat.Military;
                    RaisePropertyChanged(nameof(DisplayValue));
                    RefreshDependentControls();
                }
                else if (strValue.StartsWith("Numeric") &&
                         curValue != TimeFormat.Numeric)
                {
                    Value = TimeFormat.Numeric;
                    RaisePropertyChanged(nameof(DisplayValue));
                    RefreshDependentControls();
                }
            }
        }

        public ObservableCollection<string> Formats { get; } = new ObservableCollection<string>();

        public override void ResetValue()
        {
            base.ResetValue();
            RaisePropertyChanged(() => DisplayValue);
        }
    }
}
