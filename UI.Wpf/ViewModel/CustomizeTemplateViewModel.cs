/*
 * Adds a customize command to the template-selection base view model. Executing it only raises
 * CustomizeCommanded for the view to handle, and it is enabled only while SelectedTemplateFile is
 * not null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class CustomizeTemplateViewModel : BaseSelectableTemplateViewModel
    {
        private ICommand _customizeCommand;

        public CustomizeTemplateViewModel(IEnumerable<Lazy<ITemplate, ITemplateType>> templateAddIns, IList<TemplateFile> templateFiles) : base(templateAddIns, templateFiles)
        {
        }

        public event EventHandler CustomizeCommanded;

        public ICommand CustomizeCommand
        {
            get
            {
                return _customizeCommand ?? (_customizeCommand = new RelayCommand(() =>
                {
                    // The event carries no arguments. Handlers read the selection from this view
                    // model.
                    CustomizeCommanded?.Invoke(this, null);
                }, () => SelectedTemplateFile != null));
            }
        }
    }
}
