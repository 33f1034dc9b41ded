/*
 * Builds and runs a ribbon tab for a PowerPoint add-in. It opens and closes four task panes that
 * exclude one another, rebuilds a menu of recently used calendar templates, picks button images to
 * match the screen DPI, and updates the purchase/upgrade button whenever the license state
 * changes. The host must call Initialize with settings and a licensing model before the ribbon is
 * fully usable: the license refresh does nothing until then, and the recent-template refresh reads
 * the settings Initialize stores. License changes arrive through events on a validator singleton,
 * subscribed on Load and removed on Close, and during a trial also through a one-minute timer.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.UI;
using UI.Wpf.View.Windows;
using UI.Wpf.ViewModel;

namespace PrintableCalPowerPoint {

    public partial class PrintableCalRibbon : RibbonBase {

        #region Private Fields

        /// <summary>
        /// Created on the first About click and reused afterwards, so its two command events are
        /// subscribed only once however many About windows are opened.
        /// </summary>
        private AboutViewModel _aboutViewModel;
        /// <summary>
        /// Holds the activation window while it is shown so the expired-key handler can close it
        /// before opening the purchase dialog.
        /// </summary>
        private ActivateLicenseWindow _activateLicenseWindow;
        /// <summary>
        /// Set only at the end of Initialize. RefreshVisibleButtons checks it so that a license
        /// refresh from the Load handler, an event or the timer does nothing before the DPI size
        /// and images are chosen.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Large-image edge in pixels: 32 by default, raised to 40, 48 or 64 by Initialize from the
        /// screen DPI. RefreshVisibleButtons uses it to pick the matching purchase/upgrade image.
        /// </summary>
        private int _largeButtonSize = 32;
        private ProgramSettings _programSettings;
        /// <summary>
        /// One instance is shared by every upgrade path. A coupon and discount set by the
        /// expired-key handler stay on it for later upgrade dialogs, because nothing in this class
        /// clears them.
        /// </summary>
        private PurchaseViewModel _purchaseViewModel;
        private System.ComponentModel.IContainer components;
        internal RibbonTab tabPrintableCal;
        internal RibbonGroup groupGenerate;
        internal RibbonSeparator separator1;
        internal RibbonGroup groupInsert;
        internal RibbonGroup groupTemplates;
        internal RibbonGroup groupAbout;
        internal RibbonToggleButton toggleButtonShow, toggleButtonDatePicker, toggleButtonMiniCalendar, toggleButtonLegend;
        internal RibbonButton buttonQuickCalendar, buttonCustomize, buttonImportTemplate, buttonUpgrade, buttonOptions, buttonGetVueMinder, buttonAbout, buttonActivate, buttonHelp;
        internal RibbonMenu menuRecentTemplates;
        /// <summary>
        /// A Windows Forms timer with a 60000 ms interval. Its ticks run on the thread that owns
        /// the ribbon, so the tick handler can update controls directly.
        /// </summary>
        private System.Windows.Forms.Timer timerRefresh;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// The base class needs the add-in's ribbon factory, and InitializeComponent then uses that
        /// factory to create every control.
        /// </summary>
        public PrintableCalRibbon()
            : base(Globals.Factory.GetRibbonFactory()) {
            InitializeComponent();
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Reads the toggle state. Setting it shows or hides the create-calendar pane, and setting
        /// true also unchecks the three insert panes, so at most one of the four panes is open.
        /// </summary>
        public bool IsCreateCalendarChecked {
            get { return this.toggleButtonShow.Checked; }
            set {
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Create Calendar", value);
                if(taskPane != null) {
                    // Removing the handler before adding it keeps exactly one subscription per
                    // pane, however often this setter runs; removing a handler that is not
                    // attached does nothing.
                    taskPane.VisibleChanged -= CreateCalendarTaskPane_VisibleChanged;
                    taskPane.VisibleChanged += CreateCalendarTaskPane_VisibleChanged;
                    if(value) {
                        taskPane.Visible = true;
                        // These false assignments cannot recurse further, because a false value
                        // only hides a pane and clears a toggle. Example: setting true here hides
                        // Date, Mini Calendar and Legend, and each of those setters stops after
                        // hiding its own pane.
                        IsInsertDateChecked = false;
                        IsInsertMiniCalendarChecked = false;
                        IsInsertLegendChecked = false;
                    } else {
                        taskPane.Visible = false;
                    }
                }
                // Updated even when no pane was returned, so the toggle always reflects the
                // requested value.
                this.toggleButtonShow.Checked = value;
            }
        }

        /// <summary>
        /// Same exclusive pattern as the create-calendar property, for the date picker pane.
        /// Setting it true unchecks the other three panes.
        /// </summary>
        public bool IsInsertDateChecked {
            get { return this.toggleButtonDatePicker.Checked; }
            set {
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Date", value);
                if(value) {
                    taskPane.Visible = true;
                    IsCreateCalendarChecked = false;
                    IsInsertMiniCalendarChecked = false;
                    IsInsertLegendChecked = false;
                } else if(taskPane != null) {
                    taskPane.Visible = false;
                }
                this.toggleButtonDatePicker.Checked = value;
            }
        }

        /// <summary>
        /// Same exclusive pattern, for the legend pane.
        /// </summary>
        public bool IsInsertLegendChecked {
            get { return this.toggleButtonLegend.Checked; }
            set {
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Legend", value);
                if(value) {
                    taskPane.Visible = true;
                    IsCreateCalendarChecked = false;
                    IsInsertDateChecked = false;
                    IsInsertMiniCalendarChecked = false;
                } else if(taskPane != null) {
                    taskPane.Visible = false;
                }
                this.toggleButtonLegend.Checked = value;
            }
        }

        /// <summary>
        /// Same exclusive pattern, for the mini-calendar pane.
        /// </summary>
        public bool IsInsertMiniCalendarChecked {
            get { return this.toggleButtonMiniCalendar.Checked; }
            set {
                var taskPane = Globals.ThisAddIn.GetTaskPane("PrintableCal - Insert Mini Calendar", value);
                if(value) {
                    taskPane.Visible = true;
                    IsCreateCalendarChecked = false;
                    IsInsertDateChecked = false;
                    IsInsertLegendChecked = false;
                } else if(taskPane != null) {
                    taskPane.Visible = false;
                }
                this.toggleButtonMiniCalendar.Checked = value;
            }
        }

        public LicensingViewModel License { get; set; }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Stores the settings and license, creates the shared purchase view model, fills the
        /// recent menu, picks image sizes from the screen DPI, and finally enables the
        /// license-driven button refresh.
        /// </summary>
        public void Initialize(ProgramSettings programSettings, LicensingViewModel license) {
            _programSettings = programSettings;
            _purchaseViewModel = new PurchaseViewModel();
            License = license;
            // Must come after _programSettings is assigned, because the refresh reads the recent
            // titles from it.
            RefreshQuickCalendarButton();

            // A temporary control supplies a Graphics object only so the vertical DPI can be read.
            // Both are disposed when the block ends.
            using(System.Windows.Forms.UserControl control = new System.Windows.Forms.UserControl()) {
                using(var gfx = control.CreateGraphics()) {
                    // Thresholds sit just below 192, 144 and 120 DPI (200%, 150% and 125% of 96).
                    // Example: DpiY 144 takes the 48-pixel branch. At 96 DPI no branch runs, so
                    // the size stays 32 and the designer images remain.
                    if(gfx.DpiY >= 191) {
                        _largeButtonSize = 64;
                        toggleButtonShow.Image = Properties.Resources.calendar64;
                        buttonQuickCalendar.Image = Properties.Resources.quick_calendar64;
                        menuRecentTemplates.Image = Properties.Resources.recent64;
                        toggleButtonDatePicker.Image = Properties.Resources.date_picker64;
                        toggleButtonLegend.Image = Properties.Resources.legend64;
                        toggleButtonMiniCalendar.Image = Properties.Resources.mini_calendar64;
                        buttonCustomize.Image = Properties.Resources.customize64;
                        buttonImportTemplate.Image = Properties.Resources.import64;
                        buttonOptions.Image = Properties.Resources.options64;
                        buttonUpgrade.Image = Properties.Resources.purchase64;
                        buttonGetVueMinder.Image = Properties.Resources.VueMinder64;
                        // The small About, Activate and Help buttons get half the large size in
                        // each branch: 32 here, 24 and 20 below.
                        buttonAbout.Image = Properties.Resources.about32;
                        buttonActivate.Image = Properties.Resources.activate32;
                        buttonHelp.Image = Properties.Resources.help32;
                    } else if(gfx.DpiY >= 143) {
                        _largeButtonSize = 48;
                        toggleButtonShow.Image = Properties.Resources.calendar48;
                        buttonQuickCalendar.Image = Properties.Resources.quick_calendar48;
                        menuRecentTemplates.Image = Properties.Resources.recent48;
                        toggleButtonDatePicker.Image = Properties.Resources.date_picker48;
                        toggleButtonLegend.Image = Properties.Resources.legend48;
                        toggleButtonMiniCalendar.Image = Properties.Resources.mini_calendar48;
						buttonCustomize.Image = Properties.Resources.customize48;
                        buttonImportTemplate.Image = Properties.Resources.import48;
                        buttonOptions.Image = Properties.Resources.options48;
                        buttonUpgrade.Image = Properties.Resources.purchase48;
                        buttonGetVueMinder.Image = Properties.Resources.VueMinder48;
                        buttonAbout.Image = Properties.Resources.about24;
                        buttonActivate.Image = Properties.Resources.activate24;
                        buttonHelp.Image = Properties.Resources.help24;
                    } else if(gfx.DpiY >= 119) {
                        _largeButtonSize = 40;
                        toggleButtonShow.Image = Properties.Resources.calendar40;
                        buttonQuickCalendar.Image = Properties.Resources.quick_calendar40;
                        menuRecentTemplates.Image = Properties.Resources.recent40;
                        toggleButtonDatePicker.Image = Properties.Resources.date_picker40;
                        toggleButtonLegend.Image = Properties.Resources.legend40;
                        toggleButtonMiniCalendar.Image = Properties.Resources.mini_calendar40;
						buttonCustomize.Image = Properties.Resources.customize40;
                        buttonImportTemplate.Image = Properties.Resources.import40;
                        buttonOptions.Image = Properties.Resources.options40;
                        buttonUpgrade.Image = Properties.Resources.purchase40;
                        buttonGetVueMinder.Image = Properties.Resources.VueMinder40;
                        buttonAbout.Image = Properties.Resources.about20;
                        buttonActivate.Image = Properties.Resources.activate20;
                        buttonHelp.Image = Properties.Resources.help20;
                    }
                }
            }   //  using control

            // The flag must be set before the call below, otherwise RefreshVisibleButtons would
            // return without doing anything.
            _isInitialized = true;
            RefreshVisibleButtons();
        }

        /// <summary>
        /// Does nothing while the add-in has no template list. Otherwise it rebuilds the Recent
        /// menu only when its labels differ from the stored recent titles in count or order.
        /// Example: titles ["A","B"] against menu items ["B","A"] fails at index 0 and triggers a
        /// rebuild.
        /// </summary>
        public void RefreshQuickCalendarButton() {
            if(Globals.ThisAddIn.Templates != null) {
                bool isRefreshNeeded = false;
                List<string> recentTemplateTitles = _programSettings.RecentTemplateTitles;
                
                //  If only the last selected template exists, make it default
                if(string.IsNullOrEmpty(_programSettings.DefaultTemplateTitle) && _programSettings.RecentTemplateTitles.Count > 0)
                    _programSettings.DefaultTemplateTitle = _programSettings.RecentTemplateTitles[0];

                //  See if the Recent list needs to be refreshed.
                if(recentTemplateTitles.Count != menuRecentTemplates.Items.Count)
                    isRefreshNeeded = true;
                else
                    for(int i = 0; i < recentTemplateTitles.Count; i++) {
                        // Every item in this menu is a RibbonButton created in the rebuild below,
                        // which is why this cast holds.
                        if(((RibbonButton)menuRecentTemplates.Items[i]).Label != recentTemplateTitles[i]) {
                            isRefreshNeeded = true;
                            break;
                        }
                    }

                //  If the Recent list needs to be refreshed, then do so
                if(isRefreshNeeded) {

                    // Old buttons lose their Click handler and are disposed before the list is
                    // cleared, so a discarded button holds no reference back to this ribbon.
                    foreach(RibbonControl control in menuRecentTemplates.Items) {
                        ((RibbonButton)control).Click -= RecentTemplateButton_Click;
                        control.Dispose();
                    }
                    menuRecentTemplates.Items.Clear();

                    if(_programSettings.RecentTemplateTitles.Count > 0) {

                        foreach(var recentTemplateTitle in _programSettings.RecentTemplateTitles) {
                            // Reads the template files again for each recent title. The icon is
                            // found in two steps: the first file whose Title matches, then the
                            // first loaded template whose metadata Style equals that file's Type.
                            List<TemplateFile> templateFiles = DataUtils.GetTemplateFiles();
                            Image image = null;

                            foreach(TemplateFile templateFile in templateFiles) {
                                if(templateFile.Title == recentTemplateTitle) {
                                    foreach(Lazy<ITemplate, ITemplateType> t in Globals.ThisAddIn.Templates) {
                                        if(templateFile.Type == t.Metadata.Style) {
                                            image = t.Value.Icon;
                                            break;
                                        }
                                    }
                                }
                                // Stops at the first matching file that produced an icon. If no
                                // file or template matches, the button is still added, with no
                                // image.
                                if(image != null)
                                    break;
                            }

                            RibbonButton ribbonButton = Factory.CreateRibbonButton();
                            ribbonButton.Click += RecentTemplateButton_Click;
                            // The label is the template title, and RecentTemplateButton_Click
                            // reads it back to pick the template.
                            ribbonButton.Label = recentTemplateTitle;
                            ribbonButton.ShowImage = true;
                            ribbonButton.Image = image;
                            ribbonButton.ScreenTip = "Create Calendar";
                            ribbonButton.SuperTip = "Generate a calendar using the '" + recentTemplateTitle + "' template.";
                            menuRecentTemplates.Items.Add(ribbonButton);
                        }
                    }   //  if recent templates count > 0
                }
            }
        }

        /// <summary>
        /// Shows the purchase dialog, or opens the vendor license page when the licensing class
        /// reports an affiliate build and there is no subscription or its license type is None. A
        /// non-empty restriction replaces the dialog's intro text; an empty one keeps the default.
        /// </summary>
        public async Task UpgradeAsync(string restriction = "") {
            //  If affiliate, backup plan is to just sent them to the webpage.
            if (Licensing.IsAffiliate && (License?.Subscription == null || License.Subscription.LicenseType == LicenseType.None))
            {
                ProcessUtils.OpenWebPage(@"https://www.calendar-vendor.example/License");
                return;
            }

            // A wait cursor covers the asynchronous initialization. Both the success path and the
            // finally block reset it, so it is cleared even when InitializeAsync returns false or
            // throws.
            Mouse.OverrideCursor = Cursors.Wait;
            PurchaseWindow window = new PurchaseWindow(_purchaseViewModel);
            try {
                if(await _purchaseViewModel.InitializeAsync()) {
                    if(!string.IsNullOrEmpty(restriction))
                        _purchaseViewModel.IntroText = restriction;
                    // Clearing the cursor and showing the dialog go through the window's
                    // dispatcher, so they run on the thread that owns the window.
                    window.Dispatcher.Invoke(new Action(() => {
                        Mouse.OverrideCursor = null;
                        Globals.ThisAddIn.ShowDialog(window);
                    }));
                }
            } finally {
                window.Dispatcher.Invoke(new Action(() => {
                    Mouse.OverrideCursor = null;
                }));
            }
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Standard designer dispose: disposes the component container when disposing is true, then
        /// lets the base class finish.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Runs when the About window asks for activation. Errors go to the error form rather than
        /// back to the view model.
        /// </summary>
        private void AboutViewModel_ActivateCommanded(object sender, EventArgs e) {
            try {
                Activate();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// async void, because it is an event handler. The try/catch is the only place that can
        /// catch a failure from the awaited upgrade.
        /// </summary>
        private async void AboutViewModel_UpgradeCommanded(object sender, EventArgs e) {
            try {
                await UpgradeAsync();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Shows the activation dialog modally. The expired-key handler is attached only while the
        /// dialog is open and is removed in finally, even if showing the dialog throws.
        /// </summary>
        private void Activate() {
            ActivateLicenseViewModel vm = new ActivateLicenseViewModel();
            try {
                vm.ExpiredLicenseKeyEntered += ActivateLicenseVm_ExpiredLicenseKeyEntered;
                _activateLicenseWindow = new ActivateLicenseWindow(vm);
                Globals.ThisAddIn.ShowDialog(_activateLicenseWindow);
            } finally {
                vm.ExpiredLicenseKeyEntered -= ActivateLicenseVm_ExpiredLicenseKeyEntered;
            }
        }

        /// <summary>
        /// Closes the activation window, puts a fixed coupon and a 50 percent discount on the
        /// shared purchase model, then opens the purchase dialog with an explanatory intro text.
        /// </summary>
        private async void ActivateLicenseVm_ExpiredLicenseKeyEntered(object sender, EventArgs e) {
            _activateLicenseWindow?.Close();
            _purchaseViewModel.CouponCode = "A22FA0AF";
            _purchaseViewModel.DiscountPercentage = 50;
            await UpgradeAsync("The license key you've entered is for PrintableCal 1.x, which has been retired and can no longer be activated. Would you like to get a permanent 50% discount on the latest version?");
        }

        /// <summary>
        /// The view model lives for the ribbon's lifetime, but each click builds a new window
        /// around it.
        /// </summary>
        private void buttonAbout_Click(object sender, RibbonControlEventArgs e) {
            try {
                if(_aboutViewModel == null) {
                    _aboutViewModel = new AboutViewModel();
                    _aboutViewModel.ActivateCommanded += AboutViewModel_ActivateCommanded;
                    _aboutViewModel.UpgradeCommanded += AboutViewModel_UpgradeCommanded;
                }

                AboutWindow window = new AboutWindow(_aboutViewModel);
                Globals.ThisAddIn.ShowDialog(window);
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        private void buttonActivate_Click(object sender, RibbonControlEventArgs e) {
            try {
                Activate();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Checks the license first and offers an upgrade, naming the current license type, if
        /// customizing is not allowed. Otherwise it only shows an information box saying that
        /// templates are customized in another host.
        /// </summary>
        private async void buttonCustomize_Click(object sender, RibbonControlEventArgs e) {
            try {
                if(!LicenseValidator.Instance.IsFeatureAvailable(FeatureType.CustomizeTemplate)) {
                    await UpgradeAsync("The ability to customize templates is not available in " + EnumUtils.GetDescription(LicenseValidator.Instance.LicenseType) + ". Would you like to upgrade?");
                    return;
                }

                // The carousel on-top state is turned off before the modal box and back on after
                // it closes. If the box throws, the restore is skipped and the error form is shown
                // instead.
                Globals.ThisAddIn.ShowCarouselWindowOnTop(false);
                System.Windows.Forms.MessageBox.Show("PrintableCal templates can only be customized from within Excel.", "Customize Template", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                Globals.ThisAddIn.ShowCarouselWindowOnTop(true);

            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        private void buttonGetVueMinder_Click(object sender, RibbonControlEventArgs e) {
            try {
                ProcessUtils.OpenWebPage(@"http://www.reminder-app.example");
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        private void buttonHelp_Click(object sender, RibbonControlEventArgs e) {
            try {
                ProcessUtils.OpenWebPage(@"https://www.calendar-vendor.example/Documentation/Quick-Start");
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Checks the license first, as Customize does. The confirmation appears only when the
        /// import reports success, so a cancelled or failed import shows nothing.
        /// </summary>
        private async void buttonImportTemplate_Click(object sender, RibbonControlEventArgs e) {
            try {
                if(!LicenseValidator.Instance.IsFeatureAvailable(FeatureType.ImportTemplate)) {
                    await UpgradeAsync("The ability to import templates is not available in " + EnumUtils.GetDescription(LicenseValidator.Instance.LicenseType) + ". Would you like to upgrade?");
                    return;
                }

                if(DataUtils.ImportTemplate(_programSettings)) {
                    Globals.ThisAddIn.ShowCarouselWindowOnTop(false);
                    System.Windows.Forms.MessageBox.Show("The template has been imported and will appear in the list of available templates when creating a new calendar.", "Template Imported", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    Globals.ThisAddIn.ShowCarouselWindowOnTop(true);
                }
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        private void buttonOptions_Click(object sender, RibbonControlEventArgs e) {
            try {
                Globals.ThisAddIn.ShowOptions();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        private void buttonQuickCalendar_Click(object sender, RibbonControlEventArgs e) {
            try {
                Globals.ThisAddIn.GenerateCalendar();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        private async void buttonUpgrade_Click(object sender, RibbonControlEventArgs e) {
            try {
                await UpgradeAsync();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Runs only for the create-calendar pane, where the handler is attached. Each time the
        /// pane becomes visible it reapplies the example-carousel setting, so a changed option
        /// takes effect the next time the pane is shown.
        /// </summary>
        private void CreateCalendarTaskPane_VisibleChanged(object sender, EventArgs e) {
            try {
                Microsoft.Office.Tools.CustomTaskPane taskPane = (Microsoft.Office.Tools.CustomTaskPane)sender;
                if(taskPane.Visible)
                    ((BaseSelectableTemplateViewModel)((CreateCalendarPaneControl)taskPane.Control).CreateCalendar).IsExampleCarouselVisible = _programSettings.ShowExampleCarousel;
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Not wrapped in try/catch, unlike the button handlers, so an exception here goes back to
        /// the validator that raised the event.
        /// </summary>
        private void Instance_IsTrialChanged(object sender, EventArgs e) {
            RefreshVisibleButtons();
        }

        private void Instance_LicenseTypeChanged(object sender, EventArgs e) {
            RefreshVisibleButtons();
        }

        /// <summary>
        /// The menu is dynamic, so this runs each time it opens and the list is refreshed through
        /// the add-in.
        /// </summary>
        private void menuRecentTemplates_ItemsLoading(object sender, RibbonControlEventArgs e) {
            try {
                Globals.ThisAddIn.RefreshQuickCalendarMenu();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Detaches from the singleton validator so it no longer calls into a closed ribbon or
        /// keeps it referenced.
        /// </summary>
        private void PrintableCalRibbon_Close(object sender, EventArgs e) {
            LicenseValidator.Instance.LicenseTypeChanged -= Instance_LicenseTypeChanged;
            LicenseValidator.Instance.IsTrialChanged -= Instance_IsTrialChanged;
        }

        /// <summary>
        /// Records the assembly version, subscribes to license changes, then refreshes the buttons;
        /// that refresh does nothing until Initialize has run.
        /// </summary>
        private void PrintableCalRibbon_Load(object sender, RibbonUIEventArgs e) {
            try {
                VersionInfo.CurrentVersion = new System.Version(new AssemblyInfoHelper(this.GetType()).AssemblyVersion);
                LicenseValidator.Instance.LicenseTypeChanged += Instance_LicenseTypeChanged;
                LicenseValidator.Instance.IsTrialChanged += Instance_IsTrialChanged;
                RefreshVisibleButtons();

                double version = 11;
                // double.TryParse sets version to 0 on failure, so only a host version string that
                // parses to exactly 15, such as "15.0", upper-cases the tab label.
                if(double.TryParse(Globals.ThisAddIn.Application.Version, out version) && version == 15)
                    tabPrintableCal.Label = tabPrintableCal.Label.ToUpper();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Makes the clicked template the default, then generates a calendar.
        /// </summary>
        private void RecentTemplateButton_Click(object sender, RibbonControlEventArgs e) {
            try {
                RibbonButton button = (RibbonButton)sender;
                _programSettings.DefaultTemplateTitle = button.Label;
                Globals.ThisAddIn.GenerateCalendar();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// During a trial the timer repeats the refresh every 60000 ms (one minute), so the expiry
        /// text stays current. Stop then Start restarts the countdown on each call. Outside a trial
        /// the timer is stopped, and Ultimate hides Upgrade entirely.
        /// </summary>
        private void RefreshVisibleButtons() {
            // Does nothing before Initialize, because the image choice depends on
            // _largeButtonSize.
            if(_isInitialized) {
                if(LicenseValidator.Instance.IsTrial) {
                    timerRefresh.Enabled = true;
                    timerRefresh.Stop();
                    timerRefresh.Start();
                    buttonUpgrade.Label = "Purchase";
                    buttonUpgrade.ScreenTip = "Purchase";
                    buttonUpgrade.SuperTip = "Your trial will expire on " + LicenseValidator.Instance.TrialExpirationDate.ToLongDateString() + " ";
                    // The image follows the DPI size chosen in Initialize; the default case covers
                    // the 32-pixel size used at standard DPI.
                    switch(_largeButtonSize) {
                        case 64: buttonUpgrade.Image = Properties.Resources.purchase64; break;
                        case 48: buttonUpgrade.Image = Properties.Resources.purchase48; break;
                        case 40: buttonUpgrade.Image = Properties.Resources.purchase40; break;
                        default: buttonUpgrade.Image = Properties.Resources.purchase32; break;
                    }
                    groupAbout.Label = "PrintableCal Trial (Expires on " + LicenseValidator.Instance.TrialExpirationDate.ToShortDateString() + ")";
                } else {
                    LicenseType value = LicenseValidator.Instance.LicenseType;
                    timerRefresh.Enabled = false;
                    timerRefresh.Stop();
					switch(_largeButtonSize) {
                        case 64: buttonUpgrade.Image = Properties.Resources.upgrade64; break;
                        case 48: buttonUpgrade.Image = Properties.Resources.upgrade48; break;
						case 40: buttonUpgrade.Image = Properties.Resources.upgrade40; break;
                        default: buttonUpgrade.Image = Properties.Resources.upgrade; break;
                    }
                    // Outside a trial, the group label shows the description of the license type
                    // instead of a trial expiry date.
                    groupAbout.Label = EnumUtils.GetDescription(value);
                    if(value == LicenseType.Ultimate) {
                        buttonUpgrade.Visible = false;
                    } else {
                        buttonUpgrade.Visible = true;
                        buttonUpgrade.Label = "Upgrade";
                        buttonUpgrade.ScreenTip = "Upgrade";
                        buttonUpgrade.SuperTip = "Unlock additional features by upgrading.";
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the expiry text each minute; errors go to the error form instead of stopping
        /// the timer.
        /// </summary>
        private void timerRefresh_Tick(object sender, EventArgs e) {
            try {
                RefreshVisibleButtons();
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// The ribbon has already flipped Checked when Click fires, so the new state is passed to
        /// the property, which opens or hides the pane and clears the other toggles.
        /// </summary>
        private void toggleButtonDatePicker_Click(object sender, RibbonControlEventArgs e) {
            try {
                IsInsertDateChecked = this.toggleButtonDatePicker.Checked;
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Same pattern as the date picker toggle, for the legend.
        /// </summary>
        private void toggleButtonLegend_Click(object sender, RibbonControlEventArgs e) {
            try {
                IsInsertLegendChecked = this.toggleButtonLegend.Checked;
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Same pattern as the date picker toggle, for the mini calendar.
        /// </summary>
        private void toggleButtonMiniCalendar_Click(object sender, RibbonControlEventArgs e) {
            try {
                IsInsertMiniCalendarChecked = this.toggleButtonMiniCalendar.Checked;
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Same pattern, for the create-calendar pane; the property also keeps the pane's
        /// VisibleChanged handler attached.
        /// </summary>
        private void toggleButtonShow_Click(object sender, RibbonControlEventArgs e) {
            try {
                IsCreateCalendarChecked = this.toggleButtonShow.Checked;
            } catch(Exception ex) {
                FormError.ShowError(ex);
            }
        }

        #endregion Private Methods

        #region Component Designer generated code

        /// <summary>
        /// Creates every control from the ribbon factory, places the buttons in four groups on one
        /// tab, sets labels, tips and default images, wires the click handlers plus the Load and
        /// Close handlers, and marks the ribbon for PowerPoint presentations. The Recent menu is
        /// dynamic so its items can be rebuilt at runtime, the timer interval is 60000 ms, and the
        /// extra download button starts hidden.
        /// </summary>
        private void InitializeComponent() {
            this.tabPrintableCal = this.Factory.CreateRibbonTab();
            this.groupGenerate = this.Factory.CreateRibbonGroup();
            this.toggleButtonShow = this.Factory.CreateRibbonToggleButton();
            this.separator1 = this.Factory.CreateRibbonSeparator();
            this.buttonQuickCalendar = this.Factory.CreateRibbonButton();
            this.menuRecentTemplates = this.Factory.CreateRibbonMenu();
            this.groupInsert = this.Factory.CreateRibbonGroup();
            this.toggleButtonDatePicker = this.Factory.CreateRibbonToggleButton();
            this.toggleButtonMiniCalendar = this.Factory.CreateRibbonToggleButton();
            this.toggleButtonLegend = this.Factory.CreateRibbonToggleButton();
            this.groupTemplates = this.Factory.CreateRibbonGroup();
            this.buttonCustomize = this.Factory.CreateRibbonButton();
            this.buttonImportTemplate = this.Factory.CreateRibbonButton();
            this.groupAbout = this.Factory.CreateRibbonGroup();
            this.buttonUpgrade = this.Factory.CreateRibbonButton();
            this.buttonOptions = this.Factory.CreateRibbonButton();
            this.buttonGetVueMinder = this.Factory.CreateRibbonButton();
            this.buttonAbout = this.Factory.CreateRibbonButton();
            this.buttonActivate = this.Factory.CreateRibbonButton();
            this.buttonHelp = this.Factory.CreateRibbonButton();
            this.timerRefresh = new System.Windows.Forms.Timer();
            this.tabPrintableCal.SuspendLayout();
            this.groupGenerate.SuspendLayout();
            this.groupInsert.SuspendLayout();
            this.groupTemplates.SuspendLayout();
            this.groupAbout.SuspendLayout();
            this.SuspendLayout();
            //
            // tabPrintableCal
            //
            this.tabPrintableCal.Groups.Add(this.groupGenerate);
            this.tabPrintableCal.Groups.Add(this.groupInsert);
            this.tabPrintableCal.Groups.Add(this.groupTemplates);
            this.tabPrintableCal.Groups.Add(this.groupAbout);
            this.tabPrintableCal.Label = "PrintableCal";
            this.tabPrintableCal.Name = "tabPrintableCal";
            //
            // groupGenerate
            //
            this.groupGenerate.Items.Add(this.toggleButtonShow);
            this.groupGenerate.Items.Add(this.separator1);
            this.groupGenerate.Items.Add(this.buttonQuickCalendar);
            this.groupGenerate.Items.Add(this.menuRecentTemplates);
            this.groupGenerate.Label = "Generate";
            this.groupGenerate.Name = "groupGenerate";
            //
            // toggleButtonShow
            //
            this.toggleButtonShow.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.toggleButtonShow.Image = Properties.Resources.calendar;
            this.toggleButtonShow.Label = "Create Calendar";
            this.toggleButtonShow.Name = "toggleButtonShow";
            this.toggleButtonShow.ScreenTip = "Generate Calendar";
            this.toggleButtonShow.ShowImage = true;
            this.toggleButtonShow.SuperTip = "Generate a printable calendar from a variety of template layouts and data sources.";
            this.toggleButtonShow.Click += new RibbonControlEventHandler(this.toggleButtonShow_Click);
            //
            // separator1
            //
            this.separator1.Name = "separator1";
            //
            // buttonQuickCalendar
            //
            this.buttonQuickCalendar.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.buttonQuickCalendar.Image = Properties.Resources.quick_calendar32;
            this.buttonQuickCalendar.Label = "Quick Calendar";
            this.buttonQuickCalendar.Name = "buttonQuickCalendar";
            this.buttonQuickCalendar.ScreenTip = "Quick Calendar";
            this.buttonQuickCalendar.ShowImage = true;
            this.buttonQuickCalendar.SuperTip = "Quickly re-generate a calendar using the most recently selected template and settings.";
            this.buttonQuickCalendar.Click += new RibbonControlEventHandler(this.buttonQuickCalendar_Click);
            //
            // menuRecentTemplates
            //
            this.menuRecentTemplates.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.menuRecentTemplates.Dynamic = true;
            this.menuRecentTemplates.Image = Properties.Resources.recent32;
            this.menuRecentTemplates.ItemSize = RibbonControlSize.RibbonControlSizeLarge;
            this.menuRecentTemplates.Label = "Recent";
            this.menuRecentTemplates.Name = "menuRecentTemplates";
            this.menuRecentTemplates.ScreenTip = "Recent";
            this.menuRecentTemplates.ShowImage = true;
            this.menuRecentTemplates.SuperTip = "Generate a calendar by selecting from a list of recently used templates.";
            this.menuRecentTemplates.ItemsLoading += new RibbonControlEventHandler(this.menuRecentTemplates_ItemsLoading);
            //
            // groupInsert
            //
            this.groupInsert.Items.Add(this.toggleButtonDatePicker);
            this.groupInsert.Items.Add(this.toggleButtonMiniCalendar);
            this.groupInsert.Items.Add(this.toggleButtonLegend);
            this.groupInsert.Label = "Insert";
            this.groupInsert.Name = "groupInsert";
            //
            // toggleButtonDatePicker
            //
            this.toggleButtonDatePicker.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.toggleButtonDatePicker.Image = Properties.Resources.date_picker;
            this.toggleButtonDatePicker.Label = "Date";
            this.toggleButtonDatePicker.Name = "toggleButtonDatePicker";
            this.toggleButtonDatePicker.ScreenTip = "Date Picker";
            this.toggleButtonDatePicker.ShowImage = true;
            this.toggleButtonDatePicker.SuperTip = "Show a date picker. Clicking a date will insert that date into the current cell.";
            this.toggleButtonDatePicker.Click += new RibbonControlEventHandler(this.toggleButtonDatePicker_Click);
            //
            // toggleButtonMiniCalendar
            //
            this.toggleButtonMiniCalendar.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.toggleButtonMiniCalendar.Image = Properties.Resources.mini_calendar;
            this.toggleButtonMiniCalendar.Label = "Mini Calendar";
            this.toggleButtonMiniCalendar.Name = "toggleButtonMiniCalendar";
            this.toggleButtonMiniCalendar.ScreenTip = "Mini Calendar";
            this.toggleButtonMiniCalendar.ShowImage = true;
            this.toggleButtonMiniCalendar.SuperTip = "Insert a mini calendar.";
            this.toggleButtonMiniCalendar.Click += new RibbonControlEventHandler(this.toggleButtonMiniCalendar_Click);
            //
            // toggleButtonLegend
            //
            this.toggleButtonLegend.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.toggleButtonLegend.Image = Properties.Resources.legend;
            this.toggleButtonLegend.Label = "Legend";
            this.toggleButtonLegend.Name = "toggleButtonLegend";
            this.toggleButtonLegend.ScreenTip = "Legend";
            this.toggleButtonLegend.ShowImage = true;
            this.toggleButtonLegend.SuperTip = "Insert a legend showing the color used for each calendar data source or category.";
            this.toggleButtonLegend.Click += new RibbonControlEventHandler(this.toggleButtonLegend_Click);
            //
            // groupTemplates
            //
            this.groupTemplates.Items.Add(this.buttonCustomize);
            this.groupTemplates.Items.Add(this.buttonImportTemplate);
            this.groupTemplates.Label = "Templates";
            this.groupTemplates.Name = "groupTemplates";
            //
            // buttonCustomize
            //
            this.buttonCustomize.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.buttonCustomize.Image = Properties.Resources.customize;
            this.buttonCustomize.Label = "Customize";
            this.buttonCustomize.Name = "buttonCustomize";
            this.buttonCustomize.ScreenTip = "Customize Template";
            this.buttonCustomize.ShowImage = true;
            this.buttonCustomize.SuperTip = "Open an existing template to allow it to be customized.";
            this.buttonCustomize.Click += new RibbonControlEventHandler(this.buttonCustomize_Click);
            //
            // buttonImportTemplate
            //
            this.buttonImportTemplate.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.buttonImportTemplate.Image = Properties.Resources.import32;
            this.buttonImportTemplate.Label = "Import";
            this.buttonImportTemplate.Name = "buttonImportTemplate";
            this.buttonImportTemplate.ScreenTip = "Import Template";
            this.buttonImportTemplate.ShowImage = true;
            this.buttonImportTemplate.SuperTip = "Import a template. The imported template will be listed when the Create Calendar button is clicked.";
            this.buttonImportTemplate.Click += new RibbonControlEventHandler(this.buttonImportTemplate_Click);
            //
            // groupAbout
            //
            this.groupAbout.Items.Add(this.buttonUpgrade);
            this.groupAbout.Items.Add(this.buttonOptions);
            this.groupAbout.Items.Add(this.buttonGetVueMinder);
            this.groupAbout.Items.Add(this.buttonAbout);
            this.groupAbout.Items.Add(this.buttonActivate);
            this.groupAbout.Items.Add(this.buttonHelp);
            this.groupAbout.Label = "PrintableCal";
            this.groupAbout.Name = "groupAbout";
            //
            // buttonUpgrade
            //
            this.buttonUpgrade.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.buttonUpgrade.Image = Properties.Resources.upgrade;
            this.buttonUpgrade.Label = "Upgrade";
            this.buttonUpgrade.Name = "buttonUpgrade";
            this.buttonUpgrade.ScreenTip = "Upgrade";
            this.buttonUpgrade.ShowImage = true;
            this.buttonUpgrade.SuperTip = "Unlock additional features by upgrading.";
            this.buttonUpgrade.Click += new RibbonControlEventHandler(this.buttonUpgrade_Click);
            //
            // buttonOptions
            //
            this.buttonOptions.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.buttonOptions.Image = Properties.Resources.options;
            this.buttonOptions.Label = "Options";
            this.buttonOptions.Name = "buttonOptions";
            this.buttonOptions.ScreenTip = "Options";
            this.buttonOptions.ShowImage = true;
            this.buttonOptions.SuperTip = "Configure PrintableCal options, such as proxy server settings.";
            this.buttonOptions.Click += new RibbonControlEventHandler(this.buttonOptions_Click);
            //
            // buttonGetVueMinder
            //
            this.buttonGetVueMinder.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.buttonGetVueMinder.Image = Properties.Resources.VueMinder32;
            this.buttonGetVueMinder.Label = "Get VueMinder";
            this.buttonGetVueMinder.Name = "buttonGetVueMinder";
            this.buttonGetVueMinder.ScreenTip = "Get VueMinder";
            this.buttonGetVueMinder.ShowImage = true;
            this.buttonGetVueMinder.SuperTip = "Get VueMinder, a calendar and reminder program for Windows.";
            this.buttonGetVueMinder.Visible = false;
            this.buttonGetVueMinder.Click += new RibbonControlEventHandler(this.buttonGetVueMinder_Click);
            //
            // buttonAbout
            //
            this.buttonAbout.Image = Properties.Resources.about16;
            this.buttonAbout.Label = "About";
            this.buttonAbout.Name = "buttonAbout";
            this.buttonAbout.ScreenTip = "About";
            this.buttonAbout.ShowImage = true;
            this.buttonAbout.SuperTip = "View the PrintableCal version and license information.";
            this.buttonAbout.Click += new RibbonControlEventHandler(this.buttonAbout_Click);
            //
            // buttonActivate
            //
            this.buttonActivate.Image = Properties.Resources.activate16;
            this.buttonActivate.Label = "Activate";
            this.buttonActivate.Name = "buttonActivate";
            this.buttonActivate.ScreenTip = "Activate";
            this.buttonActivate.ShowImage = true;
            this.buttonActivate.SuperTip = "Activate your PrintableCal license if purchased on a different computer or outside of PrintableCal.";
            this.buttonActivate.Click += new RibbonControlEventHandler(this.buttonActivate_Click);
            //
            // buttonHelp
            //
            this.buttonHelp.Image = Properties.Resources.help16;
            this.buttonHelp.Label = "Help";
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.ScreenTip = "Help";
            this.buttonHelp.ShowImage = true;
            this.buttonHelp.SuperTip = "Access PrintableCal's documentation and tutorials.";
            this.buttonHelp.Click += new RibbonControlEventHandler(this.buttonHelp_Click);
            //
            // timerRefresh
            //
            this.timerRefresh.Interval = 60000;
            this.timerRefresh.Tick += new EventHandler(this.timerRefresh_Tick);
            //
            // PrintableCalRibbon
            //
            this.Name = "PrintableCalRibbon";
            this.RibbonType = "Microsoft.PowerPoint.Presentation";
            this.Tabs.Add(this.tabPrintableCal);
            this.Load += new RibbonUIEventHandler(this.PrintableCalRibbon_Load);
            this.Close += new EventHandler(this.PrintableCalRibbon_Close);
            this.tabPrintableCal.ResumeLayout(false);
            this.tabPrintableCal.PerformLayout();
            this.groupGenerate.ResumeLayout(false);
            this.groupGenerate.PerformLayout();
            this.groupInsert.ResumeLayout(false);
            this.groupInsert.PerformLayout();
            this.groupTemplates.ResumeLayout(false);
            this.groupTemplates.PerformLayout();
            this.groupAbout.ResumeLayout(false);
            this.groupAbout.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion Component Designer generated code
    }
}
