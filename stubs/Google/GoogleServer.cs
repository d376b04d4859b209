// Stand-in for Google's sign-in (OAuth authorize and token endpoints) and the Drive v3 calls that
// Dayledge's GoogleDrive makes on the appDataFolder: an HttpListener on 127.0.0.1 at a free port,
// holding its codes, tokens and files in memory. Only those calls are answered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace GoogleStandIn
{
    public sealed class GoogleServer : IDisposable
    {
        private sealed class Grant { public string Challenge, Redirect, ClientId, Scope; }
        private sealed class StoredFile { public string Id, Name; public byte[] Content; }

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>(), accessTokens = new HashSet<string>();
        private readonly List<StoredFile> files = new List<StoredFile>();

        public string Url { get; }
        public string AccountId = "account-1", Email = "user@example.com";
        // When set, the authorize page answers as if the user declined consent.
        public bool RefuseConsent;
        // When set, every upload call answers 503.
        public bool FailUploads;
        public int PageSize = 100;
        public int Refreshes, Unauthorized;

        public GoogleServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        public void Dispose() => listener.Close();

        // Makes every access token handed out so far invalid, as when they expire.
        public void ExpireAccessTokens() { lock (gate) accessTokens.Clear(); }
        public void RevokeRefreshTokens() { lock (gate) refreshTokens.Clear(); }

        public void PutFile(string name, byte[] content)
        {
            lock (gate)
            {
                StoredFile file = files.FirstOrDefault(f => f.Name == name);
                // A name that is already stored has its content overwritten under the same id,
                // whereas Google Drive would add a second file with that name.
                if (file == null) files.Add(file = new StoredFile { Id = "file-" + (files.Count + 1), Name = name });
                file.Content = content;
            }
        }

        public string[] FileNames() { lock (gate) return files.Select(f => f.Name).ToArray(); }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(Serve, null); }
            catch (Exception) { return; }
            try
            {
                int status = 200;
                byte[] reply;
                lock (gate) reply = Answer(context.Request, context.Response, ref status);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
            }
            catch (Exception) { context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }

        private static byte[] Body(HttpListenerRequest request)
        {
            using var memory = new System.IO.MemoryStream();
            request.InputStream.CopyTo(memory);
            return memory.ToArray();
        }

        private static byte[] JsonReply(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

        private static string Random() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response, ref int status)
        {
            string path = request.Url.AbsolutePath;
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            if (path == "/auth") return Authorize(query, response, ref status);
            if (path == "/token") return Token(HttpUtility.ParseQueryString(Encoding.ASCII.GetString(Body(request))), ref status);
            string bearer = request.Headers["Authorization"];
            // Access tokens stay valid until ExpireAccessTokens runs, whatever expires_in says;
            // Google's tokens lapse after that time.
            if (bearer == null || !bearer.StartsWith("Bearer ") || !accessTokens.Contains(bearer.Substring(7)))
            {
                Unauthorized++;
                status = 401;
                return JsonReply(new { error = new { code = 401 } });
            }
            if (FailUploads && path.StartsWith("/upload/"))
            {
                status = 503;
                return JsonReply(new { error = new { code = 503 } });
            }
            if (request.HttpMethod == "GET" && path == "/drive/v3/about")
                return JsonReply(new { user = new { permissionId = AccountId, emailAddress = Email } });
            if (request.HttpMethod == "GET" && path == "/drive/v3/files" && query["spaces"] == "appDataFolder")
            {
                int start = int.Parse(query["pageToken"] ?? "0");
                int size = Math.Min(PageSize, int.Parse(query["pageSize"] ?? "100"));
                // The q and fields parameters are ignored and md5Checksum is always sent, whereas
                // Drive v3 returns md5Checksum only when fields asks for it.
                var page = files.Skip(start).Take(size).Select(f => new { id = f.Id, name = f.Name, md5Checksum = Md5(f.Content) }).ToList();
                return JsonReply(start + size < files.Count
                    ? new { files = page, nextPageToken = (start + size).ToString() }
                    : (object)new { files = page });
            }
            StoredFile file = files.FirstOrDefault(f => path.EndsWith("/files/" + f.Id));
            if (request.HttpMethod == "GET" && file != null && query["alt"] == "media") return file.Content;
            if (request.HttpMethod == "PATCH" && file != null && path.StartsWith("/upload/") && query["uploadType"] == "media")
            {
                file.Content = Body(request);
                return JsonReply(new { id = file.Id });
            }
            if (request.HttpMethod == "POST" && path == "/upload/drive/v3/files" && query["uploadType"] == "multipart")
                return Create(request, ref status);
            status = 404;
            return JsonReply(new { error = new { code = 404 } });
        }

        private byte[] Authorize(System.Collections.Specialized.NameValueCollection query, HttpListenerResponse response, ref int status)
        {
            string redirect = query["redirect_uri"];
            // No consent page is shown and the redirect comes at once; client_id and scope are not
            // checked here.
            string answer = RefuseConsent ? "error=access_denied" : "code=" + NewCode(query);
            status = 302;
            response.RedirectLocation = redirect + "?" + answer + "&state=" + Uri.EscapeDataString(query["state"] ?? "");
            return Array.Empty<byte>();
        }

        private string NewCode(System.Collections.Specialized.NameValueCollection query)
        {
            // Only S256 is accepted, while Google also accepts the plain method.
            if (query["code_challenge_method"] != "S256") throw new InvalidOperationException("S256 only");
            string code = Random();
            codes[code] = new Grant { Challenge = query["code_challenge"], Redirect = query["redirect_uri"], ClientId = query["client_id"], Scope = query["scope"] };
            return code;
        }

        private byte[] Token(System.Collections.Specialized.NameValueCollection form, ref int status)
        {
            string access = Random();
            if (form["grant_type"] == "authorization_code" && form["code"] != null && codes.TryGetValue(form["code"], out Grant grant))
            {
                // Codes stay usable until redeemed, without the time limit Google puts on them.
                codes.Remove(form["code"]);
                string challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? "")))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (challenge == grant.Challenge && form["redirect_uri"] == grant.Redirect && form["client_id"] == grant.ClientId)
                {
                    string refresh = Random();
                    refreshTokens.Add(refresh);
                    accessTokens.Add(access);
                    return JsonReply(new { access_token = access, expires_in = 3600, refresh_token = refresh, scope = grant.Scope, token_type = "Bearer" });
                }
            }
            // A refresh needs only a known refresh token; unlike Google, client_id and
            // client_secret are not checked.
            if (form["grant_type"] == "refresh_token" && form["refresh_token"] != null && refreshTokens.Contains(form["refresh_token"]))
            {
                Refreshes++;
                accessTokens.Add(access);
                return JsonReply(new { access_token = access, expires_in = 3600, token_type = "Bearer" });
            }
            status = 400;
            return JsonReply(new { error = "invalid_grant" });
        }

        // multipart/related: the metadata part (JSON with the name), then the content part.
        private byte[] Create(HttpListenerRequest request, ref int status)
        {
            string boundary = request.ContentType.Split("boundary=")[1];
            string body = Encoding.Latin1.GetString(Body(request));
            string[] parts = body.Split("--" + boundary).Skip(1).Where(p => !p.StartsWith("--")).ToArray();
            // Each part is headers, a blank line, then the content, ended by the CRLF before the next boundary.
            string Content(string part) => part.Substring(part.IndexOf("\r\n\r\n") + 4)[..^2];
            if (parts.Length != 2) { status = 400; return JsonReply(new { error = new { code = 400 } }); }
            using JsonDocument meta = JsonDocument.Parse(Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(Content(parts[0]))));
            string name = meta.RootElement.GetProperty("name").GetString();
            PutFile(name, Encoding.Latin1.GetBytes(Content(parts[1])));
            return JsonReply(new { id = files.First(f => f.Name == name).Id });
        }

        private static string Md5(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
    }
}
