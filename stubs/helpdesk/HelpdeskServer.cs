// Stand-in for the helpdesk ticket API (Constants.FRESHDESK_URL, not reachable here): a small
// HTTP server on 127.0.0.1 that takes tickets as the API does and keeps them on disk.
//   POST /api/v2/tickets      form fields (multipart/form-data, attachments[] as files) or JSON;
//                             needs an Authorization header; name, email (valid), subject and
//                             description; status 2..5 (default 2), priority 1..4 (default 1);
//                             at most 20 MB of attachments. Answers 201 with the ticket (its id),
//                             400 with the failed fields, 401 without credentials.
//   GET  /api/v2/tickets/{id} the kept ticket, or 404.
// Each ticket is kept in <folder>/<id>/ticket.json, its attachments in <folder>/<id>/attachments/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Helpdesk
{
    public sealed class HelpdeskServer : IDisposable
    {
        public const long MaxAttachmentBytes = 20L * 1024 * 1024;
        private const string TicketsPath = "/api/v2/tickets";

        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly JsonSerializerOptions FileJsonOptions =
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };

        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        private readonly object _gate = new object();
        private HttpListener _listener;
        private Task _loop;

        public HelpdeskServer(string folder)
        {
            Folder = Path.GetFullPath(folder);
        }

        public string Folder { get; }

        public int Port { get; private set; }

        public string TicketsUrl => $"http://127.0.0.1:{Port}{TicketsPath}";

        public void Start(int port)
        {
            Directory.CreateDirectory(Folder);
            Port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _loop = Task.Run(Serve);
        }

        public void Stop()
        {
            if (_listener == null)
                return;
            _listener.Close();
            try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
            _listener = null;
        }

        public void Dispose() => Stop();

        /// <summary>The ids of the kept tickets, oldest first.</summary>
        public IReadOnlyList<long> TicketIds()
        {
            if (!Directory.Exists(Folder))
                return new long[0];
            return Directory.GetDirectories(Folder)
                .Select(d => long.TryParse(Path.GetFileName(d), out long id) ? id : 0)
                .Where(id => id > 0).OrderBy(id => id).ToList();
        }

        public string TicketFolder(long id) => Path.Combine(Folder, id.ToString());

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("helpdesk: " + e);
                    TryAnswer(context.Response, 500, new JsonObject { ["code"] = "internal_error", ["message"] = e.Message });
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');

            if (path == TicketsPath && request.HttpMethod == "POST")
            {
                // Any non-blank Authorization header passes here. The real API checks the key and
                // answers 401 to a wrong one.
                if (string.IsNullOrWhiteSpace(request.Headers["Authorization"]))
                {
                    Answer(context.Response, 401, new JsonObject
                    {
                        ["code"] = "invalid_credentials",
                        ["message"] = "You have to be logged in to perform this action."
                    });
                    return;
                }
                CreateTicket(request, context.Response);
                return;
            }

            // A GET is served here without an Authorization header. The real API asks for
            // credentials on every call.
            if (path.StartsWith(TicketsPath + "/") && request.HttpMethod == "GET"
                && long.TryParse(path.Substring(TicketsPath.Length + 1), out long id)
                && File.Exists(Path.Combine(TicketFolder(id), "ticket.json")))
            {
                Answer(context.Response, 200, JsonNode.Parse(File.ReadAllText(Path.Combine(TicketFolder(id), "ticket.json"))));
                return;
            }

            Answer(context.Response, 404, new JsonObject { ["code"] = "not_found", ["message"] = "No such resource." });
        }

        private void CreateTicket(HttpListenerRequest request, HttpListenerResponse response)
        {
            var fields = new Dictionary<string, string>();
            var files = new List<(string Name, string ContentType, byte[] Content)>();

            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }

            string contentType = request.ContentType ?? "";
            if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                Match boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
                if (!boundary.Success || !Multipart.Parse(body, boundary.Groups[1].Value, fields, files))
                {
                    Answer(response, 400, new JsonObject { ["code"] = "invalid_form", ["message"] = "The multipart body could not be read." });
                    return;
                }
            }
            else if (contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                JsonObject json;
                try
                {
                    json = JsonNode.Parse(body) as JsonObject;
                }
                catch (JsonException)
                {
                    json = null;
                }
                if (json == null)
                {
                    Answer(response, 400, new JsonObject { ["code"] = "invalid_json", ["message"] = "Request body has invalid json format." });
                    return;
                }
                // Fields the API does not know are kept and ignored here. The real API refuses
                // them with a 400.
                foreach (var pair in json)
                    fields[pair.Key] = pair.Value?.ToString();
            }
            else
            {
                Answer(response, 415, new JsonObject { ["code"] = "invalid_content_type", ["message"] = "Content-Type is not supported." });
                return;
            }

            var errors = new JsonArray();
            void Error(string field, string message, string code) =>
                errors.Add(new JsonObject { ["field"] = field, ["message"] = message, ["code"] = code });

            string Field(string name) => fields.TryGetValue(name, out string value) ? value?.Trim() : null;

            string email = Field("email");
            // Only an email names the requester here. The real API also accepts a requester id or
            // a phone number in its place.
            if (string.IsNullOrEmpty(email))
                Error("email", "It should be a valid email address", "missing_field");
            else if (!EmailPattern.IsMatch(email))
                Error("email", "It should be a valid email address", "invalid_value");
            if (string.IsNullOrEmpty(Field("subject")))
                Error("subject", "It should not be blank as this is a mandatory field", "missing_field");
            if (string.IsNullOrEmpty(Field("description")))
                Error("description", "It should not be blank as this is a mandatory field", "missing_field");
            int status = 2, priority = 1;
            if (Field("status") != null && (!int.TryParse(Field("status"), out status) || status < 2 || status > 5))
                Error("status", "It should be one of these values: 2,3,4,5", "invalid_value");
            if (Field("priority") != null && (!int.TryParse(Field("priority"), out priority) || priority < 1 || priority > 4))
                Error("priority", "It should be one of these values: 1,2,3,4", "invalid_value");
            if (files.Sum(f => (long)f.Content.Length) > MaxAttachmentBytes)
                Error("attachments", "The cumulative attachment size cannot exceed 20MB", "invalid_size");
            if (errors.Count > 0)
            {
                Answer(response, 400, new JsonObject { ["description"] = "Validation failed", ["errors"] = errors });
                return;
            }

            JsonObject ticket;
            lock (_gate)
            {
                long id = TicketIds().DefaultIfEmpty(0).Max() + 1;
                string folder = TicketFolder(id);
                string attachmentsFolder = Path.Combine(folder, "attachments");
                Directory.CreateDirectory(attachmentsFolder);

                var attachments = new JsonArray();
                int attachmentId = 1;
                foreach (var file in files)
                {
                    string name = Path.GetFileName(file.Name.Replace('\\', '/'));
                    File.WriteAllBytes(Path.Combine(attachmentsFolder, name), file.Content);
                    attachments.Add(new JsonObject
                    {
                        ["id"] = id * 1000 + attachmentId++,
                        ["name"] = name,
                        ["content_type"] = file.ContentType,
                        ["size"] = file.Content.Length
                    });
                }

                string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                string description = Field("description");
                // The source is always 2 here, whatever the request sends. The real API takes it
                // from the request and only defaults to 2.
                ticket = new JsonObject
                {
                    ["id"] = id,
                    ["name"] = Field("name"),
                    ["email"] = email,
                    ["subject"] = Field("subject"),
                    ["description"] = description,
                    ["description_text"] = WebUtility.HtmlDecode(Regex.Replace(description.Replace("<br>", "\n"), "<[^>]*>", "")),
                    ["status"] = status,
                    ["priority"] = priority,
                    ["source"] = 2,
                    ["created_at"] = now,
                    ["updated_at"] = now,
                    ["attachments"] = attachments
                };
                File.WriteAllText(Path.Combine(folder, "ticket.json"), ticket.ToJsonString(FileJsonOptions));
            }
            Console.WriteLine($"helpdesk: ticket {ticket["id"]} \"{ticket["subject"]}\" from {email}, {files.Count} attachment(s)");
            response.Headers["Location"] = $"{TicketsUrl}/{ticket["id"]}";
            Answer(response, 201, ticket);
        }

        private static void Answer(HttpListenerResponse response, int status, JsonNode json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToJsonString(JsonOptions));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void TryAnswer(HttpListenerResponse response, int status, JsonNode json)
        {
            try { Answer(response, status, json); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Reads a multipart/form-data body: plain parts go to fields, parts with a filename to files.
    /// </summary>
    internal static class Multipart
    {
        public static bool Parse(byte[] body, string boundary, Dictionary<string, string> fields,
            List<(string Name, string ContentType, byte[] Content)> files)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");

            int position = IndexOf(body, delimiter, 0);
            if (position < 0)
                return false;
            while (true)
            {
                position += delimiter.Length;
                if (position + 2 > body.Length)
                    return false;
                if (body[position] == '-' && body[position + 1] == '-')
                    return true;
                position += 2; // CRLF after the delimiter

                int headersEnd = IndexOf(body, headerEnd, position);
                if (headersEnd < 0)
                    return false;
                string headers = Encoding.UTF8.GetString(body, position, headersEnd - position);
                int contentStart = headersEnd + headerEnd.Length;
                int next = IndexOf(body, delimiter, contentStart);
                if (next < 0)
                    return false;
                int contentEnd = next - 2; // CRLF before the delimiter
                if (contentEnd < contentStart)
                    return false;

                string disposition = HeaderValue(headers, "Content-Disposition");
                string name = Parameter(disposition, "name");
                string fileName = Parameter(disposition, "filename");
                byte[] content = body.AsSpan(contentStart, contentEnd - contentStart).ToArray();
                if (fileName != null)
                    files.Add((fileName, HeaderValue(headers, "Content-Type") ?? "application/octet-stream", content));
                else if (name != null)
                    fields[name] = Encoding.UTF8.GetString(content);

                position = next;
            }
        }

        private static string HeaderValue(string headers, string name)
        {
            foreach (string line in headers.Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        private static string Parameter(string header, string name)
        {
            if (header == null)
                return null;
            Match match = Regex.Match(header, $@"(?:^|;)\s*{Regex.Escape(name)}=(?:""([^""]*)""|([^;\s]*))", RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
