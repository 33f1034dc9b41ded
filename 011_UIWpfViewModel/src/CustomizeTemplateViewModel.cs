/*
 * Adds a customize action to the shared template-selection view model. The command is enabled only
 * while a template file is selected, and executing it raises CustomizeCommanded for the owning
 * view to act on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class CustomizeTemplateViewModel : BaseSelectableTemplateViewModel
    {
        #region Fields

        private ICommand _customizeCommand;

        #endregion Fields

        #region Constructors

        public CustomizeTemplateViewModel(
                    IEnumerable<Lazy<ITemplate, ITemplateType>> templateAddIns,
                    IList<TemplateFile> templateFiles)
            : base(templateAddIns, templateFiles)
        {
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Raised with null event arguments, so handlers must read the chosen template from this
        /// view model.
        /// </summary>
        public event EventHandler CustomizeCommanded;

        #endregion Events

        #region Properties

        public ICommand CustomizeCommand =>
    _customizeCommand ?? (_customizeCommand = new RelayCommand(() =>
    {
        CustomizeCommanded?.Invoke(this, null);
    }, () => SelectedTemplateFile != null));

        #endregion Properties
    }
}
