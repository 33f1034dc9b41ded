// Stand-in for the Todoist server: an HttpListener on the loopback address and a free port that
// answers POST sync/v8/sync (full syncs of projects, labels, filters and items) and
// GET rest/v1/tasks?filter=... with the data given to it. Unlike the real service it also returns
// completed tasks (checked/completed set), so that the client's handling of them can be seen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Todoist.Server
{
    public sealed class TodoistServer : IDisposable
    {
        private readonly TodoistData _data;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        public TodoistServer(TodoistData data)
        {
            _data = data;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = "http://" + IPAddress.Loopback + ":" + port + "/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>The address to put in TODOIST_API_URL, ending in '/'.</summary>
        public string BaseAddress { get; }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception ex) { try { Reply(context, 500, ex.Message); } catch (Exception) { } }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/sync/v8/sync")
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var form = HttpUtility.ParseQueryString(body);
                if (form["token"] != _data.Token) { Reply(context, 403, "Invalid token"); return; }
                // The sync_token sent back is fixed and the request's own sync_token is never
                // read, so every call gets a full sync; the real Sync API returns a fresh token
                // and answers a later token with only the changes since then.
                var result = new JObject { ["sync_token"] = "stand-in", ["full_sync"] = true };
                foreach (string type in JArray.Parse(form["resource_types"] ?? "[]").Select(x => (string)x))
                    result[type] = Resource(type);
                Reply(context, 200, result.ToString(Formatting.None));
            }
            else if (request.HttpMethod == "GET" && path == "/rest/v1/tasks")
            {
                if (request.Headers["Authorization"] != "Bearer " + _data.Token) { Reply(context, 401, "Unauthorized"); return; }
                string query = request.QueryString["filter"];
                Func<TodoistTask, bool> filter;
                try { filter = string.IsNullOrWhiteSpace(query) ? (t => true) : ParseFilter(query); }
                catch (FormatException ex) { Reply(context, 400, ex.Message); return; }
                Reply(context, 200, new JArray(_data.Tasks.Where(filter).Select(RestTask)).ToString(Formatting.None));
            }
            else
                Reply(context, 404, "Not found");
        }

        private JArray Resource(string type)
        {
            switch (type)
            {
                case "projects": return new JArray(_data.Projects.Select(x => new JObject { ["id"] = x.Id, ["name"] = x.Name, ["color"] = x.Color }));
                case "labels": return new JArray(_data.Labels.Select(x => new JObject { ["id"] = x.Id, ["name"] = x.Name, ["color"] = x.Color }));
                case "filters": return new JArray(_data.Filters.Select(x => new JObject { ["id"] = x.Id, ["name"] = x.Name, ["query"] = x.Query, ["color"] = x.Color }));
                case "items":
                    return new JArray(_data.Tasks.Select((t, i) => new JObject
                    {
                        ["id"] = t.Id, ["project_id"] = t.ProjectId, ["content"] = t.Content, ["description"] = t.Description,
                        ["due"] = t.Due == null ? null : new JObject { ["date"] = t.Due, ["is_recurring"] = false, ["string"] = t.Due },
                        ["labels"] = new JArray(t.Labels), ["checked"] = t.Checked ? 1 : 0, ["is_deleted"] = 0, ["child_order"] = i + 1
                    }));
                default: return new JArray();
            }
        }

        /// <summary>A task as REST v1 gives it: a timed due date also has "datetime", in UTC.</summary>
        private static JObject RestTask(TodoistTask t)
        {
            JObject due = null;
            if (t.Due != null)
            {
                DateTime when = Due(t).Value;
                due = new JObject { ["date"] = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["string"] = t.Due, ["recurring"] = false };
                if (t.Due.Contains("T"))
                    due["datetime"] = when.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            }
            return new JObject
            {
                ["id"] = t.Id, ["project_id"] = t.ProjectId, ["content"] = t.Content, ["description"] = t.Description,
                ["completed"] = t.Checked, ["label_ids"] = new JArray(t.Labels), ["due"] = due
            };
        }

        private static DateTime? Due(TodoistTask t) =>
            t.Due == null ? (DateTime?)null : DateTime.Parse(t.Due, CultureInfo.InvariantCulture);

        /// <summary>
        /// The date terms of a filter query: "today", "overdue", "no date", "N days" or "next N days"
        /// (today and the N - 1 days after it), joined by '|' (or) and '&amp;' (and, binding tighter).
        /// Any other term is refused, as the service refuses a query it cannot read.
        /// </summary>
        private static Func<TodoistTask, bool> ParseFilter(string query)
        {
            var alternatives = query.Split('|').Select(part => part.Split('&').Select(ParseTerm).ToList()).ToList();
            return t => alternatives.Any(terms => terms.All(term => term(t)));
        }

        private static Func<TodoistTask, bool> ParseTerm(string text)
        {
            string term = text.Trim().ToLowerInvariant();
            DateTime today = DateTime.Today;
            if (term == "today") return t => Due(t)?.Date == today;
            if (term == "no date") return t => t.Due == null;
            if (term == "overdue") return t => t.Due != null && (t.Due.Contains("T") ? Due(t) < DateTime.Now : Due(t) < today);
            string[] words = term.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 2 && words[words.Length - 1] == "days" && (words.Length == 2 || words.Length == 3 && words[0] == "next")
                && int.TryParse(words[words.Length - 2], out int days))
                return t => Due(t)?.Date >= today && Due(t)?.Date < today.AddDays(days);
            throw new FormatException("Invalid filter query: " + text.Trim());
        }

        private static void Reply(HttpListenerContext context, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
