// Stand-in for the Todoist server: the account data it serves, given by a test or read from a JSON file.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Todoist.Server
{
    /// <summary>One account: its API token, projects, labels, filters and tasks.</summary>
    public class TodoistData
    {
        [JsonProperty("token")] public string Token { get; set; }
        [JsonProperty("projects")] public List<TodoistObject> Projects { get; set; } = new List<TodoistObject>();
        [JsonProperty("labels")] public List<TodoistObject> Labels { get; set; } = new List<TodoistObject>();
        [JsonProperty("filters")] public List<TodoistObject> Filters { get; set; } = new List<TodoistObject>();
        [JsonProperty("tasks")] public List<TodoistTask> Tasks { get; set; } = new List<TodoistTask>();

        public static TodoistData Load(string path) =>
            JsonConvert.DeserializeObject<TodoistData>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
    }

    /// <summary>A project, label or filter (only filters have a query).</summary>
    public class TodoistObject
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("color")] public int Color { get; set; }
        [JsonProperty("query")] public string Query { get; set; }
    }

    /// <summary>A task; Due is "yyyy-MM-dd" for a day, "yyyy-MM-ddTHH:mm:ss" for a local time, or null.</summary>
    public class TodoistTask
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("project_id")] public long ProjectId { get; set; }
        [JsonProperty("content")] public string Content { get; set; }
        [JsonProperty("description")] public string Description { get; set; } = "";
        [JsonProperty("due")] public string Due { get; set; }
        [JsonProperty("labels")] public List<long> Labels { get; set; } = new List<long>();
        [JsonProperty("checked")] public bool Checked { get; set; }
    }
}
