/*
 * Holds the state of the template validation dialog. The constructor drops successful results and
 * wraps the rest. It then picks warning or error texts, depending on whether anything other than a
 * warning remains. The two commands pass the save event args given at construction to one of two
 * events, so the owning view must subscribe before the user clicks. Retry raises the plain save
 * event and Continue raises the save-with-warnings event.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class TemplateValidationViewModel : BaseViewModel
    {
        public delegate void SaveTemplateCommandedEventHandler(object sender, SaveTemplateCommandedEventArgs e);

        public event SaveTemplateCommandedEventHandler SaveTemplateCommanded;

        public event SaveTemplateCommandedEventHandler SaveTemplateWithWarningsCommanded;

        #region fields

        private string _title = "Invalid Template";

        private string _header = "The template can not be saved due to the following problems...";

        private SaveTemplateCommandedEventArgs _saveEventArgs;

        private ICommand _continueCommand;

        private ICommand _retryCommand;
        #endregion fields

        public ICommand ContinueCommand
        {
            // The command is created on first read and reused; the handler is looked up at click
            // time, so an event subscribed after this getter ran is still raised.
            get { return _continueCommand ?? (_continueCommand = new RelayCommand(() => SaveTemplateWithWarningsCommanded?.Invoke(this, _saveEventArgs))); }
        }

        public ICommand RetryCommand
        {
            get { return _retryCommand ?? (_retryCommand = new RelayCommand(() => SaveTemplateCommanded?.Invoke(this, _saveEventArgs))); }
        }

        public bool IsValid
        {
            // True when no remaining entry is an error; an empty list also counts as valid.
            get { return Results.All(x => x.Type != ValidationResultType.Error); }
        }

        public string Header
        {
            get { return _header; }
            set
            {
                if (_header != value)
                {
                    _header = value;
                    RaisePropertyChanged("Header");
                }
            }
        }

        public ObservableCollection<TemplateValidationResultViewModel> Results { get; } = new ObservableCollection<TemplateValidationResultViewModel>();

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged("Title");
                }
            }
        }

        public TemplateValidationViewModel(IEnumerable<ValidationResult> results, SaveTemplateCommandedEventArgs saveEventArgs)
        {
            _saveEventArgs = saveEventArgs;
            // Success entries are skipped, so Results, IsValid and the title choice below only see
            // non-success entries.
            foreach (var result in results.Where(x => x.Type != ValidationResultType.Success))
            {
                Results.Add(new TemplateValidationResultViewModel(result));
            }
            // All is true on an empty list, so if every result succeeded the dialog still gets the
            // warning texts; a single error among warnings switches to the invalid texts.
            if (Results.All(x => x.Type == ValidationResultType.Warning))
            {
                Title = "Template Warnings";
                Header = "The following warnings were found. Please review the warnings and make any necessary corrections before continuing to save the template.";
            }
            else
            {
                Title = "Invalid Template";
                Header = "The template can not be saved due to the following problems...";
            }
        }
    }
}
