// Stand-in for the outside web-server library (Privobex.Web.Server): URL reservations kept in a file, and an HttpListener serving a folder's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.BuildMaster.Configuration;
using Privobex.Diagnostics;

namespace Privobex.Web.Server
{
    /// <summary>
    /// An account a URL is reserved for. The name is "user" or "DOMAIN\user"; it resolves when the user part is an
    /// account of this machine (/etc/passwd) or the name is one of the well-known Windows service accounts
    /// (SYSTEM, LOCAL SERVICE, NETWORK SERVICE, Everyone, LocalSystem). Anything else throws.
    /// </summary>
    public sealed class UrlReservationAccount
    {
        private static readonly string[] WellKnown = { "NT AUTHORITY\\SYSTEM", "NT AUTHORITY\\LOCAL SERVICE", "NT AUTHORITY\\NETWORK SERVICE", "Everyone", "LocalSystem" };

        public UrlReservationAccount(string userName)
        {
            var name = (userName ?? "").Trim();
            var wellKnown = WellKnown.FirstOrDefault(w => string.Equals(w, name, StringComparison.OrdinalIgnoreCase));
            if (wellKnown != null)
            {
                this.Name = wellKnown;
                return;
            }

            var user = name.Substring(name.LastIndexOf('\\') + 1);
            if (user.Length == 0 || !LocalUsers().Contains(user))
                throw new IdentityNotMappedException("The account \"" + userName + "\" could not be translated to a user of this machine.");
            this.Name = name;
        }

        private UrlReservationAccount(string name, bool stored) => this.Name = name;

        public string Name { get; }

        internal static UrlReservationAccount FromRecord(string name) => new UrlReservationAccount(name, true);

        private static HashSet<string> LocalUsers()
        {
            const string passwd = "/etc/passwd";
            return File.Exists(passwd)
                ? new HashSet<string>(File.ReadAllLines(passwd).Where(l => !l.StartsWith("#")).Select(l => l.Split(':')[0]).Where(u => u.Length > 0))
                : new HashSet<string>();
        }

        public override string ToString() => this.Name;
    }

    public sealed class UrlReservation
    {
        public UrlReservation(string url, UrlReservationAccount[] accounts)
        {
            this.Url = url;
            this.Accounts = accounts ?? new UrlReservationAccount[0];
        }

        public string Url { get; }
        public UrlReservationAccount[] Accounts { get; }

        public override string ToString() => this.Url + " (" + string.Join(", ", this.Accounts.Select(a => a.Name)) + ")";
    }

    /// <summary>
    /// The URL reservation table: the JSON file urlacl.json under the base working directory, a list of
    /// {"Url": "http://+:8622/", "Accounts": ["NT AUTHORITY\\NETWORK SERVICE"]}. A URL must be a valid prefix
    /// (http or https, host or + or *, port, path ending in "/") and is matched case-insensitively.
    /// </summary>
    public static class HttpApi
    {
        private static readonly object FileLock = new object();

        internal static string RecordPath => Path.Combine(CoreConfig.BaseWorkingDirectory, "urlacl.json");

        public static IEnumerable<UrlReservation> GetAllReservations()
        {
            lock (FileLock)
                return Load().Select(r => new UrlReservation(r.Url, r.Accounts.Select(UrlReservationAccount.FromRecord).ToArray())).ToList();
        }

        public static void ReserveUrl(UrlReservation reservation)
        {
            WebServerConfiguration.WebServerPrefix.Parse(reservation.Url, requireTrailingSlash: true);
            lock (FileLock)
            {
                var records = Load();
                if (records.Any(r => string.Equals(r.Url, reservation.Url, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("A reservation for " + reservation.Url + " already exists.");
                records.Add(new Record { Url = reservation.Url, Accounts = reservation.Accounts.Select(a => a.Name).ToList() });
                Save(records);
            }
        }

        public static void DeleteReservation(string url)
        {
            lock (FileLock)
            {
                var records = Load();
                if (records.RemoveAll(r => string.Equals(r.Url, url, StringComparison.OrdinalIgnoreCase)) == 0)
                    throw new InvalidOperationException("No reservation exists for " + url + ".");
                Save(records);
            }
        }

        private static List<Record> Load()
        {
            var path = RecordPath;
            return File.Exists(path) ? JsonConvert.DeserializeObject<List<Record>>(File.ReadAllText(path)) ?? new List<Record>() : new List<Record>();
        }

        private static void Save(List<Record> records)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RecordPath));
            File.WriteAllText(RecordPath, JsonConvert.SerializeObject(records, Formatting.Indented));
        }

        private sealed class Record
        {
            public string Url { get; set; }
            public List<string> Accounts { get; set; } = new List<string>();
        }
    }

    public sealed class WebServerConfiguration
    {
        public string VirtualPath { get; set; } = "/";
        public string PhysicalPath { get; set; }
        /// <summary>Whether error responses carry a generated HTML page (otherwise the status code alone).</summary>
        public bool UseDefaultPages { get; set; }
        /// <summary>Informational here: the listener sets the WWW-Authenticate header of its scheme itself.</summary>
        public bool AllowSetHeaderWwwAuthenticate { get; set; }
        public AuthenticationSchemeSelector AuthenticationSchemeSelectorDelegate { get; set; }
        public ICollection<WebServerPrefix> Prefixes { get; } = new List<WebServerPrefix>();

        /// <summary>A listening prefix such as "http://*:8622/" ("+" and "*" mean every host name).</summary>
        public sealed class WebServerPrefix
        {
            private WebServerPrefix(string scheme, string host, int port, string path)
            {
                this.Scheme = scheme;
                this.Host = host;
                this.Port = port;
                this.Path = path;
            }

            public string Scheme { get; }
            public string Host { get; }
            public int Port { get; }
            public string Path { get; }

            /// <summary>Parses a prefix; a missing trailing slash is added. Throws <see cref="FormatException"/> when invalid.</summary>
            public static WebServerPrefix Parse(string prefix) => Parse(prefix, false);

            internal static WebServerPrefix Parse(string prefix, bool requireTrailingSlash)
            {
                var text = (prefix ?? "").Trim();
                var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
                var scheme = schemeEnd < 0 ? "" : text.Substring(0, schemeEnd).ToLowerInvariant();
                if (scheme != "http" && scheme != "https")
                    throw new FormatException("\"" + prefix + "\" is not a valid URL prefix: it must start with http:// or https://.");
                var rest = text.Substring(schemeEnd + 3);
                var slash = rest.IndexOf('/');
                var authority = slash < 0 ? rest : rest.Substring(0, slash);
                var path = slash < 0 ? "" : rest.Substring(slash);
                if (!path.EndsWith("/"))
                {
                    if (requireTrailingSlash)
                        throw new FormatException("\"" + prefix + "\" is not a valid URL prefix: it must end with \"/\".");
                    path += "/";
                }
                var colon = authority.LastIndexOf(':');
                var host = colon < 0 ? authority : authority.Substring(0, colon);
                int port = scheme == "https" ? 443 : 80;
                if (colon >= 0 && (!int.TryParse(authority.Substring(colon + 1), out port) || port < 1 || port > 65535))
                    throw new FormatException("\"" + prefix + "\" is not a valid URL prefix: the port is invalid.");
                if (host.Length == 0 || (host != "+" && host != "*" && Uri.CheckHostName(host) == UriHostNameType.Unknown))
                    throw new FormatException("\"" + prefix + "\" is not a valid URL prefix: the host is invalid.");
                return new WebServerPrefix(scheme, host, port, path);
            }

            public override string ToString() => $"{this.Scheme}://{this.Host}:{this.Port}{this.Path}";
        }
    }

    /// <summary>Serves the files under the configured physical path on the configured prefixes (Web.config is never served).</summary>
    public sealed class IntegratedServer : IDisposable
    {
        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html; charset=utf-8",
            [".htm"] = "text/html; charset=utf-8",
            [".css"] = "text/css",
            [".js"] = "application/javascript",
            [".json"] = "application/json",
            [".txt"] = "text/plain; charset=utf-8",
            [".png"] = "image/png",
            [".jpg"] = "image/jpeg",
            [".gif"] = "image/gif",
            [".svg"] = "image/svg+xml",
            [".ico"] = "image/x-icon"
        };
        private static readonly string[] DefaultDocuments = { "index.html", "index.htm", "default.htm" };
        private readonly WebServerConfiguration config;
        private readonly string root;
        private HttpListener listener;

        private IntegratedServer(WebServerConfiguration config)
        {
            this.config = config;
            this.root = Path.GetFullPath(config.PhysicalPath);
        }

        public static IntegratedServer Create(WebServerConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrEmpty(config.PhysicalPath) || !Directory.Exists(config.PhysicalPath))
                throw new DirectoryNotFoundException("The web application folder \"" + config.PhysicalPath + "\" does not exist.");
            return new IntegratedServer(config);
        }

        public void Start()
        {
            if (this.listener != null)
                return;
            var listener = new HttpListener();
            var virtualPath = "/" + (this.config.VirtualPath ?? "").Trim('/');
            foreach (var prefix in this.config.Prefixes)
                listener.Prefixes.Add($"{prefix.Scheme}://{prefix.Host}:{prefix.Port}{prefix.Path.TrimEnd('/')}{virtualPath.TrimEnd('/')}/");
            if (this.config.AuthenticationSchemeSelectorDelegate != null)
                listener.AuthenticationSchemeSelectorDelegate = this.config.AuthenticationSchemeSelectorDelegate;
            listener.Start();
            this.listener = listener;
            Logger.Information("Web server listening on " + string.Join(", ", listener.Prefixes) + " serving " + this.root);
            Task.Run(() => this.AcceptLoopAsync(listener));
        }

        public void Stop()
        {
            var listener = this.listener;
            this.listener = null;
            if (listener != null && listener.IsListening)
                listener.Stop();
        }

        public void Dispose()
        {
            this.Stop();
        }

        private async Task AcceptLoopAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Web server accept error: " + ex.Message);
                    continue;
                }
                _ = Task.Run(() => this.Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = context.Request;
                if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
                {
                    this.Error(response, 405, "Method Not Allowed");
                    return;
                }

                var file = this.MapPath(request.Url.AbsolutePath);
                if (file == null)
                {
                    this.Error(response, 404, "Not Found");
                    return;
                }

                response.StatusCode = 200;
                response.ContentType = ContentTypes.TryGetValue(Path.GetExtension(file), out var type) ? type : "application/octet-stream";
                var bytes = File.ReadAllBytes(file);
                response.ContentLength64 = bytes.Length;
                if (request.HttpMethod == "GET")
                    response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Logger.Warning("Web server error serving " + context.Request.Url + ": " + ex.Message);
                try
                {
                    this.Error(response, 500, "Internal Server Error");
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>Maps a URL path to a file under the root (a folder to its default document), or null.</summary>
        private string MapPath(string urlPath)
        {
            var relative = Uri.UnescapeDataString(urlPath);
            var virtualPath = "/" + (this.config.VirtualPath ?? "").Trim('/');
            if (virtualPath.Length > 1)
            {
                if (!relative.StartsWith(virtualPath, StringComparison.OrdinalIgnoreCase))
                    return null;
                relative = relative.Substring(virtualPath.Length);
            }
            var full = Path.GetFullPath(Path.Combine(this.root, relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(this.root, StringComparison.Ordinal))
                return null;
            if (Directory.Exists(full))
                full = DefaultDocuments.Select(d => Path.Combine(full, d)).FirstOrDefault(File.Exists);
            if (full == null || !File.Exists(full) || string.Equals(Path.GetFileName(full), "Web.config", StringComparison.OrdinalIgnoreCase))
                return null;
            return full;
        }

        private void Error(HttpListenerResponse response, int status, string text)
        {
            response.StatusCode = status;
            if (!this.config.UseDefaultPages)
                return;
            var body = System.Text.Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><title>{status} {text}</title></head><body><h1>{status} {text}</h1></body></html>");
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}

namespace Privobex.BuildMaster.Web
{
    /// <summary>Chooses the authentication of a web request.</summary>
    public static class IntegratedServerAuthenticator
    {
        /// <summary>
        /// Anonymous, unless integrated authentication is enabled in the settings: then Basic (the listener here has
        /// no Windows-integrated scheme), so the request carries the user's name.
        /// </summary>
        public static AuthenticationSchemes BuildMasterAuthenticationSchemeSelector(HttpListenerRequest request)
        {
            bool integrated;
            try
            {
                integrated = BuildMasterConfig.Web.IntegratedAuthenticationEnabled;
            }
            catch (Exception)
            {
                integrated = false;
            }
            return integrated ? AuthenticationSchemes.Basic : AuthenticationSchemes.Anonymous;
        }
    }
}
