/*
 * Code-behind for a tree of category view models. It adds a ShowCheckboxes dependency property
 * that defaults to true. It also intercepts Return so that a category name being edited is taken
 * out of edit mode.
 */
using Telerik.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows;
using UI.Wpf.ViewModel;
using System.Linq;
using System.Windows.Input;

namespace UI.Wpf.View.Controls
{
    /// <summary>
    /// Interaction logic for CategoriesControl.xaml
    /// </summary>
    public partial class CategoriesControl
    {
        #region Fields
        /// <summary>
        /// Registering this as a dependency property lets XAML bind or style ShowCheckboxes;
        /// PropertyMetadata(true) makes checkboxes shown unless the property is set.
        /// </summary>
        public static readonly DependencyProperty ShowCheckboxesProperty = DependencyProperty.Register("ShowCheckboxes", typeof(bool), typeof(CategoriesControl), new PropertyMetadata(true));
        #endregion Fields

        #region Constructors
        public CategoriesControl()
        {
            this.InitializeComponent();
        }
        #endregion Constructors

        #region Properties
        public bool ShowCheckboxes
        {
            get { return (bool)this.GetValue(ShowCheckboxesProperty); }
            set { this.SetValue(ShowCheckboxesProperty, value); }
        }
        #endregion Properties

        #region Methods
        private void CategoriesTree_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Only the root ItemsSource collection is searched, so child categories in edit
                // mode are not found. The cast throws InvalidCastException if ItemsSource is some
                // other collection type.
                var headerItem = ((ObservableCollection<CategoryDataViewModel>)this.CategoriesTree.ItemsSource).FirstOrDefault(x => x.IsNameInEditMode);
                if (headerItem != null)
                {
                    headerItem.IsNameInEditMode = false;
                    // Return is marked handled only when an edit was ended, so in every other case
                    // the key reaches the tree as usual.
                    e.Handled = true;
                }
            }
        }
        #endregion Methods
    }
}
