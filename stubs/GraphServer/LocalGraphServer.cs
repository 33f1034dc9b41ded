// Stand-in for the Microsoft Graph v1.0 service (https://graph.microsoft.com/v1.0): a local HTTP server
// on 127.0.0.1 that answers, from the data given to it, the GET requests that the Microsoft 365 calendar
// source (013) makes:
//   /me
//   /me/calendarGroups, /me/calendarGroups/{id}/calendars
//   /me/calendars/{id}/calendarView?startDateTime=…&endDateTime=…   (the events that overlap the range)
//   /me/planner/plans, /planner/plans/{id}/tasks, /planner/tasks/{id}/details
//   /me/todo/lists, /me/todo/lists/{id}/tasks
// The data is one user resource in Graph v1.0 JSON with its navigation properties written out in
// place: calendarGroups[].calendars[].events[], planner.plans[].tasks[].details, todo.lists[].tasks[].
// Navigation properties are left out of the objects served. Collections are served in pages of
// pageSize items ($top may ask for fewer), each page but the last with an @odata.nextLink; $select is
// applied. A request without a bearer token gets 401, an unknown id 404, each with a Graph error body.
// The code under test reads the service's base address from GRAPH_API_URL: set it to BaseUrl.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphServer
{
    public sealed class LocalGraphServer : IDisposable
    {
        private static readonly string[] NavigationProperties =
            { "calendarGroups", "calendars", "events", "calendarView", "planner", "plans", "todo", "lists", "tasks", "details" };

        private readonly JObject _user;
        private readonly int _pageSize;
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private readonly List<string> _requests = new List<string>();

        /// <param name="userJson">The user resource, with its navigation properties written out (see above).</param>
        /// <param name="pageSize">The most items a page of a collection holds.</param>
        public LocalGraphServer(string userJson, int pageSize = 10)
        {
            if (pageSize < 1)
                throw new ArgumentOutOfRangeException(nameof(pageSize));
            // Dates stay the strings they are: Graph's own formats must reach the client unchanged.
            using (var reader = new JsonTextReader(new StringReader(userJson)) { DateParseHandling = DateParseHandling.None })
                _user = JObject.Load(reader);
            _pageSize = pageSize;

            int port = FreePort();
            string root = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(root);
            _listener.Start();
            BaseUrl = root + "v1.0";

            _thread = new Thread(Serve) { IsBackground = true, Name = "Graph stand-in" };
            _thread.Start();
        }

        /// <summary>The service root, as GRAPH_API_URL takes it: http://127.0.0.1:PORT/v1.0.</summary>
        public string BaseUrl { get; }

        /// <summary>The path and query of each request received, in order.</summary>
        public IReadOnlyList<string> Requests
        {
            get { lock (_requests) return _requests.ToList(); }
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch (ObjectDisposedException) { }
            _listener.Close();
            _thread.Join(5000);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) // HttpListenerException or ObjectDisposedException once stopped
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    TryWrite(context.Response, 500, Error("generalException", ex.Message));
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string rawUrl = request.RawUrl;
            lock (_requests) _requests.Add(rawUrl);

            int queryStart = rawUrl.IndexOf('?');
            string path = queryStart < 0 ? rawUrl : rawUrl.Substring(0, queryStart);
            var query = ParseQuery(queryStart < 0 ? "" : rawUrl.Substring(queryStart + 1));

            string authorization = request.Headers["Authorization"] ?? "";
            // Any non-empty bearer string is accepted in this stub; Graph itself also rejects a
            // token that is invalid or expired, or that was issued for another resource.
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Substring(7).Trim().Length == 0)
            {
                TryWrite(context.Response, 401, Error("InvalidAuthenticationToken", "Access token is empty."));
                return;
            }
            // Every method but GET gets 405 in this stub, whereas Graph also accepts writes such
            // as POST, PATCH and DELETE on these resources.
            if (request.HttpMethod != "GET")
            {
                TryWrite(context.Response, 405, Error("Request_BadRequest", "Only GET is served by the stand-in."));
                return;
            }

            string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            // Only the v1.0 root is served in this stub; Graph also serves the same resources
            // under /beta.
            if (segments.Length == 0 || segments[0] != "v1.0")
            {
                TryWrite(context.Response, 400, Error("BadRequest", "Invalid version."));
                return;
            }
            string[] s = segments.Skip(1).ToArray();
            string route = string.Join("/", s.Select((segment, i) => IsId(s, i) ? "{id}" : segment));

            int status = 200;
            JToken body;
            switch (route)
            {
                case "me":
                    body = Select(Strip(_user), query);
                    break;
                case "me/calendarGroups":
                    body = Page(path, query, Children(_user, "calendarGroups"));
                    break;
                case "me/calendarGroups/{id}/calendars":
                    {
                        JObject group = Find(Children(_user, "calendarGroups"), s[2]);
                        body = group == null ? null : Page(path, query, Children(group, "calendars"));
                        break;
                    }
                case "me/calendars/{id}/calendarView":
                    {
                        JObject calendar = Find(Children(_user, "calendarGroups").SelectMany(g => Children(g, "calendars")), s[2]);
                        if (calendar == null)
                        {
                            body = null;
                            break;
                        }
                        if (!TryParseTime(query, "startDateTime", out DateTime start) || !TryParseTime(query, "endDateTime", out DateTime end))
                        {
                            status = 400;
                            body = Error("ErrorInvalidParameter", "This request requires a time window specified by the query string parameters StartDateTime and EndDateTime.");
                            break;
                        }
                        // Stored events are filtered only by their own start and end in this stub;
                        // Graph's calendarView also expands a recurring series into its
                        // occurrences within the window, which this stub does not.
                        body = Page(path, query, Children(calendar, "events").Where(evt => Overlaps(evt, start, end)));
                        break;
                    }
                case "me/planner/plans":
                    body = Page(path, query, Children(_user["planner"] as JObject, "plans"));
                    break;
                case "planner/plans/{id}/tasks":
                    {
                        JObject plan = Find(Children(_user["planner"] as JObject, "plans"), s[2]);
                        body = plan == null ? null : Page(path, query, Children(plan, "tasks"));
                        break;
                    }
                case "planner/tasks/{id}/details":
                    {
                        JObject task = Find(Children(_user["planner"] as JObject, "plans").SelectMany(p => Children(p, "tasks")), s[2]);
                        body = task == null ? null
                            : Select(task["details"] as JObject ?? new JObject { ["id"] = s[2], ["description"] = "", ["previewType"] = "automatic", ["checklist"] = new JObject(), ["references"] = new JObject() }, query);
                        break;
                    }
                case "me/todo/lists":
                    body = Page(path, query, Children(_user["todo"] as JObject, "lists"));
                    break;
                case "me/todo/lists/{id}/tasks":
                    {
                        JObject list = Find(Children(_user["todo"] as JObject, "lists"), s[3]);
                        body = list == null ? null : Page(path, query, Children(list, "tasks"));
                        break;
                    }
                default:
                    TryWrite(context.Response, 400, Error("BadRequest", "Resource not found for the segment '" + s.LastOrDefault() + "'."));
                    return;
            }
            if (body == null)
            {
                status = 404;
                body = Error("ErrorItemNotFound", "The specified object was not found in the store.");
            }
            TryWrite(context.Response, status, body);
        }

        /// <summary>Segment i of the path after /v1.0 is an id: it follows a collection of entities.</summary>
        private static bool IsId(string[] s, int i)
        {
            if (i == 0)
                return false;
            string previous = s[i - 1];
            return previous == "calendarGroups" || previous == "calendars" || previous == "lists"
                || (previous == "plans" && i == 2 && s[0] == "planner")
                || (previous == "tasks" && i == 2 && s[0] == "planner");
        }

        private static IEnumerable<JObject> Children(JObject parent, string name)
        {
            return parent?[name] is JArray array ? array.OfType<JObject>() : Enumerable.Empty<JObject>();
        }

        private static JObject Find(IEnumerable<JObject> items, string id)
        {
            return items.FirstOrDefault(item => (string)item["id"] == id);
        }

        /// <summary>A copy without navigation properties.</summary>
        private static JObject Strip(JObject item)
        {
            var copy = (JObject)item.DeepClone();
            foreach (string name in NavigationProperties)
                copy.Remove(name);
            return copy;
        }

        private static JObject Select(JObject item, Dictionary<string, string> query)
        {
            if (!query.TryGetValue("$select", out string select) || string.IsNullOrWhiteSpace(select))
                return item;
            var names = new HashSet<string>(select.Split(',').Select(name => name.Trim()), StringComparer.OrdinalIgnoreCase) { "id" };
            var selected = new JObject();
            foreach (JProperty property in item.Properties())
                if (names.Contains(property.Name) || property.Name.StartsWith("@odata.", StringComparison.Ordinal))
                    selected.Add(property.Name, property.Value.DeepClone());
            return selected;
        }

        /// <summary>One page of a collection: from $skip, at most pageSize (or $top) items, and the link to the next page.</summary>
        private JObject Page(string path, Dictionary<string, string> query, IEnumerable<JObject> items)
        {
            var all = items.ToList();
            int skip = query.TryGetValue("$skip", out string skipText) && int.TryParse(skipText, NumberStyles.None, CultureInfo.InvariantCulture, out int s) ? s : 0;
            // A $top larger than pageSize is cut down to pageSize in this stub, while Graph
            // returns pages larger than its default size when $top asks for them.
            int size = query.TryGetValue("$top", out string topText) && int.TryParse(topText, NumberStyles.None, CultureInfo.InvariantCulture, out int top) && top > 0
                ? Math.Min(top, _pageSize) : _pageSize;
            var page = new JObject { ["value"] = new JArray(all.Skip(skip).Take(size).Select(item => Select(Strip(item), query))) };
            if (skip + size < all.Count)
            {
                var next = query.Where(pair => pair.Key != "$skip")
                    .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))
                    .Concat(new[] { "$skip=" + (skip + size).ToString(CultureInfo.InvariantCulture) });
                string root = BaseUrl.Substring(0, BaseUrl.Length - "/v1.0".Length);
                page["@odata.nextLink"] = root + path + "?" + string.Join("&", next);
            }
            return page;
        }

        private static bool TryParseTime(Dictionary<string, string> query, string name, out DateTime value)
        {
            value = default;
            return query.TryGetValue(name, out string text)
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
        }

        /// <summary>
        /// Whether an event lies in the range as calendarView sees it: it ends after the start and begins
        /// before the end (an event of no length, at or after the start).
        /// </summary>
        private static bool Overlaps(JObject evt, DateTime start, DateTime end)
        {
            DateTime? eventStart = ToUniversal(evt["start"] as JObject);
            DateTime? eventEnd = ToUniversal(evt["end"] as JObject) ?? eventStart;
            if (eventStart == null)
                return false;
            return eventStart < end && (eventEnd > start || (eventEnd == eventStart && eventStart >= start));
        }

        /// <summary>A dateTimeTimeZone as UTC; a time zone unknown here counts as UTC.</summary>
        private static DateTime? ToUniversal(JObject dateTimeTimeZone)
        {
            string text = (string)dateTimeTimeZone?["dateTime"];
            if (text == null || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime local))
                return null;
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            string zone = (string)dateTimeTimeZone["timeZone"];
            if (string.IsNullOrEmpty(zone) || zone == "UTC")
                return local;
            try
            {
                return TimeZoneInfo.ConvertTimeToUtc(local, TimeZoneInfo.FindSystemTimeZoneById(zone));
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException || ex is InvalidTimeZoneException || ex is ArgumentException)
            {
                return local;
            }
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = Uri.UnescapeDataString((equals < 0 ? pair : pair.Substring(0, equals)));
                string value = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1));
                result[name] = value;
            }
            return result;
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }

        private static void TryWrite(HttpListenerResponse response, int status, JToken body)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                response.StatusCode = status;
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                using (Stream output = response.OutputStream)
                    output.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException)
            {
                // The client went away.
            }
        }
    }
}
