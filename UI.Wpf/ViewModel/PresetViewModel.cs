namespace UI.Wpf.ViewModel
{
    using Pribedex.PrintableCal.Data;
    /// <summary>
    ///     Class PresetViewModel.
    /// </summary>
    /// <seealso cref="UI.Wpf.ViewModel.BaseViewModel" />
    public class PresetViewModel : BaseViewModel
    {
        /// <summary>
        ///     Flag indicating whether we are dirty.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        ///     The name
        /// </summary>
        private string _name;

        /// <summary>
        ///     Initializes a new instance of the <see cref="PresetViewModel" /> class.
        /// </summary>
        public PresetViewModel(PresetData preset)
        {
            Data = preset;
            // Name is copied from the preset once. Renaming changes only this view model, not
            // Data.Name.
            Name = preset.Name;
        }

        /// <summary>
        ///     Gets the data.
        /// </summary>
        /// <value>The data.</value>
        public PresetData Data { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is dirty.
        /// </summary>
        /// <value><c>true</c> if this instance is dirty; otherwise, <c>false</c>.</value>
        public bool IsDirty
        {
            get => _isDirty;
			set
            {
                if (_isDirty != value)
                {
                    // This class never changes IsDirty itself; callers set and clear it.
                    _isDirty = value;
                    RaisePropertyChanged("IsDirty");
                }
            }
        }

        /// <summary>
        ///     Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get => _name;
	        set
            {
                if (_name != value)
                {
                    _name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }
    }
}
