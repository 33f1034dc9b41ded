/*
 * Edits a timeslot option by exposing the first slot, last slot and slot length of its
 * TimeslotOptionData value as separate bindable properties. The first and last slots are cached in
 * fields and also written through to the option's data object. The length is read from the data
 * object directly. A stored last slot of 23:59:59 is shown as zero, and a zero last slot is exempt
 * from the ordering rule. Otherwise the two setters keep the first slot from falling after the
 * last, each correction going through the other setter.
 */
using System;
using GalaSoft.MvvmLight;
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionTimeslotsViewModel : TemplateOptionViewModelBase
    {
        private TimeSpan _firstTimeslot;
        private TimeSpan _lastTimeslot;

        public TemplateOptionTimeslotsViewModel(TemplateOptionTimeslots option, TemplateFileViewModel parent) : base(option, parent)
        {
            // A length under 15 minutes goes through the setter, so the stored data changes too;
            // for example, a length of 10 minutes becomes 15.
            if (TimeslotLength.TotalMinutes < 15)
            {
                TimeslotLength = TimeSpan.FromMinutes(15);
            }

            _firstTimeslot = ((TimeslotOptionData)Option.Value).FirstTimeslot;
            _lastTimeslot = ((TimeslotOptionData)Option.Value).LastTimeslot;

            // Only the hours, minutes and seconds are compared. A last slot of 23:59:59 is shown
            // as 00:00, which the setters treat as "no upper bound".
            if (_lastTimeslot.Hours == 23 && _lastTimeslot.Minutes == 59 && _lastTimeslot.Seconds == 59)
            {
                _lastTimeslot = new TimeSpan(0, 0, 0);
            }
        }

        public TimeSpan FirstTimeslot
        {
            get { return _firstTimeslot; }
            set
            {
                if (_firstTimeslot != value)
                {
                    _firstTimeslot = value;

                    ((TimeslotOptionData)Option.Value).FirstTimeslot = value;

                    RaisePropertyChanged("FirstTimeslot");
                    RaisePropertyChanged(() => Value);

                    // For example, with the last slot at 09:00, setting the first to 10:00 moves
                    // the last to 10:00. The nested setter then finds the two equal and stops. A
                    // last slot of zero is left alone.
                    if (LastTimeslot.TotalMinutes > 0 && LastTimeslot < FirstTimeslot)
                    {
                        LastTimeslot = ((TimeslotOptionData)Option.Value).FirstTimeslot;
                    }
                }
            }
        }

        public TimeSpan LastTimeslot
        {
            get { return _lastTimeslot; }
            set
            {
                if (_lastTimeslot != value)
                {
                    _lastTimeslot = value;

                    ((TimeslotOptionData)Option.Value).LastTimeslot = value;

                    RaisePropertyChanged("LastTimeslot");
                    RaisePropertyChanged(() => Value);

                    // For example, with the first slot at 10:00, setting the last to 09:00 pulls
                    // the first back to 09:00. Setting the last to zero changes nothing.
                    if (LastTimeslot.TotalMinutes > 0 && FirstTimeslot > LastTimeslot)
                    {
                        FirstTimeslot = LastTimeslot;
                    }
                }
            }
        }

        public TimeSpan TimeslotLength
        {
            get { return ((TimeslotOptionData)Option.Value).TimeslotLength; }
            set
            {
                // Not cached in a field, so this always reflects whatever the option's data object
                // currently holds.
                if (((TimeslotOptionData)Option.Value).TimeslotLength != value)
                {
                    ((TimeslotOptionData)Option.Value).TimeslotLength = value;

                    RaisePropertyChanged("TimeslotLength");
                    RaisePropertyChanged(() => Value);
                }
            }
        }

        /// <summary>
        /// The base reset only announces Value, so the cached timeslots are read again from the
        /// reset value (as in the constructor) and the typed properties are announced here for
        /// their bindings.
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
