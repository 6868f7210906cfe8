/*
 * Builds JSON payloads for the hub's ingest endpoints, sends them, and reads values back out of
 * the replies. Each Post method fills a JsonWriter from a QueuedEvent and passes the finished
 * object text to Send. Send attaches the bearer ingest key when asked and turns every reply,
 * whatever its status, into an HttpReply. Only transport failures become an HttpReply marked as a
 * network error. Replies are read through the small JsonValue parser, which yields null instead of
 * throwing when a body is not JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ValheimHub
{
    /// <summary>One finished HTTP exchange, as a struct so it crosses threads cheaply.</summary>
    public struct HttpReply
    {
        /// <summary>
        /// The HTTP status code; it stays 0 when Send caught a transport failure, because that path
        /// never sets it.
        /// </summary>
        public int Status { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Set only by Send's catch block, and in that case Body holds the exception's type name
        /// instead of a reply body.
        /// </summary>
        public bool NetworkError { get; set; }
    }

    /// <summary>
    /// A small JSON value model that reads the replies the hub sends.
    /// </summary>
    internal sealed class JsonValue
    {
        /// <summary>
        /// A parsed value sets just one of these members, chosen by the first character Read sees;
        /// a JSON null sets only IsNull.
        /// </summary>
        public string String { get; set; }
        /// <summary>
        /// Held as a long; a number with a fraction or exponent is stored as 0 (see ReadNumber).
        /// </summary>
        public long? Number { get; set; }
        public bool? Bool { get; set; }
        public bool IsNull { get; set; }
        public Dictionary<string, JsonValue> Object { get; set; }
        public List<JsonValue> Array { get; set; }

        public static JsonValue Parse(string json)
        {
            // A body that is not valid JSON reads as null.
            try { return new Parser(json).ReadValue(); } catch (FormatException) { return null; }
        }

        /// <summary>
        /// Returns null when this value is not an object or has no member by that name.
        /// </summary>
        public JsonValue Get(string name)
        {
            JsonValue value;
            return Object != null && Object.TryGetValue(name, out value) ? value : null;
        }

        public int? Int(string name)
        {
            JsonValue value = Get(name);
            // For {"run_id": 7}, Int("run_id") gives 7; for {"run_id": "7"}, it gives null,
            // because a quoted value sets String and not Number.
            return value == null || value.Number == null ? (int?)null : (int)value.Number.Value;
        }

        public string Str(string name)
        {
            JsonValue value = Get(name);
            // Also null for booleans, numbers, objects and arrays, since only a string token sets
            // String.
            return value == null || value.IsNull ? null : value.String;
        }

        /// <summary>
        /// A recursive-descent reader that uses _index as its cursor; each method moves _index past
        /// exactly what it consumed.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _text;
            private int _index;

            /// <summary>
            /// A null body is read as empty text, so Read throws and Parse returns null.
            /// </summary>
            public Parser(string text) => _text = text ?? "";

            public JsonValue ReadValue()
            {
                JsonValue value = Read();
                Skip();
                return value;
            }

            /// <summary>
            /// Chooses the value type from the first non-whitespace character; anything unmatched
            /// goes to ReadNumber, which throws when no digit follows.
            /// </summary>
            private JsonValue Read()
            {
                Skip();
                if (_index >= _text.Length) { throw new FormatException(); }
                char c = _text[_index];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return new JsonValue { String = ReadString() };
                // Expect checks the whole literal, so text such as "tru" throws and is not read as
                // true.
                if (c == 't') { Expect("true"); return new JsonValue { Bool = true }; }
                if (c == 'f') { Expect("false"); return new JsonValue { Bool = false }; }
                if (c == 'n') { Expect("null"); return new JsonValue { IsNull = true }; }
                return ReadNumber();
            }

            private JsonValue ReadObject()
            {
                Expect("{");
                Dictionary<string, JsonValue> members = new Dictionary<string, JsonValue>();
                Skip();
                // An empty object {} returns at once with no members.
                if (Take('}')) return new JsonValue { Object = members };
                while (true)
                {
                    Skip();
                    // ReadString begins with Expect for a quote, so an unquoted key, or a trailing
                    // comma before }, throws.
                    string name = ReadString();
                    Skip();
                    Expect(":");
                    // When a key appears twice, the later value overwrites the earlier one.
                    members[name] = Read();
                    Skip();
                    if (Take('}')) break;
                    Expect(",");
                }
                return new JsonValue { Object = members };
            }

            private JsonValue ReadArray()
            {
                Expect("[");
                List<JsonValue> items = new List<JsonValue>();
                Skip();
                if (Take(']')) return new JsonValue { Array = items };
                while (true)
                {
                    items.Add(Read());
                    Skip();
                    if (Take(']')) break;
                    Expect(",");
                }
                return new JsonValue { Array = items };
            }

            private JsonValue ReadNumber()
            {
                int start = _index;
                // The minus sign is optional; Take consumes it only when it is present.
                Take('-');
                if (_index >= _text.Length || !char.IsDigit(_text[_index])) { throw new FormatException(); }
                while (_index < _text.Length && char.IsDigit(_text[_index])) _index++;
                // Fraction and exponent characters are still consumed, so the cursor lands after
                // the whole number even when the long parse below then fails.
                if (Take('.')) { while (_index < _text.Length && char.IsDigit(_text[_index])) _index++; }
                if (_index < _text.Length && (_text[_index] == 'e' || _text[_index] == 'E'))
                {
                    _index++;
                    if (_index < _text.Length && (_text[_index] == '+' || _text[_index] == '-')) _index++;
                    while (_index < _text.Length && char.IsDigit(_text[_index])) _index++;
                }
                // For example, "-3" gives -3, while "12.5", "1e3" or a value beyond the long range
                // gives 0.
                string token = _text.Substring(start, _index - start);
                long value;
                // The hub's ids and counts are whole numbers; anything that does not
                // parse as one is read as 0 rather than failing the whole reply.
                if (!long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return new JsonValue { Number = 0 };
                return new JsonValue { Number = value };
            }

            private string ReadString()
            {
                Expect("\"");
                StringBuilder result = new StringBuilder();
                while (_index < _text.Length)
                {
                    char c = _text[_index++];
                    if (c == '"') return result.ToString();
                    if (c != '\\') { result.Append(c); continue; }
                    if (_index >= _text.Length) { throw new FormatException(); }
                    char escape = _text[_index++];
                    if (escape == 'u')
                    {
                        if (_index + 4 > _text.Length) { throw new FormatException(); }
                        result.Append((char)int.Parse(_text.Substring(_index, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        _index += 4;
                        continue;
                    }
                    // Each short escape maps to its character; any other escape letter throws
                    // through the throw expression.
                    result.Append(escape == '"' ? '"' : escape == '\\' ? '\\' : escape == '/' ? '/'
                        : escape == 'b' ? '\b' : escape == 'f' ? '\f' : escape == 'n' ? '\n'
                        : escape == 'r' ? '\r' : escape == 't' ? '\t' : throw new FormatException());
                }
                // The text ended before a closing quote.
                throw new FormatException();
            }

            private void Skip()
            {
                while (_index < _text.Length && char.IsWhiteSpace(_text[_index])) _index++;
            }

            private void Expect(string token)
            {
                Skip();
                // When _index is at the end, the remainder is empty, so the comparison fails and
                // the method throws instead of reading out of range.
                if (!_text.Substring(_index).StartsWith(token, StringComparison.Ordinal)) { throw new FormatException(); }
                _index += token.Length;
            }

            /// <summary>
            /// Consumes the character only when it matches, so callers use it to test for optional
            /// delimiters.
            /// </summary>
            private bool Take(char token)
            {
                Skip();
                if (_index >= _text.Length || _text[_index] != token) return false;
                _index++;
                return true;
            }
        }
    }

    /// <summary>
    /// One JSON object, a field at a time, in the order the fields are written.
    /// </summary>
    internal sealed class JsonWriter
    {
        /// <summary>
        /// Fields are kept in the order they are written, and Object joins them in that order.
        /// </summary>
        private readonly List<string> _fields = new List<string>();

        /// <summary>
        /// Null strings are skipped, so an absent optional field is left out of the payload instead
        /// of being sent as null.
        /// </summary>
        public void String(string name, string value)
        {
            if (value == null) return;
            Field(name, Quote(value));
        }

        /// <summary>
        /// A null number is skipped in the same way as a null string.
        /// </summary>
        public void Number(string name, int? value)
        {
            if (value == null) return;
            Field(name, value.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Unlike String and Number, a bool field is always written.
        /// </summary>
        public void Bool(string name, bool value) => Field(name, value ? "true" : "false");

        /// <summary>
        /// The text goes in verbatim, so the caller must supply valid JSON.
        /// </summary>
        public void Raw(string name, string json) => Field(name, json);

        public string Object() => "{" + string.Join(",", _fields) + "}";

        public static string Quote(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length + 2);
            builder.Append('"');
            foreach (char c in value)
            {
                if (c == '"') builder.Append("\\\"");
                else if (c == '\\') builder.Append("\\\\");
                else if (c == '\b') builder.Append("\\b");
                else if (c == '\f') builder.Append("\\f");
                else if (c == '\n') builder.Append("\\n");
                else if (c == '\r') builder.Append("\\r");
                else if (c == '\t') builder.Append("\\t");
                else if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else builder.Append(c);
            }
            builder.Append('"');
            return builder.ToString();
        }

        private void Field(string name, string jsonValue) => _fields.Add(Quote(name) + ":" + jsonValue);
    }

    /// <summary>
    /// Wiring: token verification and the three event POSTs. Only this talks to
    /// the hub; the decisions that depend on its replies live in
    /// OutcomeClassifier so they are checkable without a server.
    /// </summary>
    public sealed class HubClient
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly string _ingestKey;

        /// <summary>
        /// Trailing slashes are trimmed because every path starts with one; "base/" plus "/api/..."
        /// becomes "base/api/...".
        /// </summary>
        public HubClient(string baseUrl, string ingestKey, HttpClient http = null)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _ingestKey = ingestKey;
            // When no client is passed, this instance creates and uses its own HttpClient.
            _http = http ?? new HttpClient();
        }

        /// <summary>
        /// The slug the token belongs to, or null when the token is rejected or
        /// the network is unreachable.
        /// </summary>
        public async Task<string> VerifySlug()
        {
            HttpReply reply = await Send(HttpMethod.Get, "/api/v1/ingest/verify", null, true);
            // Only a 200 counts, and any other 2xx also yields null. A missing field, a non-string
            // field or a non-JSON body yields null as well.
            return reply.NetworkError || reply.Status != 200 ? null : ReadString(reply.Body, "streamer_slug");
        }

        public async Task<HttpReply> PostRunStart(QueuedEvent item)
        {
            JsonWriter payload = new JsonWriter();
            // Null fields are omitted by JsonWriter, while source is always "mod".
            payload.String("idempotency_id", item.Id);
            payload.String("started_at", item.StartedAt);
            payload.String("seed", item.Seed);
            payload.String("source", "mod");
            return await Send(HttpMethod.Post, "/api/v1/ingest/run_start", payload.Object(), true);
        }

        public async Task<HttpReply> PostDeath(QueuedEvent item)
        {
            JsonWriter payload = new JsonWriter();
            payload.String("idempotency_id", item.Id);
            payload.Number("run_id", item.RunId);
            payload.String("occurred_at", item.OccurredAt);
            payload.Number("duration_seconds", item.DurationSeconds);
            // duration_approx is always sent, whether true or false.
            payload.Bool("duration_approx", item.DurationApprox);
            payload.String("cause_raw", item.CauseRaw);
            payload.String("cause_display", item.CauseDisplay);
            payload.String("cause_category", item.CauseCategory);
            payload.String("biome", item.Biome);
            payload.String("source", "mod");
            payload.String("game_version", item.GameVersion);
            payload.String("mod_version", item.ModVersion);
            return await Send(HttpMethod.Post, "/api/v1/ingest/death", payload.Object(), true);
        }

        public async Task<HttpReply> PostBossKill(QueuedEvent item)
        {
            JsonWriter payload = new JsonWriter();
            payload.String("idempotency_id", item.Id);
            payload.Number("run_id", item.RunId);
            payload.String("boss_name", item.BossName);
            payload.String("occurred_at", item.OccurredAt);
            payload.Number("offset_seconds", item.OffsetSeconds);
            payload.String("source", "mod");
            payload.String("game_version", item.GameVersion);
            payload.String("mod_version", item.ModVersion);
            return await Send(HttpMethod.Post, "/api/v1/ingest/boss_kill", payload.Object(), true);
        }

        /// <summary>
        /// The started_at the hub holds for an active run, read from its public
        /// list, or null when the run cannot be found.
        /// </summary>
        public async Task<string> FetchStartedAt(string slug, int runId)
        {
            // Sent without the Authorization header, with the slug escaped for the path, and
            // asking only for active runs.
            HttpReply reply = await Send(HttpMethod.Get, "/api/v1/streamers/" + Uri.EscapeDataString(slug) + "/runs?outcome=active", null, false);
            if (reply.NetworkError || reply.Status != 200) return null;
            // The null-conditional chain gives null for an unparsable body, a missing runs member,
            // or a runs member that is not an array.
            List<JsonValue> runs = JsonValue.Parse(reply.Body)?.Get("runs")?.Array;
            if (runs == null) return null;
            foreach (JsonValue run in runs)
                if (run.Int("id") == runId) return run.Str("started_at");
            return null;
        }

        /// <summary>
        /// Any HTTP status, including 4xx and 5xx, returns normally. Only the two caught exception
        /// types become a network error, and any other exception propagates to the caller.
        /// </summary>
        private async Task<HttpReply> Send(HttpMethod method, string path, string payload, bool authorized)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(method, _baseUrl + path))
                {
                    // TryAddWithoutValidation adds the header value without parsing it as a typed
                    // header.
                    if (authorized) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _ingestKey);
                    // GET calls pass a null payload, so their requests carry no content.
                    if (payload != null) request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = await _http.SendAsync(request))
                    {
                        // The body is read fully before the response is disposed at the end of the
                        // using block.
                        string body = await response.Content.ReadAsStringAsync();
                        return new HttpReply { Status = (int)response.StatusCode, Body = body };
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // DNS failure, refused connection, TLS failure, or a timeout:
                // reported as a network error, which the classifier treats as
                // retryable.
                return new HttpReply { NetworkError = true, Body = ex.GetType().Name };
            }
        }

        /// <summary>
        /// Returns null when the body does not parse, the field is missing, or the field is not a
        /// number.
        /// </summary>
        public static int? ReadInt(string json, string name) => JsonValue.Parse(json)?.Int(name);

        public static string ReadString(string json, string name) => JsonValue.Parse(json)?.Str(name);
    }
}
