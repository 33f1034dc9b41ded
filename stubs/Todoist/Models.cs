// Stand-in for Todoist.Net 2.x (not served): the Sync API v8 objects, with the fields that the
// Todoist calendar source reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Todoist.Net.Models
{
    /// <summary>The numeric id of a Todoist object.</summary>
    [JsonConverter(typeof(ComplexIdConverter))]
    public struct ComplexId : IEquatable<ComplexId>
    {
        public ComplexId(long persistentId)
        {
            PersistentId = persistentId;
        }

        public long PersistentId { get; }

        public bool Equals(ComplexId other) => PersistentId == other.PersistentId;
        public override bool Equals(object obj) => obj is ComplexId other && Equals(other);
        public override int GetHashCode() => PersistentId.GetHashCode();
    }

    internal sealed class ComplexIdConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(ComplexId);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
            new ComplexId(Convert.ToInt64(reader.Value, CultureInfo.InvariantCulture));

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
            writer.WriteValue(((ComplexId)value).PersistentId);
    }

    public class Project
    {
        [JsonProperty("id")] public ComplexId Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("color")] public int? Color { get; set; }
    }

    public class Label
    {
        [JsonProperty("id")] public ComplexId Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("color")] public int Color { get; set; }
    }

    public class Filter
    {
        [JsonProperty("id")] public ComplexId Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("query")] public string Query { get; set; }
        [JsonProperty("color")] public int Color { get; set; }
    }

    /// <summary>A task.</summary>
    public class Item
    {
        [JsonProperty("id")] public ComplexId Id { get; set; }
        [JsonProperty("project_id")] public ComplexId ProjectId { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("due")] public DueDate DueDate { get; set; }
        [JsonProperty("labels")] public ICollection<long> Labels { get; set; } = new List<long>();
        [JsonProperty("checked")] public bool IsChecked { get; set; }
        [JsonProperty("is_deleted")] public bool? IsDeleted { get; set; }
        [JsonProperty("child_order")] public int? ChildOrder { get; set; }
    }

    /// <summary>
    /// A due date: "2025-01-15" for a whole day, "2025-01-15T09:00:00" for a local time, or
    /// "2025-01-15T09:00:00Z" for a time in UTC, which is read as local time.
    /// </summary>
    public class DueDate
    {
        [JsonProperty("date")] internal string StringDate { get; set; }

        public DateTime? Date => string.IsNullOrEmpty(StringDate) ? (DateTime?)null : DateTime.Parse(StringDate, CultureInfo.InvariantCulture);

        public bool IsFullDay => StringDate == null || !StringDate.Contains("T");
    }
}
