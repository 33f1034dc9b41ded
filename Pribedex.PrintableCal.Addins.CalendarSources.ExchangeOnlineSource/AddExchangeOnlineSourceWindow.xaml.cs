/*
 * Code-behind for the add-source dialog: it gives a new view model, built from the caller's
 * calendars and this window's Dispatcher, to the view as DataContext. OK and Cancel set
 * DialogResult to true or false before closing, so the caller can tell them apart. Picking an
 * account menu item closes the UserButton dropdown.
 */
using System.Windows;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource
{
	/// <summary>
	/// Interaction logic for AddExchangeOnlineSourceWindow.xaml
	/// </summary>
	public partial class AddExchangeOnlineSourceWindow : Window
	{
		public AddExchangeOnlineSourceWindow(ICalendarCollection calendars)
		{
			InitializeComponent();

			var viewModel = new AddExchangeOnlineSourceViewModel(calendars, Dispatcher);
			DataContext = viewModel;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}

		private void RadMenuItem_Click(object sender, RadRoutedEventArgs e)
		{
			UserButton.IsOpen = false;
		}
	}
}
