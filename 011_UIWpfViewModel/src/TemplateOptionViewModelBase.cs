/*
 * Base for the editor of one add-in option: it reads and writes that option's value directly and
 * exposes its label, default and persistence flags. An option may depend on another option's label
 * and a required value. Whenever this option's value is set or reset, it updates IsApplicable on
 * every sibling in the parent's Options that depends on it. Value notifications are also what the
 * parent listens to for its non-default flag.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public abstract class TemplateOptionViewModelBase : BaseViewModel
    {
        private string _dependsOnLabel;
        private object _dependsOnValue;
        private bool _isApplicable = true;

        protected TemplateOptionViewModelBase(
            ITemplateOption option,
            TemplateFileViewModel parent)
        {
            // Dependency label and value are read from the option once, here.
            DependsOnLabel = option.DependencyLabel;
            DependsOnValue = option.DependencyValue;
            Option = option;
            Parent = parent;
        }

        public string DependsOnLabel
        {
            get
            {
                return _dependsOnLabel;
            }
            set
            {
                if (_dependsOnLabel != value)
                {
                    _dependsOnLabel = value;
                    RaisePropertyChanged(nameof(DependsOnLabel));
                }
            }
        }

        public object DependsOnValue
        {
            get
            {
                return _dependsOnValue;
            }
            set
            {
                // != on object compares references, so an equal but separately boxed value still
                // counts as a change.
                if (_dependsOnValue != value)
                {
                    _dependsOnValue = value;
                    RaisePropertyChanged(nameof(DependsOnValue));
                }
            }
        }

        public bool IsApplicable
        {
            get
            {
                return _isApplicable;
            }
            set
            {
                if (_isApplicable != value)
                {
                    _isApplicable = value;
                    RaisePropertyChanged(nameof(IsApplicable));
                }
            }
        }

        public bool IsDefaultValue
        {
            get
            {
                return Option.IsDefault;
            }
        }

        public bool IsPersistent
        {
            get
            {
                return Option.IsPersistent;
            }
        }

        public string Label
        {
            get
            {
                return Option.Label;
            }
        }
        public TemplateFileViewModel Parent { get; }
        public object Value
        {
            get
            {
                return Option.Value;
            }
            set
            {
                // Compares references, so a newly boxed value equal to the current one is written
                // and notified again, and dependents are refreshed.
                if (Option.Value != value)
                {
                    Option.Value = value;
                    RaisePropertyChanged(nameof(Value));
                    RaisePropertyChanged(() => IsDefaultValue);
                    RefreshDependentControls();
                }
            }
        }

        protected ITemplateOption Option { get; }

        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public void RefreshDependentControls()
        {
            // Dependents are found by label among the parent's editors; Equals compares values, so
            // a dependent whose DependsOnValue is true applies only while this Value is a boxed
            // true.
            var myDependents = Parent.Options.Where(x => x.DependsOnLabel == Label);
            foreach (var dependent in myDependents)
            {
                dependent.IsApplicable = dependent.DependsOnValue.Equals(Value);
            }
        }

        public virtual void ResetValue()
        {
            // Already at default means no reset and no notification.
            if (!Option.IsDefault)
            {
                Option.ResetValue();
                RaisePropertyChanged(() => Value);
                RefreshDependentControls();
            }
        }
    }
}
