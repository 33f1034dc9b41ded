/*
 * Drives the add-in's ribbon tab: it keeps the side-pane toggle buttons mutually exclusive,
 * rebuilds the recent-templates menu from program settings, scales ribbon icons to the screen DPI,
 * and switches the upgrade button between trial, upgrade and hidden states as the license changes.
 * Ribbon1_Load runs first and subscribes to license events; Initialize must then be called with
 * settings and license data, because most handlers read _programSettings and RefreshVisibleButtons
 * does nothing until _isInitialized is set. Every user-facing handler catches exceptions and
 * reports them through FormError. Purchases and activations share one PurchaseViewModel, so values
 * set on it carry over to later purchase windows.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.UI;
using UI.Wpf.ViewModel;
using UI.Wpf.View.Windows;
using System.Threading.Tasks;

namespace PrintableCalExcel
{
    public partial class PrintableCalRibbon
    {
        /// <summary>
        /// Created lazily on the first About click and then reused, so its two command handlers are
        /// attached only once however often the About window is opened.
        /// </summary>
        private AboutViewModel _aboutViewModel;
        /// <summary>
        /// Holds the most recent activation window so ActivateLicenseVm_ExpiredLicenseKeyEntered
        /// can close it before opening the purchase flow.
        /// </summary>
        private ActivateLicenseWindow _activateLicenseWindow;
        /// <summary>
        /// Set at the end of Initialize; until then RefreshVisibleButtons returns without touching
        /// the ribbon, because license events can arrive after Ribbon1_Load but before settings and
        /// icon sizes exist.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Pixel size of the large icons chosen in Initialize: 64, 48 or 40, or 0 when the DPI is
        /// below every threshold and the 32-pixel designer images stay in place.
        /// </summary>
        private int _largeButtonSize;
        /// <summary>
        /// Settings object supplied by Initialize; this class reads recent template titles and the
        /// carousel flag from it, and writes DefaultTemplateTitle back to it.
        /// </summary>
        private ProgramSettings _programSettings;
        /// <summary>
        /// One instance serves every purchase window, so a coupon or discount set on it stays on it
        /// for later UpgradeAsync calls.
        /// </summary>
        private PurchaseViewModel _purchaseViewModel;
        /// <summary>
        /// Consulted by UpgradeAsync to check whether an affiliate build already has a subscription
        /// with a real license type.
        /// </summary>
        public LicensingViewModel License { get; set; }
        /// <summary>
        /// Reflects and drives the Create Calendar pane; the other five Is...Checked properties
        /// follow the same pattern for their own panes.
        /// </summary>
        public bool IsCreateCalendarChecked
        {
            get
            {
                return toggleButtonShow.Checked;
            }
            // Turning this on hides every other pane by setting their properties to false; those
            // setters only ever clear, so the chain never sets one pane back to true and cannot
            // recurse forever.
            set
            {
                // The requested state is passed along with the pane title; the null check below
                // allows for GetTaskPane returning no pane.
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Create Calendar", value);
                if (taskPane != null)
                {
                    // Detaching before attaching leaves exactly one VisibleChanged subscription on
                    // the pane, however many times this setter runs.
                    taskPane.VisibleChanged -= CreateCalendarTaskPane_VisibleChanged;
                    taskPane.VisibleChanged += CreateCalendarTaskPane_VisibleChanged;
                    if (value)
                    {
                        taskPane.Visible = true;
                        IsInsertDateChecked = false;
                        IsInsertMiniCalendarChecked = false;
                        IsInsertLegendChecked = false;
                        IsCustomizeTemplateChecked = false;
                        IsSaveAsTemplateChecked = false;
                    }
                    else
                    {
                        taskPane.Visible = false;
                    }
                }
                // Mirrors the value onto the toggle even when no pane came back; when the call
                // comes from the button's own Click, Checked already holds this value.
                toggleButtonShow.Checked = value;
            }
        }

        public bool IsCustomizeTemplateChecked
        {
            get
            {
                return toggleButtonCustomize.Checked;
            }
            set
            {
                // Same steps as IsCreateCalendarChecked, for the template customization pane and
                // its own VisibleChanged handler.
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Customize Template", value);
                if (taskPane != null)
                {
                    taskPane.VisibleChanged -= CustomizeTemplateTaskPane_VisibleChanged;
                    taskPane.VisibleChanged += CustomizeTemplateTaskPane_VisibleChanged;
                    if (value)
                    {
                        taskPane.Visible = true;
                        IsCreateCalendarChecked = false;
                        IsInsertDateChecked = false;
                        IsInsertMiniCalendarChecked = false;
                        IsInsertLegendChecked = false;
                        IsSaveAsTemplateChecked = false;
                    }
                    else
                    {
                        taskPane.Visible = false;
                    }
                }
                toggleButtonCustomize.Checked = value;
            }
        }

        public bool IsInsertDateChecked
        {
            get
            {
                return toggleButtonDatePicker.Checked;
            }
            set
            {
                // Unlike the two setters above, the true branch uses the returned pane without a
                // null check and attaches no VisibleChanged handler.
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Date", value);
                // When turning on, the pane is shown first and then the other five toggles are
                // cleared; when turning off, a missing pane is simply skipped.
                if (value)
                {
                    taskPane.Visible = true;
                    IsCreateCalendarChecked = false;
                    IsInsertMiniCalendarChecked = false;
                    IsInsertLegendChecked = false;
                    IsCustomizeTemplateChecked = false;
                    IsSaveAsTemplateChecked = false;
                }
                else if (taskPane != null)
                {
                    taskPane.Visible = false;
                }
                toggleButtonDatePicker.Checked = value;
            }
        }

        public bool IsInsertLegendChecked
        {
            get
            {
                return toggleButtonLegend.Checked;
            }
            set
            {
                // Same show-and-clear-others pattern as IsInsertDateChecked, for the legend pane.
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Legend", value);
                if (value)
                {
                    taskPane.Visible = true;
                    IsCreateCalendarChecked = false;
                    IsInsertDateChecked = false;
                    IsInsertMiniCalendarChecked = false;
                    IsCustomizeTemplateChecked = false;
                    IsSaveAsTemplateChecked = false;
                }
                else if (taskPane != null)
                {
                    taskPane.Visible = false;
                }
                toggleButtonLegend.Checked = value;
            }
        }

        public bool IsInsertMiniCalendarChecked
        {
            get
            {
                return toggleButtonMiniCalendar.Checked;
            }
            set
            {
                // Same show-and-clear-others pattern as IsInsertDateChecked, for the mini calendar
                // pane.
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Mini Calendar", value);
                if (value)
                {
                    taskPane.Visible = true;
                    IsCreateCalendarChecked = false;
                    IsInsertDateChecked = false;
                    IsInsertLegendChecked = false;
                    IsCustomizeTemplateChecked = false;
                    IsSaveAsTemplateChecked = false;
                }
                else if (taskPane != null)
                {
                    taskPane.Visible = false;
                }
                toggleButtonMiniCalendar.Checked = value;
            }
        }

        public bool IsSaveAsTemplateChecked
        {
            get
            {
                return toggleButtonSaveAsTemplate.Checked;
            }
            set
            {
                // Same show-and-clear-others pattern as IsInsertDateChecked, for the
                // save-as-template pane.
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Save as Template", value);
                if (value)
                {
                    taskPane.Visible = true;
                    IsCreateCalendarChecked = false;
                    IsInsertDateChecked = false;
                    IsInsertMiniCalendarChecked = false;
                    IsInsertLegendChecked = false;
                    IsCustomizeTemplateChecked = false;
                }
                else if (taskPane != null)
                {
                    taskPane.Visible = false;
                }
                toggleButtonSaveAsTemplate.Checked = value;
            }
        }

        /// <summary>
        /// Must run before most handlers, since they read _programSettings; it stores the settings,
        /// builds the recent menu, selects icon sizes and finally applies the license state.
        /// </summary>
        public void Initialize(ProgramSettings programSettings, LicensingViewModel license)
        {
            _programSettings = programSettings;
            _purchaseViewModel = new PurchaseViewModel();
            License = license;

            // Called only after _programSettings is assigned, because RefreshQuickCalendarButton
            // reads it.
            RefreshQuickCalendarButton();

            // A throwaway control is created only to get a Graphics object for reading the
            // screen's vertical DPI; both are disposed straight away.
            using (var userControl = new UserControl())
            {
                using (var graphics = userControl.CreateGraphics())
                {
                    // Thresholds sit just under the standard 200%, 150% and 125% scaling values of
                    // 192, 144 and 120 DPI; for example DpiY 144 passes the 143 test and selects
                    // 48-pixel icons, while 96 DPI matches none and keeps the designer images.
                    if (graphics.DpiY >= 191)
                    {
                        // The small About, Activate and Help buttons get half the large size, here
                        // 32 pixels.
                        _largeButtonSize = 64;
                        toggleButtonShow.Image = Properties.Resources.calendar64; 
                        buttonQuickCalendar.Image = Properties.Resources.quick_calendar64;
                        menuRecentTemplates.Image = Properties.Resources.recent64;
                        toggleButtonDatePicker.Image = Properties.Resources.date_picker64;
                        toggleButtonLegend.Image = Properties.Resources.legend64;
                        toggleButtonMiniCalendar.Image = Properties.Resources.mini_calendar64;
                        toggleButtonCustomize.Image = Properties.Resources.customize64;
                        toggleButtonSaveAsTemplate.Image = Properties.Resources.template64;
                        buttonImportTemplate.Image = Properties.Resources.import64;
                        buttonOptions.Image = Properties.Resources.options64;
                        // The Upgrade icon set here is replaced again by RefreshVisibleButtons,
                        // which picks purchase or upgrade artwork of this same size depending on
                        // the license state.
                        buttonUpgrade.Image = Properties.Resources.purchase64;
                        buttonGetVueMinder.Image = Properties.Resources.VueMinder64;
                        buttonAbout.Image = Properties.Resources.about32;
                        buttonActivate.Image = Properties.Resources.activate32;
                        buttonHelp.Image = Properties.Resources.help32;
                    }
                    else if (graphics.DpiY >= 143)
                    {
                        _largeButtonSize = 48;
                        toggleButtonShow.Image = Properties.Resources.calendar48; 
                        buttonQuickCalendar.Image = Properties.Resources.quick_calendar48;
                        menuRecentTemplates.Image = Properties.Resources.recent48;
                        toggleButtonDatePicker.Image = Properties.Resources.date_picker48;
                        toggleButtonLegend.Image = Properties.Resources.legend48;
                        toggleButtonMiniCalendar.Image = Properties.Resources.mini_calendar48;
                        toggleButtonCustomize.Image = Properties.Resources.customize48;
                        toggleButtonSaveAsTemplate.Image = Properties.Resources.template48;
                        buttonImportTemplate.Image = Properties.Resources.import48;
                        buttonOptions.Image = Properties.Resources.options48;
                        buttonUpgrade.Image = Properties.Resources.purchase48;
                        buttonGetVueMinder.Image = Properties.Resources.VueMinder48;
                        buttonAbout.Image = Properties.Resources.about24;
                        buttonActivate.Image = Properties.Resources.activate24;
                        buttonHelp.Image = Properties.Resources.help24;
                    }
                    else if (graphics.DpiY >= 119)
                    {
                        _largeButtonSize = 40;
                        toggleButtonShow.Image = Properties.Resources.calendar40; 
                        buttonQuickCalendar.Image = Properties.Resources.quick_calendar40;
                        menuRecentTemplates.Image = Properties.Resources.recent40;
                        toggleButtonDatePicker.Image = Properties.Resources.date_picker40;
                        toggleButtonLegend.Image = Properties.Resources.legend40;
                        toggleButtonMiniCalendar.Image = Properties.Resources.mini_calendar40;
                        toggleButtonCustomize.Image = Properties.Resources.customize40;
                        toggleButtonSaveAsTemplate.Image = Properties.Resources.template40;
                        buttonImportTemplate.Image = Properties.Resources.import40;
                        buttonOptions.Image = Properties.Resources.options40;
                        buttonUpgrade.Image = Properties.Resources.purchase40;
                        buttonGetVueMinder.Image = Properties.Resources.VueMinder40;
                        buttonAbout.Image = Properties.Resources.about20;
                        buttonActivate.Image = Properties.Resources.activate20;
                        buttonHelp.Image = Properties.Resources.help20;
                    }
                }
            }

            // Set before RefreshVisibleButtons so that call is not skipped by its own guard.
            _isInitialized = true;
            RefreshVisibleButtons();
        }

        /// <summary>
        /// Rebuilds the Recent menu only when its button labels differ from the saved recent
        /// titles, so repeated calls cost only a comparison; nothing happens while the add-in has
        /// no loaded templates.
        /// </summary>
        public void RefreshQuickCalendarButton()
        {
            // load the recent templates
            if (Globals.ThisAddIn.Templates != null)
            {
                var updateTemplates = false;
                // Refers to the same list as _programSettings.RecentTemplateTitles; the local name
                // is only used for the comparison.
                var recentTemplateTitles = _programSettings.RecentTemplateTitles;

                // With no default template yet, the first recent title becomes the default used by
                // Quick Calendar.
                if (string.IsNullOrEmpty(_programSettings.DefaultTemplateTitle) && _programSettings.RecentTemplateTitles.Count > 0)
                {
                    _programSettings.DefaultTemplateTitle = _programSettings.RecentTemplateTitles[0];
                }

                // A count mismatch forces a rebuild; otherwise labels are compared in order, e.g.
                // settings [A, B] against menu [A, C] differ at index 1 and trigger one.
                if (recentTemplateTitles.Count != menuRecentTemplates.Items.Count)
                {
                    updateTemplates = true;
                }
                else
                {
                    for (int i = 0; i < recentTemplateTitles.Count; i++)
                    {
                        // The cast holds because this method only ever adds RibbonButton items to
                        // the menu.
                        if (((RibbonButton)menuRecentTemplates.Items[i]).Label != recentTemplateTitles[i])
                        {
                            updateTemplates = true;
                            break;
                        }
                    }
                }
                if (updateTemplates)
                {
                    // Each old button loses its Click handler and is disposed before the list is
                    // cleared, so discarded buttons keep no link back to this ribbon.
                    foreach (var item in menuRecentTemplates.Items)
                    {
                        ((RibbonButton)item).Click -= RecentTemplateButton_Click;
                        item.Dispose();
                    }
                    this.menuRecentTemplates.Items.Clear();

                    if (_programSettings.RecentTemplateTitles.Count > 0)
                    {
                        foreach (var templateTitle in _programSettings.RecentTemplateTitles)
                        {
                            // Looks up the icon for each title: find the template file with that
                            // title, then the loaded template whose style equals that file's type,
                            // and take its icon; the search stops at the first icon found.
                            var templateFiles = DataUtils.GetTemplateFiles();
                            System.Drawing.Image templateImage = null;
                            foreach (var templateFile in templateFiles)
                            {
                                if (templateFile.Title == templateTitle)
                                {
                                    foreach (var t in Globals.ThisAddIn.Templates)
                                    {
                                        if (templateFile.Type == t.Metadata.Style)
                                        {
                                            templateImage = t.Value.Icon;
                                            break;
                                        }
                                    }
                                }
                                if (templateImage != null)
                                {
                                    break;
                                }
                            }

                            // A title with no matching file or style still gets a button, with a
                            // null image.
                            RibbonButton recentTemplateButton = Factory.CreateRibbonButton();
                            recentTemplateButton.Click += RecentTemplateButton_Click;
                            recentTemplateButton.Label = templateTitle;
                            recentTemplateButton.ShowImage = true;
                            recentTemplateButton.Image = templateImage;
                            recentTemplateButton.ScreenTip = "Create Calendar";
                            // The label holds the exact template title because
                            // RecentTemplateButton_Click copies it into DefaultTemplateTitle.
                            recentTemplateButton.SuperTip = "Generate a calendar using the '" + templateTitle + "' template.";

                            menuRecentTemplates.Items.Add(recentTemplateButton);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raised from the About window; runs the same activation flow as the Activate button.
        /// </summary>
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

        /// <summary>
        /// Raised from the About window; opens the purchase flow with no restriction text.
        /// </summary>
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

        /// <summary>
        /// Shows the activation dialog, listening for an expired key only while the dialog is open.
        /// </summary>
        private void Activate()
        {
            // activate license
            var activateLicenseViewModel = new ActivateLicenseViewModel();
            try
            {
                // Subscribed before the dialog opens so an expired key entered in it reaches this
                // ribbon.
                activateLicenseViewModel.ExpiredLicenseKeyEntered += ActivateLicenseVm_ExpiredLicenseKeyEntered;

                _activateLicenseWindow = new ActivateLicenseWindow(activateLicenseViewModel);
                // The finally block depends on this call returning once the dialog has closed, so
                // the subscription lasts only for the dialog.
                Globals.ThisAddIn.ShowDialog(_activateLicenseWindow);
            }
            finally
            {
                // Runs even when creating or showing the window throws, so the view model never
                // keeps a handler pointing at this ribbon.
                activateLicenseViewModel.ExpiredLicenseKeyEntered -= ActivateLicenseVm_ExpiredLicenseKeyEntered;
            }
        }

        /// <summary>
        /// Closes the activation window first so the purchase window is not shown beneath it, then
        /// loads a coupon and a 50 percent discount onto the shared purchase view model before
        /// opening it.
        /// </summary>
        private async void ActivateLicenseVm_ExpiredLicenseKeyEntered(object sender, EventArgs e)
        {
            _activateLicenseWindow?.Close();
            _purchaseViewModel.CouponCode = "<COUPON_CODE>";
            _purchaseViewModel.DiscountPercentage = 50;
            await UpgradeAsync("The license key you've entered is for PrintableCal 1.x, which has been retired and can no longer be activated. Would you like to get a permanent 50% discount on the latest version?");
        }

        private void buttonAbout_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                // Creating the view model only once keeps each handler attached once; a new window
                // is still built on every click.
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

        private void buttonGetVueMinder_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                // Opens a fixed web page; failures to launch are reported like any other error.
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
                ProcessUtils.OpenWebPage("https://www.calendar-addin.example/Documentation/Quick-Start");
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
                // Feature gate: an unlicensed import becomes an upgrade prompt that names the
                // current license type, and nothing is imported.
                if (!LicenseValidator.Instance.IsFeatureAvailable(FeatureType.ImportTemplate))
                {
                    await UpgradeAsync("The ability to import templates is not available in " + LicenseValidator.Instance.LicenseType.GetDescription() + ". Would you like to upgrade?");
                }
                else if (DataUtils.ImportTemplate(_programSettings))
                {
                    // The carousel window loses its always-on-top state while the confirmation box
                    // is open and gets it back after, so the box is not covered.
                    Globals.ThisAddIn.ShowCarouselWindowOnTop(false);
                    System.Windows.Forms.MessageBox.Show("The template has been imported and will appear in the list of available templates when creating a new calendar.", "Template Imported", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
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
                // Opens the options window at the tab index taken from ProgramOptionsViewModel.
                Globals.ThisAddIn.ShowOptions(ProgramOptionsViewModel.ItemTemplateTabIndex);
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
                // Generates with whatever template is currently stored as the default in the
                // settings.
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

        /// <summary>
        /// When the Create Calendar pane becomes visible, the current carousel setting is copied
        /// onto its view model, so changes made in options apply on each showing; hiding the pane
        /// does nothing.
        /// </summary>
        private void CreateCalendarTaskPane_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                // The cast assumes the handler is attached only to panes built on
                // CreateCalendarPaneControl, as IsCreateCalendarChecked does.
                var taskPane = (CustomTaskPane)sender;
                if (taskPane.Visible)
                {
                    ((CreateCalendarPaneControl)taskPane.Control).CreateCalendar.IsExampleCarouselVisible = _programSettings.ShowExampleCarousel;
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Same as CreateCalendarTaskPane_VisibleChanged, for the customization pane's view model.
        /// </summary>
        private void CustomizeTemplateTaskPane_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                var taskPane = (CustomTaskPane)sender;
                if (taskPane.Visible)
                {
                    ((CustomizeTemplatePaneControl)taskPane.Control).CustomizeTemplate.IsExampleCarouselVisible = _programSettings.ShowExampleCarousel;
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Both license events redraw the upgrade button and group label; they are attached in
        /// Ribbon1_Load and detached in PrintableCalRibbon_Close.
        /// </summary>
        private void Instance_IsTrialChanged(object sender, EventArgs e)
        {
            RefreshVisibleButtons();
        }

        private void Instance_LicenseTypeChanged(object sender, EventArgs e)
        {
            RefreshVisibleButtons();
        }

        /// <summary>
        /// Fires as the Recent menu opens, letting the add-in refresh the menu before it is drawn.
        /// </summary>
        private void menuRecentTemplates_ItemsLoading(object sender, RibbonControlEventArgs e)
        {
            try
            {
                Globals.ThisAddIn.RefreshQuickCalendarMenu();
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Detaches from the license validator singleton so it no longer calls into this ribbon
        /// once it has closed.
        /// </summary>
        private void PrintableCalRibbon_Close(object sender, EventArgs e)
        {
            LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;
            LicenseValidator.Instance.IsTrialChanged -= Instance_IsTrialChanged;
        }

        /// <summary>
        /// The default title must be updated before GenerateCalendar, since generation uses the
        /// stored default template.
        /// </summary>
        private void RecentTemplateButton_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                var templateButton = (RibbonButton)sender;
                _programSettings.DefaultTemplateTitle = templateButton.Label;
                Globals.ThisAddIn.GenerateCalendar();
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Switches the upgrade button between trial purchase mode, upgrade mode and hidden, and
        /// puts the license state in the group label; it does nothing before Initialize.
        /// </summary>
        private void RefreshVisibleButtons()
        {
            if (_isInitialized)
            {
                if (LicenseValidator.Instance.IsTrial)
                {
                    // Stop then Start restarts the one-minute designer interval, so the trial
                    // labels are refreshed on each tick while the trial lasts.
                    timerRefresh.Enabled = true;
                    timerRefresh.Stop();
                    timerRefresh.Start();
                    buttonUpgrade.Label = "Purchase";
                    buttonUpgrade.ScreenTip = "Purchase";
                    buttonUpgrade.SuperTip = "Your trial will expire on " + LicenseValidator.Instance.TrialExpirationDate.ToLongDateString() + " ";
                    // Chooses purchase artwork matching the size picked in Initialize; 0 falls
                    // through to the 32-pixel default.
                    switch (_largeButtonSize)
                    {
                        case 48:
                            buttonUpgrade.Image = Properties.Resources.purchase48;
                            break;
                        case 40:
                            buttonUpgrade.Image = Properties.Resources.purchase40;
                            break;
                        case 64:
                            buttonUpgrade.Image = Properties.Resources.purchase64;
                            break;
                        default:
                            buttonUpgrade.Image = Properties.Resources.purchase32;
                            break;
                    }

                    // The short expiry date goes in the group label, while the long form appears
                    // in the button's tooltip.
                    groupAbout.Label = "PrintableCal Trial (Expires on " + LicenseValidator.Instance.TrialExpirationDate.ToShortDateString() + ")";
                }
                else
                {
                    var licenseType = LicenseValidator.Instance.LicenseType;

                    // Outside a trial the timer is stopped, since the labels no longer depend on
                    // an expiry date.
                    timerRefresh.Enabled = false;
                    timerRefresh.Stop();

                    // Same size mapping as the trial branch, using upgrade artwork instead.
                    switch (_largeButtonSize)
                    {
                        case 48:
                            buttonUpgrade.Image = Properties.Resources.upgrade48;
                            break;
                        case 40:
                            buttonUpgrade.Image = Properties.Resources.upgrade40;
                            break;
                        case 64:
                            buttonUpgrade.Image = Properties.Resources.upgrade64;
                            break;
                        default:
                            buttonUpgrade.Image = Properties.Resources.upgrade;
                            break;
                    }
                    // The group label shows the license type's description in place of the trial
                    // expiry.
                    groupAbout.Label = licenseType.GetDescription();

                    // An Ultimate license has nothing left to upgrade to, so the button is hidden.
                    // Every other license type shows it with the upgrade wording.
                    if (licenseType == LicenseType.Ultimate)
                    {
                        buttonUpgrade.Visible = false;
                    }
                    else
                    {
                        buttonUpgrade.Visible = true;
                        buttonUpgrade.Label = "Upgrade";
                        buttonUpgrade.ScreenTip = "Upgrade";
                        buttonUpgrade.SuperTip = "Unlock additional features by upgrading.";
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the ribbon loads, before Initialize: it records the assembly version and
        /// subscribes to license changes, which RefreshVisibleButtons ignores until Initialize
        /// completes.
        /// </summary>
        private void Ribbon1_Load(object sender, RibbonUIEventArgs e)
        {
            try
            {
                VersionInfo.CurrentVersion = new Version(new AssemblyInfoHelper(GetType()).AssemblyVersion);
                LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
                LicenseValidator.Instance.IsTrialChanged += Instance_IsTrialChanged;
                // The initial 11 is overwritten by TryParse; the label changes only when parsing
                // succeeds and yields exactly 15.
                var version = 11d;
                // An application version string such as "15.0" parses to 15 and uppercases the tab
                // label; "16.0" or an unparsable string leaves it unchanged.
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

        /// <summary>
        /// Fires once a minute only while a trial is active, keeping the expiry wording current.
        /// </summary>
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

        /// <summary>
        /// By the time Click fires the ribbon has already flipped Checked; feeding that value into
        /// the property shows or hides the pane and clears the other toggles, and the other five
        /// toggle handlers do the same for their panes.
        /// </summary>
        private void toggleButtonCustomize_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {

                IsCustomizeTemplateChecked = toggleButtonCustomize.Checked;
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

        private void toggleButtonSaveAsTemplate_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                IsSaveAsTemplateChecked = toggleButtonSaveAsTemplate.Checked;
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
                IsCreateCalendarChecked = toggleButtonShow.Checked;
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Opens the purchase flow, putting restriction in place of the window's intro text when it
        /// is non-empty; the empty default leaves the intro text as it was.
        /// </summary>
        private async Task UpgradeAsync(string restriction = "")
        {
            // Affiliate builds without a subscription, or with one whose license type is None, go
            // to a web page instead of the in-app purchase window.
            if (Licensing.IsAffiliate && (License?.Subscription == null || License.Subscription.LicenseType == LicenseType.None))
            {
                ProcessUtils.OpenWebPage("https://www.calendar-addin.example/License");
            }
            else
            {
                // The wait cursor covers the asynchronous InitializeAsync call, which may take
                // some time before the window is ready.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                var window = new PurchaseWindow(_purchaseViewModel);
                try
                {
                    // A false result means the window is never shown; the finally block still
                    // restores the cursor.
                    if (await _purchaseViewModel.InitializeAsync())
                    {
                        if (!string.IsNullOrEmpty(restriction))
                        {
                            _purchaseViewModel.IntroText = restriction;
                        }

                        // Runs on the window's dispatcher so the cursor reset and modal display
                        // happen on the thread that owns the window.
                        window.Dispatcher.Invoke(() =>
                        {
                            Mouse.OverrideCursor = null;
                            Globals.ThisAddIn.ShowDialog(window);
                        });
                    }
                }
                finally
                {
                    // Clears the override cursor in every case, including a failed initialization
                    // or an exception thrown while the dialog is shown.
                    window.Dispatcher.Invoke(() =>
                    {
                        Mouse.OverrideCursor = null;
                    });
                }
            }
        }
    }
}
