/*
 * Holds the validation results shown when a template save is attempted, and offers two commands:
 * retry the normal save, or continue despite warnings. Results whose type is the enum default are
 * dropped. The mix of the remaining results picks the dialog's title and header. Both commands
 * raise an event carrying the same save arguments given to the constructor, so the listener can
 * repeat the save with them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class TemplateValidationViewModel : BaseViewModel
    {
        /// <summary>
        /// Assigned only in the constructor and passed back unchanged through both events.
        /// </summary>
        private SaveTemplateCommandedEventArgs _saveEventArgs;

        public delegate void SaveTemplateCommandedEventHandler(object sender, SaveTemplateCommandedEventArgs e);

        public event SaveTemplateCommandedEventHandler SaveTemplateCommanded;

        public event SaveTemplateCommandedEventHandler SaveTemplateWithWarningsCommanded;

        private ICommand _continueCommand;

        /// <summary>
        /// Raises the with-warnings event rather than the plain save event that RetryCommand
        /// raises.
        /// </summary>
        public ICommand ContinueCommand =>
            _continueCommand ?? (_continueCommand = new RelayCommand(() =>
            {
                SaveTemplateWithWarningsCommanded?.Invoke(this, _saveEventArgs);
            }));

        public ObservableCollection<TemplateValidationResultViewModel> Results { get; } =
            new ObservableCollection<TemplateValidationResultViewModel>();

        private ICommand _retryCommand;

        public ICommand RetryCommand =>
            _retryCommand ?? (_retryCommand = new RelayCommand(() =>
            {
                SaveTemplateCommanded?.Invoke(this, _saveEventArgs);
            }));

        /// <summary>
        /// True when no result is an error; an empty list counts as valid.
        /// </summary>
        public bool IsValid => Results.All(x => x.Type != ValidationResultType.Error);

        private string _title = "Invalid Template";

        public string Header
        {
            get => _header;

            set
            {
                if (_header != value)
                {
                    _header = value;
                    RaisePropertyChanged(nameof(Header));
                }
            }
        }

        private string _header= "The template can not be saved due to the following problems...";
        public string Title
        {
            get => _title;

            set
            {
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged(nameof(Title));
                }
            }
        }
        public TemplateValidationViewModel(IEnumerable<ValidationResult> results, SaveTemplateCommandedEventArgs saveEventArgs)
        {
            _saveEventArgs = saveEventArgs;

            // Results typed with the enum's default value never reach the list, the title choice
            // or IsValid.
            foreach (ValidationResult vr in results.Where(x => x.Type != default(ValidationResultType)))
            {
                Results.Add(new TemplateValidationResultViewModel(vr));
            }

            // All returns true on an empty collection, so when every result was filtered out the
            // dialog still gets the warnings title. A single error falls through to the
            // invalid-template texts.
            if (Results.All(x => x.Type == ValidationResultType.Warning))
            {
                Title = "Template Warnings";
                Header =
                    "The following warnings were found. Please review the warnings and make any necessary corrections before continuing to save the template.";
                return;
            }

            Title = "Invalid Template";
            Header = "The template can not be saved due to the following problems...";
        }
    }
}
