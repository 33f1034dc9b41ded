/*
 * Edits a timeslot option whose value is a TimeslotOptionData, exposing its first slot, last slot
 * and slot length as separate bindable properties. Length reads and writes the data object
 * directly, while first and last are cached in fields and written through on change. Every change
 * also raises Value, which makes the owning TemplateFileViewModel recompute its non-default flag.
 * The two setters keep the first slot no later than the last, treating a last slot of zero as
 * midnight at the day's end.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionTimeslotsViewModel : TemplateOptionViewModelBase
    {
        private TimeSpan _firstTimeslot;        
        private TimeSpan _lastTimeslot;

        public TemplateOptionTimeslotsViewModel(
            TemplateOptionTimeslots option,
            TemplateFileViewModel parent)
            : base(option, parent)
        {
            // Lengths under 15 minutes, zero included, are raised to 15 through the setter, which
            // writes into the option's data.
            if (TimeslotLength.TotalMinutes < 15) TimeslotLength = TimeSpan.FromMinutes(15);
            _firstTimeslot = ((TimeslotOptionData)Option.Value).FirstTimeslot;
            _lastTimeslot = ((TimeslotOptionData)Option.Value).LastTimeslot;

            // Backwards compatibility with templates using 24:00:00 for midnight
            if (_lastTimeslot.Hours == 23 && _lastTimeslot.Minutes == 59 && _lastTimeslot.Seconds == 59)
            {
                _lastTimeslot = new TimeSpan(0, 0, 0);
            }
        }

        public TimeSpan FirstTimeslot
        {
            get
            {
                return _firstTimeslot;
            }
            set
            {
                if (_firstTimeslot != value)
                {
                    _firstTimeslot = value;
                    ((TimeslotOptionData)Option.Value).FirstTimeslot = value;
                    RaisePropertyChanged(nameof(FirstTimeslot));
                    RaisePropertyChanged(() => Value);
                    // A last slot of zero skips the check. Example: last 10:00, first set to 11:00
                    // moves last to 11:00; the nested LastTimeslot setter then finds them equal
                    // and stops.
                    if (LastTimeslot.TotalMinutes > 0 && LastTimeslot < FirstTimeslot)
                    {
                        LastTimeslot = ((TimeslotOptionData)Option.Value).FirstTimeslot;
                    }
                }
            }
        }

        public TimeSpan LastTimeslot
        {
            get
            {
                return _lastTimeslot;
            }
            set
            {
                if (_lastTimeslot != value)
                {
                    _lastTimeslot = value;
                    ((TimeslotOptionData)Option.Value).LastTimeslot = value;
                    RaisePropertyChanged(nameof(LastTimeslot));
                    RaisePropertyChanged(() => Value);
                    // Example: first 14:00, last set to 12:00 moves first to 12:00.
                    if (LastTimeslot.TotalMinutes > 0 && FirstTimeslot > LastTimeslot)
                    {
                        FirstTimeslot = LastTimeslot;
                    }
                }
            }
        }

        public TimeSpan TimeslotLength
        {
            get
            {
                return ((TimeslotOptionData)Option.Value).TimeslotLength;
            }
            set
            {
                if (((TimeslotOptionData)Option.Value).TimeslotLength != value)
                {
                    ((TimeslotOptionData)Option.Value).TimeslotLength = value;
                    RaisePropertyChanged(nameof(TimeslotLength));
                    RaisePropertyChanged(() => Value);
                }
            }
        }

        /// <summary>
        /// The base reset acts only on a non-default option, but the fields are reloaded either
        /// way, with the same 23:59:59 to zero step as the constructor, and all three properties
        /// are re-notified.
        /// </summary>
        public override void ResetValue()
        {
            base.ResetValue();
            _firstTimeslot = ((TimeslotOptionData)Option.Value).FirstTimeslot;
            _lastTimeslot = ((TimeslotOptionData)Option.Value).LastTimeslot;
            if (_lastTimeslot.Hours == 23 && _lastTimeslot.Minutes == 59 && _lastTimeslot.Seconds == 59)
            {
                _lastTimeslot = new TimeSpan(0, 0, 0);
            }
            RaisePropertyChanged(() => FirstTimeslot);
            RaisePropertyChanged(() => LastTimeslot);
            RaisePropertyChanged(() => TimeslotLength);
        }
    }
}
