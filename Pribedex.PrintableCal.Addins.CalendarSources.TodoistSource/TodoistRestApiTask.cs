using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    /// <summary>
    /// A task as the REST API returns it for a filter query.
    /// </summary>
    public class TodoistRestApiTask
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("completed")]
        public bool Completed { get; set; }

        [JsonProperty("label_ids")]
        public List<long> LabelIds { get; set; } = new List<long>();

        /// <summary>
        /// Null when the task has no due date.
        /// </summary>
        [JsonProperty("due")]
        public TodoistRestApiDue Due { get; set; }
    }

    /// <summary>
    /// Date always holds the day; Datetime is set only when the task is due at a time, and is in UTC.
    /// </summary>
    public class TodoistRestApiDue
    {
        [JsonProperty("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("datetime")]
        public DateTime? Datetime { get; set; }
    }
}
