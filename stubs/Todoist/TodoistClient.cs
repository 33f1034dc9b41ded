// Stand-in for Todoist.Net 2.x (not served): the client and its resource services. Each GetAsync is
// a Sync API v8 full sync of one resource type. The base address is read from TODOIST_API_URL and
// defaults to the real service.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Todoist.Net.Models;

namespace Todoist.Net
{
    public interface ITodoistClient
    {
        ResourceService<Project> Projects { get; }
        ResourceService<Label> Labels { get; }
        ResourceService<Filter> Filters { get; }
        ResourceService<Item> Items { get; }
    }

    public sealed class TodoistClient : ITodoistClient
    {
        public TodoistClient(string token)
        {
            Uri syncUri = new Uri((Environment.GetEnvironmentVariable("TODOIST_API_URL") ?? "https://api.todoist.com/") + "sync/v8/sync");
            Projects = new ResourceService<Project>(syncUri, token, "projects");
            Labels = new ResourceService<Label>(syncUri, token, "labels");
            Filters = new ResourceService<Filter>(syncUri, token, "filters");
            Items = new ResourceService<Item>(syncUri, token, "items");
        }

        public ResourceService<Project> Projects { get; }
        public ResourceService<Label> Labels { get; }
        public ResourceService<Filter> Filters { get; }
        public ResourceService<Item> Items { get; }
    }

    /// <summary>Reads all objects of one resource type (projects, labels, filters or items).</summary>
    public sealed class ResourceService<T>
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Uri _syncUri;
        private readonly string _token;
        private readonly string _resourceType;

        internal ResourceService(Uri syncUri, string token, string resourceType)
        {
            _syncUri = syncUri;
            _token = token;
            _resourceType = resourceType;
        }

        /// <summary>A full sync (sync_token=*) of the resource type; a refused token throws HttpRequestException.</summary>
        public async Task<IEnumerable<T>> GetAsync()
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "token", _token ?? "" },
                { "sync_token", "*" },
                { "resource_types", "[\"" + _resourceType + "\"]" }
            });
            using (HttpResponseMessage response = await Http.PostAsync(_syncUri, form).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Dates stay strings, so that DueDate reads them itself.
                var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
                JObject root = JsonConvert.DeserializeObject<JObject>(json, settings);
                return root[_resourceType]?.ToObject<List<T>>(JsonSerializer.Create(settings)) ?? new List<T>();
            }
        }
    }
}
