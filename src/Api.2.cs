/*
 * Wraps the launcher's JSON HTTP endpoints as static async calls for login, profile, server list,
 * play, socials, news and logout. Every public method goes through Request, which builds an
 * HttpWebRequest against Config.ApiUrl, adds a bearer token and a JSON body when given, and
 * returns the top-level JSON object as a dictionary. The callers pick fields out of that
 * dictionary by key, so a missing key throws KeyNotFoundException. Login returns the token string
 * that Me, Play and Logout later send, and transport or HTTP errors surface as ApiException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ElvaNix.Launcher
{
    /// <summary>Клиент HTTP API (JSON через встроенный JavaScriptSerializer).</summary>
    internal static class Api
    {
        /// <summary>
        /// One shared serializer handles both outgoing bodies and responses; JSON objects
        /// deserialize to Dictionary&lt;string, object&gt;, which is why every reader casts to that
        /// type.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static async Task<KeyValuePair<string, Profile>> Login(string nick, string password)
        {
            var r = await Request("POST", "/api/launcher/login", null, new Dictionary<string, object>
            {
                { "nick", nick },
                { "password", password }
            });
            // The token sits at the top level beside the nested "profile" object; a JSON null
            // token gives a null string, while a non-string value throws InvalidCastException.
            return new KeyValuePair<string, Profile>((string)r["token"], ParseProfile(r));
        }

        public static async Task<Profile> Me(string token)
        {
            var r = await Request("GET", "/api/launcher/me", token, null);
            return ParseProfile(r);
        }

        public static async Task<List<ServerInfo>> Servers()
        {
            var r = await Request("GET", "/api/launcher/servers", null, null);
            var list = new List<ServerInfo>();
            // A missing "servers" key throws from the indexer, but a null value yields an empty
            // list, and any element that is not a JSON object is skipped.
            var arr = r["servers"] as IEnumerable;
            if (arr != null) foreach (var o in arr)
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                // Convert treats a JSON null as a default, so a null "port" becomes 0, a null
                // "online" becomes false and a null "name" becomes an empty string rather than
                // throwing.
                list.Add(new ServerInfo
                {
                    Id = Convert.ToInt32(m["id"]),
                    Name = Convert.ToString(m["name"]),
                    Ip = Convert.ToString(m["ip"]),
                    Port = Convert.ToInt32(m["port"]),
                    Status = Convert.ToString(m["status"]),
                    Online = Convert.ToBoolean(m["online"]),
                    Players = Convert.ToInt32(m["players"]),
                    MaxPlayers = Convert.ToInt32(m["max_players"])
                });
            }
            return list;
        }

        public static async Task<PlayInfo> Play(string token, int serverId)
        {
            var r = await Request("POST", "/api/launcher/play", token, new Dictionary<string, object>
            {
                { "server_id", serverId }
            });
            return new PlayInfo
            {
                Nick = (string)r["nick"],
                ServerIp = (string)r["server_ip"],
                ServerPort = Convert.ToInt32(r["server_port"])
            };
        }

        public static async Task<List<KeyValuePair<string, string>>> Socials()
        {
            var r = await Request("GET", "/api/launcher/info", null, null);
            var list = new List<KeyValuePair<string, string>>();
            var arr = r["socials"] as IEnumerable;
            if (arr != null) foreach (var o in arr)
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                list.Add(new KeyValuePair<string, string>(Convert.ToString(m["name"]), Convert.ToString(m["url"])));
            }
            return list;
        }

        public static async Task<List<NewsItem>> News()
        {
            var r = await Request("GET", "/api/launcher/news", null, null);
            var list = new List<NewsItem>();
            var arr = r["news"] as IEnumerable;
            if (arr != null) foreach (var o in arr)
            {
                var m = o as Dictionary<string, object>;
                if (m == null) continue;
                list.Add(new NewsItem
                {
                    Date = Convert.ToString(m["date"]),
                    Title = Convert.ToString(m["title"]),
                    Text = Convert.ToString(m["text"])
                });
            }
            return list;
        }

        public static async Task Logout(string token)
        {
            // Every exception is swallowed, including ApiException and connection failures, so a
            // failed logout never reaches the caller.
            try { await Request("POST", "/api/launcher/logout", token, new Dictionary<string, object>()); }
            catch { }
        }

        private static Profile ParseProfile(Dictionary<string, object> data)
        {
            // Shared by Login and Me; it throws KeyNotFoundException if "profile" is absent and
            // InvalidCastException if it is not a JSON object.
            var p = (Dictionary<string, object>)data["profile"];
            return new Profile
            {
                Name = Convert.ToString(p["name"]),
                Level = Convert.ToInt32(p["level"]),
                Exp = Convert.ToInt32(p["exp"]),
                ExpNeed = Convert.ToInt32(p["exp_need"]),
                Money = Convert.ToInt64(p["money"]),
                Bank = Convert.ToInt64(p["bank"]),
                Donate = Convert.ToInt64(p["donate"]),
                VipUntil = Convert.ToInt64(p["vip_until"]),
                Admin = Convert.ToInt32(p["admin"])
            };
        }

        private static async Task<Dictionary<string, object>> Request(string method, string path, string token, Dictionary<string, object> body)
        {
            // Every path starts with "/", so trimming prevents a double slash when the configured
            // base URL ends in "/".
            var req = (HttpWebRequest)WebRequest.Create(Config.ApiUrl.TrimEnd('/') + path);
            req.Method = method;
            req.Timeout = 15000;
            req.Accept = "application/json";
            req.UserAgent = "ElvaNix-Launcher/3.0.1";
            // Only Me, Play and Logout pass a token; the other calls send no Authorization header.
            if (token != null) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;

            try
            {
                // Logout passes an empty dictionary rather than null so that a POST always sends a
                // body ("{}") with a length.
                // For a POST GetRequestStreamAsync makes the connection, so it stays inside this try
                // and a refused connection is reported as one too.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
                    req.ContentType = "application/json";
                    req.ContentLength = data.Length;
                    using (var stream = await req.GetRequestStreamAsync())
                        await stream.WriteAsync(data, 0, data.Length);
                }

                // Error statuses such as 401 or 500 make GetResponseAsync throw WebException, so
                // only successful responses are parsed here.
                using (var resp = (HttpWebResponse)await req.GetResponseAsync())
                    return Parse(resp);
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                // A missing response means the request never got an HTTP reply (for example DNS
                // failure, a refused connection or a timeout), and this case always passes false
                // as the second argument.
                if (resp == null) throw new ApiException("Нет связи с сервером ElvaNix. Проверьте интернет.", false);
                Dictionary<string, object> err = null;
                // The error body may be empty or not JSON. A parse failure is ignored so the
                // status-code message is used instead; for example, a 502 with an HTML page
                // produces the text ending in "(502)".
                try { err = Parse(resp); } catch { }
                string message = (err != null && err.ContainsKey("error")) ? Convert.ToString(err["error"]) : "Ошибка сервера (" + (int)resp.StatusCode + ")";
                // Only a 401 status sets the second argument to true, so callers can tell a
                // rejected token from other failures.
                throw new ApiException(message, resp.StatusCode == HttpStatusCode.Unauthorized);
            }
        }

        private static Dictionary<string, object> Parse(HttpWebResponse resp)
        {
            // The body is always decoded as UTF-8, whatever charset the response declares.
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                var json = reader.ReadToEnd();
                // The top-level JSON must be an object; an array or a scalar makes this cast throw
                // InvalidCastException.
                return (Dictionary<string, object>)Json.DeserializeObject(json);
            }
        }
    }
}
