using System.Collections.Generic;
using System.Drawing;
using Pribedex.PrintableCal.Data.Licensing;

namespace Pribedex.PrintableCal.Data
{
    /// <summary>
    /// The user's settings. The add-in reads them once at start-up (DataUtils.LoadProgramSettings)
    /// and shares the one object with the ribbon and the view models; Save() writes them back.
    /// </summary>
    public class ProgramSettings
    {
        public bool AutoUpdateCheckEnabled { get; set; } = true;
        public bool CustomTemplateOfferCollapsed { get; set; }
        public bool DoubleClickToInsertDate { get; set; }
        public bool ExportTemplateWhenSaved { get; set; }
        public bool FilterAllDayItems { get; set; }
        public bool FilterTimedItems { get; set; }
        public bool ShowExampleCarousel { get; set; } = true;
        public bool SuppressNag { get; set; }
        /// <summary>Whether a calendar goes into the current document rather than a new one.</summary>
        public bool TargetCurrent { get; set; }

        /// <summary>Category names separated by ';' whose items are left out.</summary>
        public string FilterCategories { get; set; } = "";
        public string DefaultTemplateTitle { get; set; } = "";
        public List<string> FavoriteTemplateTitles { get; set; } = new List<string>();
        public List<string> RecentTemplateTitles { get; set; } = new List<string>();
        /// <summary>"Default", "Short" or "Long".</summary>
        public string InsertDateFormat { get; set; } = "Default";
        public ActivateCellType ActivateCellType { get; set; }
        public PaperSize PaperSize { get; set; }
        public PasteFormatType PasteFormatType { get; set; }

        // The item text templates (ScheduleItemCell), each with its [Value] placeholder.
        public string ItemTitleTemplate { get; set; } = "[Time][Calendar Prefix][Title][Location]";
        public string TimeTemplate { get; set; } = "[Value] ";
        public string TimeZoneTemplate { get; set; } = "[Value] ";
        public string CalendarNameTemplate { get; set; } = " ([Value]) ";
        public string CalendarPrefixTemplate { get; set; } = "[Value] - ";
        public string OccurrenceTemplate { get; set; } = " (#[Value])";
        public string LocationTemplate { get; set; } = "; [Value]";

        public string RegisteredTo { get; set; } = "";
        public string SubscriptionCode { get; set; } = "";
        /// <summary>The name of the offline licence file in FileUtils.RoamingDataPath; empty for none.</summary>
        public string OfflineLicenseFileName { get; set; } = "";
        public CachedSubscription CachedSubscription { get; set; }

        public List<CalendarSourceSettings> CalendarSourceSettings { get; set; } = new List<CalendarSourceSettings>();
        public List<CategoryData> Categories { get; set; } = new List<CategoryData>();
        public List<PresetData> Presets { get; set; } = new List<PresetData>();
        public List<TemplateSettings> TemplateSettings { get; set; } = new List<TemplateSettings>();
        public LegendSettings LegendSettings { get; set; }
        public MiniCalendarSettings MiniCalendarSettings { get; set; }
        /// <summary>Null when no proxy is used.</summary>
        public ProxySettings ProxySettings { get; set; }
    }

    public class LegendSettings
    {
        public int MaxColumns { get; set; } = 1;
        public int ForegroundColorARGB { get; set; } = Color.Black.ToArgb();
        public int BackgroundColorARGB { get; set; } = Color.White.ToArgb();
        public int BorderColorARGB { get; set; } = Color.Transparent.ToArgb();
        public bool InsertLegendAsPicture { get; set; }
        public LegendType LegendType { get; set; }
        public List<string> SelectedCategories { get; set; } = new List<string>();
    }

    public class MiniCalendarSettings
    {
        /// <summary>The first month shown; 0 for the current month.</summary>
        public long FirstMonthTicks { get; set; }
        public int NumberOfColumns { get; set; } = 3;
        public int NumberOfRows { get; set; } = 1;
        public int FontSize { get; set; } = 10;
        public MiniCalendarFlow Flow { get; set; } = MiniCalendarFlow.LeftToRight;
    }

    public class ProxySettings
    {
        /// <summary>Whether the system's proxy settings are used rather than the server below.</summary>
        public bool UseInternetExplorer { get; set; }
        public string ProxyServer { get; set; }
        public int ProxyPort { get; set; }
        public bool RequiresAuthentication { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        /// <summary>Encrypted by Security.EncryptString.</summary>
        public string EncryptedPassword { get; set; }
    }

    /// <summary>The saved values of a template style's options.</summary>
    public class TemplateSettings
    {
        public string Style { get; set; }
        public List<ExtendedOption> ExtendedOptions { get; set; } = new List<ExtendedOption>();
    }

    /// <summary>The saved values of a calendar source type's options.</summary>
    public class CalendarSourceSettings
    {
        public string SourceName { get; set; }
        public List<ExtendedOption> ExtendedOptions { get; set; } = new List<ExtendedOption>();
    }

    /// <summary>A named set of selected calendars.</summary>
    public class PresetData
    {
        public string Name { get; set; }
        public List<string> CalendarIds { get; set; } = new List<string>();
    }

    public class CategoryData
    {
        public string Name { get; set; }
        public AppearanceData Appearance { get; set; }
    }
}
