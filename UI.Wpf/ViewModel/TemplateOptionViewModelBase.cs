/*
 * Base view model for a single template option, reading its value, default state, persistence and
 * label straight from the wrapped ITemplateOption. An option with a DependsOnLabel applies only
 * while the option carrying that label has a value equal to its DependsOnValue. The controlling
 * option pushes that state through RefreshDependentControls whenever its value is set or reset.
 */
using System.Linq;
using GalaSoft.MvvmLight;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public abstract class TemplateOptionViewModelBase : BaseViewModel
    {
        private string _dependsOnLabel;
        private object _dependsOnValue;
        private bool _isApplicable = true;

        protected TemplateOptionViewModelBase(ITemplateOption option, TemplateFileViewModel parent)
        {
            DependsOnLabel = option.DependencyLabel;
            DependsOnValue = option.DependencyValue;
            Option = option;
            Parent = parent;
        }

        public string DependsOnLabel
        {
            get { return _dependsOnLabel; }
            set
            {
                if (_dependsOnLabel != value)
                {
                    _dependsOnLabel = value;
                    RaisePropertyChanged("DependsOnLabel");
                }
            }
        }
        public object DependsOnValue
        {
            get { return _dependsOnValue; }
            set
            {
                // The != on object compares references, so a new boxed copy of an equal value
                // still counts as a change.
                if (_dependsOnValue != value)
                {
                    _dependsOnValue = value;
                    RaisePropertyChanged("DependsOnValue");
                }
            }
        }

        public bool IsApplicable
        {
            get { return _isApplicable; }
            set
            {
                if (_isApplicable != value)
                {
                    _isApplicable = value;
                    RaisePropertyChanged("IsApplicable");
                }
            }
        }

        public bool IsDefaultValue => Option.IsDefault;

        public bool IsPersistent => Option.IsPersistent;

        public string Label => Option.Label;

        public TemplateFileViewModel Parent { get; }

        public object Value
        {
            get { return Option.Value; }
            set
            {
                // This is also a reference comparison. A change raises Value and IsDefaultValue,
                // then updates the options that depend on this label.
                if (Option.Value != value)
                {
                    Option.Value = value;
                    RaisePropertyChanged("Value");
                    RaisePropertyChanged(()=> IsDefaultValue);
                    RefreshDependentControls();
                }
            }
        }

        protected ITemplateOption Option { get; }

        public void RefreshDependentControls()
        {
            // This scans the parent's full Options list, so it gives complete results only once
            // every option view model has been added there.
            foreach (var dependentOption in Parent.Options.Where(x => x.DependsOnLabel == Label))
            {
                // For example, if a checkbox's value is true, a dependent whose DependsOnValue is
                // true becomes applicable, and one that expects false does not.
                dependentOption.IsApplicable = dependentOption.DependsOnValue.Equals(Value);
            }
        }

        public virtual void ResetValue()
        {
            // If the option is already at its default, nothing is reset and no notifications are
            // raised.
            if (!Option.IsDefault)
            {
                Option.ResetValue();
                RaisePropertyChanged(()=>Value);
                RefreshDependentControls();
            }
        }
    }
}
