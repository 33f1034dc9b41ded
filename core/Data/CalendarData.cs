using System.Collections.Generic;
using System.Drawing;
using Pribedex.PrintableCal.Interfaces;
using ProtoBuf;

namespace Pribedex.PrintableCal.Data
{
    /// <summary>The user's calendars as saved to FileUtils.CalendarsDataFile, in their order.</summary>
    [ProtoContract]
    public class Calendars
    {
        [ProtoMember(1)]
        public List<CalendarData> Data { get; set; } = new List<CalendarData>();
    }

    /// <summary>One calendar: which source makes it, its own fields, and the settings the source keeps for it.</summary>
    [ProtoContract]
    public class CalendarData
    {
        [ProtoMember(1)] public string SourceName { get; set; }
        [ProtoMember(2)] public string CalendarId { get; set; }
        [ProtoMember(3)] public string CalendarName { get; set; }
        [ProtoMember(4)] public bool IsSelected { get; set; }
        [ProtoMember(5)] public string ItemPrefix { get; set; }
        [ProtoMember(6)] public string DataLocation { get; set; }
        [ProtoMember(7)] public AppearanceData Appearance { get; set; }

        /// <summary>What ICalendarSource.SaveSettings gave, each value serialized.</summary>
        [ProtoMember(8)]
        public List<ExtendedOption> Settings { get; set; } = new List<ExtendedOption>();
    }

    /// <summary>An IAppearance as saved with the settings and the calendars; a new one is drawn as a new Appearance is.</summary>
    [ProtoContract]
    public class AppearanceData
    {
        [ProtoMember(1, IsRequired = true)] public int ForeColorARGB { get; set; } = Color.Black.ToArgb();
        [ProtoMember(2, IsRequired = true)] public int BackgroundColorARGB { get; set; } = Color.White.ToArgb();
        [ProtoMember(3, IsRequired = true)] public int BorderColorARGB { get; set; } = Color.Transparent.ToArgb();
        [ProtoMember(4)] public BorderThicknessType BorderThickness { get; set; }
        [ProtoMember(5)] public string FontName { get; set; } = "";
        [ProtoMember(6)] public int FontSize { get; set; }
        [ProtoMember(7)] public bool IsBold { get; set; }
        [ProtoMember(8)] public bool IsItalic { get; set; }
        [ProtoMember(9)] public bool IsUnderline { get; set; }
        [ProtoMember(10)] public HorizontalAlignment HorizontalAlignment { get; set; }
    }

    /// <summary>A labelled value, serialized by DataUtils.ObjectToByteArray.</summary>
    [ProtoContract]
    public class ExtendedOption
    {
        [ProtoMember(1)] public string Label { get; set; }
        [ProtoMember(2)] public byte[] Value { get; set; }
    }
}
