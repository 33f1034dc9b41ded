/*
 * Connects the designer's ribbon controls to task panes, dialogs and license state for the Word
 * add-in. Initialize stores the settings and license, builds the Recent menu, swaps icons for
 * high-DPI screens, and only then sets _isInitialized. RefreshVisibleButtons does nothing until
 * that flag is set. Load subscribes to LicenseValidator change events and Close unsubscribes them;
 * those events and a timer re-run RefreshVisibleButtons. Four toggle properties each show one task
 * pane and clear the other three, and every purchase path, including feature checks and the
 * expired-key offer, goes through UpgradeAsync.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Office.Tools.Ribbon;
using PrintableCalWord.Properties;
using UI.Wpf.View.Windows;
using UI.Wpf.ViewModel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Cursors = System.Windows.Input.Cursors;
using Office = Microsoft.Office.Core;

namespace PrintableCalWord
{
	public partial class PrintableCalRibbon
	{
		/// <summary>
		/// Set by Initialize; RefreshQuickCalendarButton, the import, task-pane and recent-template
		/// handlers read it, so they need Initialize to have run first.
		/// </summary>
		private ProgramSettings _programSettings;
		/// <summary>
		/// One purchase view model is kept for the ribbon's lifetime, so a coupon or discount set
		/// on it stays set for later calls to UpgradeAsync.
		/// </summary>
		private PurchaseViewModel _purchaseViewModel;
		private AboutViewModel _aboutViewModel;
		/// <summary>
		/// Kept in a field so the expired-key handler can close the activation dialog that raised
		/// it.
		/// </summary>
		private ActivateLicenseWindow _activateLicenseWindow;
		private bool _isInitialized;
		/// <summary>
		/// Stays 0 below the 1.25x DPI threshold; RefreshVisibleButtons then falls to its default
		/// case and uses the standard upgrade and purchase images.
		/// </summary>
		private int _largeButtonSize;
		public LicensingViewModel License { get; set; }
		public bool IsCreateCalendarChecked
		{
			get => toggleButtonShow.Checked;
			set
			{
				// If the add-in returns no pane, neither visibility nor the button's checked state
				// is changed.
				var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Create Calendar", value);
				if (taskPane != null)
				{
					// Removing before adding keeps exactly one subscription no matter how often
					// this setter runs.
					taskPane.VisibleChanged -= CreateCalendarTaskPane_VisibleChanged;
					taskPane.VisibleChanged += CreateCalendarTaskPane_VisibleChanged;

					if (value)
					{
						taskPane.Visible = true;
						// Clearing the other toggles cannot loop back here, because their setters
						// only clear siblings when given true.
						IsInsertDateChecked = false;
						IsInsertMiniCalendarChecked = false;
						IsInsertLegendChecked = false;
					}
					else
					{
						taskPane.Visible = false;
					}

					toggleButtonShow.Checked = value;
				}
			}
		}

		public bool IsInsertDateChecked
		{
			get => toggleButtonDatePicker.Checked;
			set
			{
				// Unlike the Create Calendar setter, no VisibleChanged handler is attached to this
				// pane.
				var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Date", value);
				if (taskPane != null)
				{
					if (value)
					{
						taskPane.Visible = true;
						IsCreateCalendarChecked = false;
						IsInsertMiniCalendarChecked = false;
						IsInsertLegendChecked = false;
					}
					else
					{
						taskPane.Visible = false;
					}

					toggleButtonDatePicker.Checked = value;
				}
			}
		}

		public bool IsInsertLegendChecked
		{
			get => toggleButtonLegend.Checked;
			set
			{
				// Showing the legend pane hides the other three panes through their setters, which
				// take their false branch and stop there.
				var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Legend", value);
				if (taskPane != null)
				{
					if (value)
					{
						taskPane.Visible = true;
						IsCreateCalendarChecked = false;
						IsInsertDateChecked = false;
						IsInsertMiniCalendarChecked = false;
					}
					else if (taskPane != null)
					{
						taskPane.Visible = false;
					}

					toggleButtonLegend.Checked = value;
				}
			}
		}

		public bool IsInsertMiniCalendarChecked
		{
			get => toggleButtonMiniCalendar.Checked;
			set
			{
				// Same pattern as the other toggles: true shows this pane and clears the others,
				// false only hides it.
				var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Mini Calendar", value);
				if (taskPane != null)
				{
					if (value)
					{
						taskPane.Visible = true;
						IsCreateCalendarChecked = false;
						IsInsertDateChecked = false;
						IsInsertLegendChecked = false;
					}
					else if (taskPane != null)
					{
						taskPane.Visible = false;
					}

					toggleButtonMiniCalendar.Checked = value;
				}
			}
		}

		public void Initialize(ProgramSettings programSettings, LicensingViewModel license)
		{
			_programSettings = programSettings;
			_purchaseViewModel = new PurchaseViewModel();
			License = license;
			// Runs before the icon swap and before _isInitialized is set, so the Recent menu gets
			// built even if DPI detection throws.
			RefreshQuickCalendarButton();

			// A throwaway WinForms control supplies a Graphics object just to read the screen's
			// vertical DPI; both are disposed straight after.
			using (var userControl = new System.Windows.Forms.UserControl())
			{
				using (var graphics = userControl.CreateGraphics())
				{
					//https://docs.microsoft.com/en-us/dotnet/framework/winforms/how-to-determine-whether-high-dpi-mode-is-active
					var dpi = graphics.DpiY;
					// Thresholds are 191, 143 and 119 DPI. For example, 144 DPI fails 191, passes
					// 143 and picks the 48-pixel set; 120 DPI picks 40; 96 DPI matches none and
					// keeps the designer images.
					if (dpi >= 96 * 2 - 1)
					{
						_largeButtonSize = 64;
						toggleButtonShow.Image = Resources.calendar64;
						buttonQuickCalendar.Image = Resources.quick_calendar64;
						menuRecentTemplates.Image = Resources.recent64;
						toggleButtonDatePicker.Image = Resources.date_picker64;
						toggleButtonLegend.Image = Resources.legend64;
						toggleButtonMiniCalendar.Image = Resources.mini_calendar64;
						buttonCustomize.Image = Resources.customize64;
						buttonImportTemplate.Image = Resources.import64;
						buttonOptions.Image = Resources.options64;
						buttonUpgrade.Image = Resources.purchase64;
						buttonGetVueMinder.Image = Resources.VueMinder64;
						buttonAbout.Image = Resources.about32;
						buttonActivate.Image = Resources.activate32;
						buttonHelp.Image = Resources.help32;
					}
					else if (dpi >= 96 * 1.5 - 1)
					{
						_largeButtonSize = 48;
						toggleButtonShow.Image = Resources.calendar48;
						buttonQuickCalendar.Image = Resources.quick_calendar48;
						menuRecentTemplates.Image = Resources.recent48;
						toggleButtonDatePicker.Image = Resources.date_picker48;
						toggleButtonLegend.Image = Resources.legend48;
						toggleButtonMiniCalendar.Image = Resources.mini_calendar48;
						buttonCustomize.Image = Resources.customize48;
						buttonImportTemplate.Image = Resources.import48;
						buttonOptions.Image = Resources.options48;
						buttonUpgrade.Image = Resources.purchase48;
						buttonGetVueMinder.Image = Resources.VueMinder48;
						buttonAbout.Image = Resources.about24;
						buttonActivate.Image = Resources.activate24;
						buttonHelp.Image = Resources.help24;
					}
					else if (dpi >= 96 * 1.25 - 1)
					{
						_largeButtonSize = 40;
						toggleButtonShow.Image = Resources.calendar40;
						buttonQuickCalendar.Image = Resources.quick_calendar40;
						menuRecentTemplates.Image = Resources.recent40;
						toggleButtonDatePicker.Image = Resources.date_picker40;
						toggleButtonLegend.Image = Resources.legend40;
						toggleButtonMiniCalendar.Image = Resources.mini_calendar40;
						buttonCustomize.Image = Resources.customize40;
						buttonImportTemplate.Image = Resources.import40;
						buttonOptions.Image = Resources.options40;
						buttonUpgrade.Image = Resources.purchase40;
						buttonGetVueMinder.Image = Resources.VueMinder40;
						buttonAbout.Image = Resources.about20;
						buttonActivate.Image = Resources.activate20;
						buttonHelp.Image = Resources.help20;
					}
				}
			}

			// Set only after the icon size is known, so the first RefreshVisibleButtons call
			// chooses the matching purchase or upgrade image.
			_isInitialized = true;
			RefreshVisibleButtons();
		}

		public void RefreshQuickCalendarButton()
		{
			// Without loaded templates the menu is left as it is and the default title is not
			// filled in.
			if (Globals.ThisAddIn.Templates != null)
			{
				var refreshButonMenu = false;
				var recentTemplateTitles = _programSettings.RecentTemplateTitles;
				// An empty default title falls back to the most recent template, so Quick Calendar
				// has something to generate.
				if (string.IsNullOrEmpty(_programSettings.DefaultTemplateTitle) &&
					_programSettings.RecentTemplateTitles.Count > 0)
				{
					_programSettings.DefaultTemplateTitle = _programSettings.RecentTemplateTitles[0];
				}

				// The menu is rebuilt only when its count or any label differs from the recent
				// titles, compared in order. A reorder counts as a change; identical lists leave
				// the existing buttons alone.
				if (recentTemplateTitles.Count != menuRecentTemplates.Items.Count)
				{
					refreshButonMenu = true;
				}
				else
				{
					for (int i = 0; i < recentTemplateTitles.Count; i++)
					{
						if (((RibbonButton) menuRecentTemplates.Items[i]).Label !=
							recentTemplateTitles[i])
						{
							refreshButonMenu = true;
							break;
						}
					}
				}

				if (refreshButonMenu)
				{
					//Clear current items.
					foreach (RibbonControl button in menuRecentTemplates.Items)
					{
						((RibbonButton) button).Click -= RecentTemplateButton_Click;
						// The handler is detached before disposal so the old button is no longer
						// tied to this ribbon.
						button.Dispose();
					}

					menuRecentTemplates.Items.Clear();
					if (_programSettings.RecentTemplateTitles.Count > 0)
					{
						foreach (var title in _programSettings.RecentTemplateTitles)
						{
							// The template file list is fetched again for each title.
							var templateFiles = DataUtils.GetTemplateFiles();

							System.Drawing.Image icon = null;
							// Finds the file whose title matches, then the first loaded template
							// whose style equals that file's type, and uses its icon. If nothing
							// matches, the button is added with no image.
							foreach (var file in templateFiles)
							{
								if (file.Title == title)
								{
									foreach (var template in Globals.ThisAddIn.Templates)
									{
										if (file.Type == template.Metadata.Style)
										{
											icon = template.Value.Icon;
											break;
										}
									}
								}

								if (icon != null)
								{
									break;
								}
							}

							var templateButton = Factory.CreateRibbonButton();
							templateButton.Click += RecentTemplateButton_Click;
							templateButton.Label = title;
							templateButton.ShowImage = true;
							templateButton.Image = icon;
							templateButton.ScreenTip = "Create Calendar";
							templateButton.SuperTip =
								$"Generate a calendar using the '{title}' template.";
							menuRecentTemplates.Items.Add(templateButton);
						}
					}
				}
			}
		}

		/// <summary>
		/// restriction replaces the purchase window's intro text when it is not empty. Affiliate
		/// builds send users without a subscription, or with an unlicensed one, to a web page instead of
		/// the window.
		/// </summary>
		public async Task UpgradeAsync(string restriction = "")
		{
			if (Licensing.IsAffiliate)
			{
				if (License?.Subscription == null || License.Subscription.LicenseType == LicenseType.None)
				{
					ProcessUtils.OpenWebPage("https://www.calendar-vendor.example/License");
					return;
				}
			}

			// The wait cursor covers the purchase view model's asynchronous setup; the finally
			// block clears it even when setup returns false or throws.
			Mouse.OverrideCursor = Cursors.Wait;
			var window = new PurchaseWindow(_purchaseViewModel);
			try
			{
				// When setup returns false, no window is shown and the method just resets the
				// cursor.
				if (await _purchaseViewModel.InitializeAsync())
				{
					if (!string.IsNullOrEmpty(restriction))
					{
						_purchaseViewModel.IntroText = restriction;
					}

					// Showing runs through the window's dispatcher, and the cursor is cleared
					// before the dialog opens so it does not stay busy while the user interacts.
					window.Dispatcher.Invoke(() =>
					{
						Mouse.OverrideCursor = null;
						Globals.ThisAddIn.ShowDialog(window);
					});
				}
			}
			finally
			{
				window.Dispatcher.Invoke(() => { Mouse.OverrideCursor = null; });
			}
		}

		private void AboutViewModel_ActivateCommanded(object sender, EventArgs e)
		{
			try
			{
				Activate();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private async void AboutViewModel_UpgradeCommanded(object sender, EventArgs e)
		{
			try
			{
				await UpgradeAsync();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void Activate()
		{
			// The expired-key handler is attached only for the life of this dialog and removed in
			// finally, even if showing it throws.
			var activateLicenseViewModel = new ActivateLicenseViewModel();
			try
			{
				activateLicenseViewModel.ExpiredLicenseKeyEntered += ActivateLicenseVm_ExpiredLicenseKeyEntered;

				_activateLicenseWindow = new ActivateLicenseWindow(activateLicenseViewModel);
				Globals.ThisAddIn.ShowDialog(_activateLicenseWindow);
			}
			finally
			{
				activateLicenseViewModel.ExpiredLicenseKeyEntered -= ActivateLicenseVm_ExpiredLicenseKeyEntered;
			}
		}

		private async void ActivateLicenseVm_ExpiredLicenseKeyEntered(object sender, EventArgs e)
		{
			// The activation dialog is closed first, so only the purchase window opens from here.
			_activateLicenseWindow?.Close();
			// These values go onto the shared purchase view model, which UpgradeAsync passes to
			// the new purchase window.
			_purchaseViewModel.CouponCode = "COUPON_CODE_PLACEHOLDER";
			_purchaseViewModel.DiscountPercentage = 50;
			await UpgradeAsync(
				"The license key you've entered is for PrintableCal 1.x, which has been retired and can no longer be activated. Would you like to get a permanent 50% discount on the latest version?");
		}

		private void buttonAbout_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				// The About view model is created once and its events are subscribed once; later
				// clicks reuse it with a new window.
				if (_aboutViewModel == null)
				{
					_aboutViewModel = new AboutViewModel();
					_aboutViewModel.ActivateCommanded += AboutViewModel_ActivateCommanded;
					_aboutViewModel.UpgradeCommanded += AboutViewModel_UpgradeCommanded;
				}

				var aboutWindow = new AboutWindow(_aboutViewModel);
				Globals.ThisAddIn.ShowDialog(aboutWindow);
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void buttonActivate_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				Activate();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private async void buttonCustomize_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				// Without the feature, the user is offered an upgrade with the license type's
				// description in the message, and nothing else happens.
				if (!LicenseValidator.Instance.IsFeatureAvailable(FeatureType.CustomizeTemplate))
				{
					await UpgradeAsync(
						"The ability to customize templates is not available in " +
						LicenseValidator.Instance.LicenseType.GetDescription() +
						". Would you like to upgrade?");
					return;
				}

				// The carousel's on-top state is turned off while the message box is open and
				// turned back on after it closes.
				Globals.ThisAddIn.ShowCarouselWindowOnTop(false);
				System.Windows.Forms.MessageBox.Show(
					"PrintableCal templates can only be customized from within Excel.",
					"Customize Template",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
				Globals.ThisAddIn.ShowCarouselWindowOnTop(true);
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void buttonGetVueMinder_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				ProcessUtils.OpenWebPage("http://www.reminder-app.example");
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void buttonHelp_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				ProcessUtils.OpenWebPage("https://www.calendar-vendor.example/Documentation/Quick-Start");
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private async void buttonImportTemplate_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				if (!LicenseValidator.Instance.IsFeatureAvailable(FeatureType.ImportTemplate))
				{
					await UpgradeAsync(
						"The ability to import templates is not available in " +
						LicenseValidator.Instance.LicenseType.GetDescription() +
						". Would you like to upgrade?");
					return;
				}

				// The success message appears only when the import reports true; a false result
				// ends the click silently.
				if (DataUtils.ImportTemplate(_programSettings))
				{
					Globals.ThisAddIn.ShowCarouselWindowOnTop(false);
					System.Windows.Forms.MessageBox.Show(
						"The template has been imported and will appear in the list of available templates when creating a new calendar.",
						"Template Imported",
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
					Globals.ThisAddIn.ShowCarouselWindowOnTop(true);
				}
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void buttonOptions_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				Globals.ThisAddIn.ShowOptions();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void buttonQuickCalendar_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				Globals.ThisAddIn.GenerateCalendar();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private async void buttonUpgrade_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				await UpgradeAsync();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void CreateCalendarTaskPane_VisibleChanged(object sender, EventArgs e)
		{
			try
			{
				// Only subscribed on the Create Calendar pane, so the control is cast to that pane
				// type.
				var taskPane = (Microsoft.Office.Tools.CustomTaskPane) sender;
				if (taskPane.Visible)
				{
					var createCalendarPane = (Pribedex.PrintableCal.UI.CreateCalendarPaneControl) taskPane.Control;
					// Reapplied every time the pane becomes visible, so a changed carousel setting
					// takes effect the next time it is shown.
					createCalendarPane.CreateCalendar.IsExampleCarouselVisible = _programSettings.ShowExampleCarousel;
				}
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void Instance_IsTrialChanged(object sender, EventArgs e)
		{
			RefreshVisibleButtons();
		}

		private void Instance_LicenseTypeChanged(object sender, EventArgs e)
		{
			RefreshVisibleButtons();
		}

		private void menuRecentTemplates_ItemsLoading(object sender, RibbonControlEventArgs e)
		{
			try
			{
				// The Recent menu is dynamic, so this runs each time it is about to open, letting
				// the add-in rebuild the items from the current settings.
				Globals.ThisAddIn.RefreshQuickCalendarMenu();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void PrintableCalRibbon_Close(object sender, EventArgs e)
		{
			// Undoes the subscriptions made in Load so the LicenseValidator singleton no longer
			// calls back into this ribbon.
			LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;
			LicenseValidator.Instance.IsTrialChanged -= Instance_IsTrialChanged;
		}

		private void PrintableCalRibbon_Load(object sender, RibbonUIEventArgs e)
		{
			try
			{
				// Records the add-in's assembly version as the current version before any license
				// logic runs.
				VersionInfo.CurrentVersion = new Version(new AssemblyInfoHelper(GetType()).AssemblyVersion);
				LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
				LicenseValidator.Instance.IsTrialChanged += Instance_IsTrialChanged;
				// On first load this usually returns at once, because Initialize has not set
				// _isInitialized yet.
				RefreshVisibleButtons();

				double version = 11;
				// TryParse overwrites the starting value; for example, "15.0" parses to 15 and
				// upper-cases the tab label, while any other version or a parse failure leaves it
				// as designed.
				if (double.TryParse(Globals.ThisAddIn.Application.Version, out version) && version == 15)
				{
					tabPrintableCal.Label = tabPrintableCal.Label.ToUpper();
				}
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void RecentTemplateButton_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				var button = (RibbonButton) sender;
				// The clicked item's label becomes the default template title before generating,
				// and it is kept for later Quick Calendar clicks.
				_programSettings.DefaultTemplateTitle = button.Label;
				Globals.ThisAddIn.GenerateCalendar();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		/// <summary>
		/// While on trial, the timer re-runs this method every 60 seconds to keep the expiry text
		/// current. Otherwise the timer is stopped, and the upgrade button is hidden only for
		/// Ultimate.
		/// </summary>
		private void RefreshVisibleButtons()
		{
			if (_isInitialized)
			{
				if (LicenseValidator.Instance.IsTrial)
				{
					// Stop then Start restarts the 60-second interval, so the next tick comes a
					// full minute after this refresh.
					timerRefresh.Enabled = true;
					timerRefresh.Stop();
					timerRefresh.Start();

					buttonUpgrade.Label = "Purchase";
					buttonUpgrade.ScreenTip = "Purchase";
					buttonUpgrade.SuperTip =
						"Your trial will expire on " +
						LicenseValidator.Instance.TrialExpirationDate.ToLongDateString() + " ";
					// Picks the purchase image that matches the size chosen in Initialize; 0 or
					// any unknown size uses the 32-pixel image.
					switch (_largeButtonSize)
					{
						case 48:
							buttonUpgrade.Image = Resources.purchase48;
							break;
						case 40:
							buttonUpgrade.Image = Resources.purchase40;
							break;
						case 64:
							buttonUpgrade.Image = Resources.purchase64;
							break;
						default:
							buttonUpgrade.Image = Resources.purchase32;
							break;
					}

					groupAbout.Label =
						"PrintableCal Trial (Expires on " +
						LicenseValidator.Instance.TrialExpirationDate.ToShortDateString() + ")";
				}
				else
				{
					var licenseType = LicenseValidator.Instance.LicenseType;
					// The timer is stopped outside a trial, so refreshes happen only on license
					// events or an explicit call.
					timerRefresh.Enabled = false;
					timerRefresh.Stop();

					switch (_largeButtonSize)
					{
						case 48:
							buttonUpgrade.Image = Resources.upgrade48;
							break;
						case 40:
							buttonUpgrade.Image = Resources.upgrade40;
							break;
						case 64:
							buttonUpgrade.Image = Resources.upgrade64;
							break;
						default:
							buttonUpgrade.Image = Resources.upgrade;
							break;
					}

					groupAbout.Label = licenseType.GetDescription();
					if (licenseType == LicenseType.Ultimate)
					{
						buttonUpgrade.Visible = false;
					}
					else
					{
						// Restores the upgrade texts, which a trial state may have changed to the
						// purchase wording.
						buttonUpgrade.Visible = true;
						buttonUpgrade.Label = "Upgrade";
						buttonUpgrade.ScreenTip = "Upgrade";
						buttonUpgrade.SuperTip = "Unlock additional features by upgrading.";
					}
				}
			}
		}

		private void timerRefresh_Tick(object sender, EventArgs e)
		{
			try
			{
				RefreshVisibleButtons();
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void toggleButtonDatePicker_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				// The toggle has already flipped when this runs; assigning its new state through
				// the property shows or hides the pane and clears the other toggles.
				IsInsertDateChecked = toggleButtonDatePicker.Checked;
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void toggleButtonLegend_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				IsInsertLegendChecked = toggleButtonLegend.Checked;
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void toggleButtonMiniCalendar_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				IsInsertMiniCalendarChecked = toggleButtonMiniCalendar.Checked;
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}

		private void toggleButtonShow_Click(object sender, RibbonControlEventArgs e)
		{
			try
			{
				// Routes through the property so showing Create Calendar also hides the date, mini
				// calendar and legend panes.
				IsCreateCalendarChecked = toggleButtonShow.Checked;
			}
			catch (Exception ex)
			{
				FormError.ShowError(ex);
			}
		}
	}
}
