/*
 * Signs a user in to Google and syncs local entries through per-PC JSON files in Drive's app data
 * folder. SignIn listens on a loopback port, opens the browser, catches the redirect in
 * WaitForCode and trades the code for tokens; the refresh token it returns is what the constructor
 * later takes. Every Drive request goes through Call, which fetches or renews the access token
 * held on the instance and retries once after a 401. Sync merges local entries and saved state
 * with every PC's downloaded records, uploads this PC's file, and only then writes entries and
 * state. A cache keyed by Drive file id and MD5 checksum lets later syncs on the same instance
 * skip downloading unchanged files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// Google Drive のアプリ専用フォルダー（appDataFolder）に、PC ごとの同期ファイル daybook-sync-PC名.json を置いて出し入れする。
// ログインは、既定のブラウザーから http://127.0.0.1:(空いているポート)/ へ戻す「ループバック + PKCE」で行う。
internal sealed class GoogleDrive
{
    /// <summary>
    /// Requested in the authorization URL and then required among the scopes the token reply
    /// reports as granted.
    /// </summary>
    internal const string Scope = "https://www.googleapis.com/auth/drive.appdata";
    /// <summary>
    /// List keeps only files whose names start with this, and Name builds this PC's file name from
    /// it.
    /// </summary>
    private const string Prefix = "daybook-sync-";

    /// <summary>
    /// These are static fields rather than constants, so they can be reassigned. Each request URL
    /// is built from them at call time.
    /// </summary>
    internal static string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    internal static string TokenUrl = "https://oauth2.googleapis.com/token";
    internal static string ApiUrl = "https://www.googleapis.com";

    /// <summary>
    /// Receives the complete authorization URL. Because it is a replaceable delegate, SignIn never
    /// opens a browser directly.
    /// </summary>
    internal static Action<string> OpenBrowser = (url => Process.Start(url));

    // Drive 上のファイル名に使う、この PC の名前。
    internal static string Device = Environment.MachineName;

    // Google への接続に TLS 1.2 を使えるようにする。
    static GoogleDrive()
    {
        // The |= adds TLS 1.2 without removing protocols already enabled. It runs once, before the
        // type is first used.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Supplies the Id and Secret sent with every token request, both for the code exchange and for
    /// refreshes.
    /// </summary>
    private readonly GoogleClient client;
    /// <summary>
    /// Keyed by Drive file id. Each value pairs the MD5 checksum Drive reported with the parsed
    /// content that matched it.
    /// </summary>
    private readonly Dictionary<string, KeyValuePair<string, SyncFile>> cache =
        new Dictionary<string, KeyValuePair<string, SyncFile>>();
    /// <summary>
    /// Null on an instance created by SignInAsync until SignIn stores the one Google returns. Call
    /// uses it to obtain access tokens.
    /// </summary>
    private string refreshToken;
    private string accessToken;
    /// <summary>
    /// A UTC time set one minute before the access token really runs out.
    /// </summary>
    private DateTime expires;

    /// <summary>
    /// Makes no network call. Because accessToken starts null, the first Call fetches a fresh
    /// access token with the refresh token.
    /// </summary>
    public GoogleDrive(GoogleClient client, string refreshToken)
    {
        this.client = client;
        this.refreshToken = refreshToken;
    }

    // 埋め込み資源 google-client.json を読む。資源がない場合と、解析できない場合や値がそろっていない場合は null を返す。
    public static GoogleClient LoadClient()
    {
        using (Stream resource = typeof(GoogleDrive).Assembly.GetManifestResourceStream("google-client.json"))
        {
            if (resource == null) return null;
            try
            {
                GoogleClientFile json;
                using (StreamReader reader = new StreamReader(resource))
                    json = Json.Read<GoogleClientFile>(Encoding.UTF8.GetBytes(reader.ReadToEnd()));
                return json == null || json.Installed == null || string.IsNullOrEmpty(json.Installed.Id)
                    ? null : json.Installed;
            }
            catch (SerializationException) { return null; }
        }
    }

    // ブラウザーでのログインを UI のスレッドの外で待つ。
    public static Task<GoogleLogin> SignInAsync(GoogleClient client, CancellationToken cancel)
    {
        // Uses a throwaway instance with no refresh token. The result travels back inside
        // GoogleLogin rather than staying on an instance.
        return Task.Run(() => new GoogleDrive(client, null).SignIn(cancel));
    }

    // UI のスレッドの外で、同じデータフォルダーの予定と To Do を Drive 上の全 PC の記録と合わせる。
    public Task<SyncResult> SyncAsync(SyncStore store, CancellationToken cancel)
    {
        // Maps failures for the caller: cancellation becomes DriveCancelledException, a web
        // timeout becomes DriveTimeoutException wrapping the original, and other web errors become
        // a SyncException worded by Explain. A SyncException raised inside passes through
        // unchanged.
        return Task.Run(() =>
        {
            try { return Sync(store, cancel); }
            catch (OperationCanceledException) { throw new DriveCancelledException(); }
            catch (WebException error) when (error.Status == WebExceptionStatus.Timeout)
            {
                throw new DriveTimeoutException("Google との通信が時間内に終わりませんでした。", error);
            }
            catch (WebException error) { throw new SyncException(Explain(error), false); }
        });
    }

    private SyncResult Sync(SyncStore store, CancellationToken cancel)
    {
        EntryStore entries = new EntryStore(store.EntriesPath);
        SyncState state = store.HasState ? store.LoadState() : new SyncState();
        List<Entry> local = entries.Load();
        // Combines the records saved after the last sync with the entries now on disk. The result
        // is keyed by Guid.
        Dictionary<Guid, SyncRecord> records = SyncMerge.Detect(state.Records, local);
        cancel.ThrowIfCancellationRequested();
        // Download includes this PC's own file along with every other PC's, and the merge folds
        // all of them into the same dictionary.
        SyncMerge.Newest(records, Download());
        cancel.ThrowIfCancellationRequested();
        bool activeChanged;
        List<Entry> active = SyncMerge.Active(records, local, out activeChanged);
        // This merged list is both what is uploaded and what is later saved as state, so the two
        // stay identical.
        state.Records = records.Values.ToList();
        // Nothing is written here until the upload has gone through, so a failed sync leaves
        // entries.json and the state as they were and the next sync merges from the same point.
        bool uploaded = Upload(Device, Json.Write(new SyncFile { Version = 1, Records = state.Records }));
        // entries.json is rewritten only when the active list changed, but the state is saved
        // after every successful upload.
        if (activeChanged) entries.Save(active);
        store.SaveState(state);
        return new SyncResult { ActiveChanged = activeChanged, HistoryUploaded = uploaded };
    }

    // URL に載せるので、'=' を外した URL セーフな Base64 で書く。
    private static string UrlSafe(byte[] bytes)
    {
        // Example: a Base64 text "ab+/==" becomes "ab+/" after trimming and "ab-_" after
        // replacing. With 32 input bytes the result is always 43 characters.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string RandomText()
    {
        // The 32 random bytes come from the cryptographic generator, so state and verifier cannot
        // be predicted.
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            random.GetBytes(bytes);
        return UrlSafe(bytes);
    }

    // 値が null の組は欄ごと抜く。
    private static byte[] Form(params string[] pairs)
    {
        // Arguments alternate name, value, name, value. Only values are escaped, so Form("a", "x
        // y", "b", null) yields "a=x%20y".
        List<string> fields = new List<string>();
        for (int i = 0; i < pairs.Length; i += 2)
            if (pairs[i + 1] != null)
                fields.Add(pairs[i] + "=" + Uri.EscapeDataString(pairs[i + 1]));
        return Encoding.ASCII.GetBytes(string.Join("&", fields));
    }

    // ブラウザーでログインし、GoogleLogin を返す。キャンセルでも期限切れでも例外になる。
    public GoogleLogin SignIn(CancellationToken cancel)
    {
        // state is echoed back in the redirect and lets WaitForCode tell the real callback from
        // any other request to the port.
        string state = RandomText();
        // The verifier stays on this machine until the token request. Only its SHA-256 hash, in
        // the same URL-safe form, goes to the browser as the S256 challenge.
        string verifier = RandomText();
        string challenge;
        using (SHA256 sha = SHA256.Create())
            challenge = UrlSafe(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

        // Port 0 lets the system choose a free port. The listener is started before the browser
        // opens, so the redirect cannot arrive before anything is listening.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The finally stops the listener whether login succeeds or throws, and it is stopped
        // before the account lookup below.
        try
        {
            // The same callback is sent again as redirect_uri in the token request, where it has
            // to match the one used here.
            string callback = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            // offline access together with the consent prompt asks Google to issue a refresh token
            // even when this account has already approved the app.
            OpenBrowser(AuthUrl + "?" + Encoding.ASCII.GetString(Form(
                "client_id", client.Id,
                "redirect_uri", callback,
                "response_type", "code",
                "scope", Scope,
                "state", state,
                "code_challenge", challenge,
                "code_challenge_method", "S256",
                "access_type", "offline",
                "prompt", "select_account consent")));
            string code = WaitForCode(listener, state, cancel);
            TokenReply token = Token(Form(
                "client_id", client.Id, "client_secret", client.Secret, "code", code,
                "code_verifier", verifier, "grant_type", "authorization_code", "redirect_uri", callback));
            // データ保存のスコープが許可されたかを確かめる。
            if (token.Scope == null || !token.Scope.Split(' ').Contains(Scope))
                throw new SyncException("Google の画面で、Dayledge のデータ保存が許可されませんでした。もう一度連携し、許可を選んでください。", false);
            if (string.IsNullOrEmpty(token.RefreshToken))
                throw new SyncException("Google からログイン情報を受け取れませんでした。もう一度お試しください。", false);
            // Both tokens are kept on the instance, so the account lookup below uses the new
            // access token without another token request.
            refreshToken = token.RefreshToken;
            SetAccess(token);
        }
        finally { listener.Stop(); }

        // The account id fetched here becomes AccountId. The fields parameter limits the reply to
        // the two user values.
        AboutReply about = Json.Read<AboutReply>(Call("GET",
            "/drive/v3/about?fields=user(permissionId,emailAddress)", null, null));
        if (about == null || about.User == null || string.IsNullOrEmpty(about.User.Id))
            throw new SyncException("Google アカウントを確認できませんでした。", false);
        return new GoogleLogin
        {
            RefreshToken = refreshToken,
            AccountId = about.User.Id,
            Email = about.User.Email
        };
    }

    /// <summary>
    /// Builds a self-contained page that loads no external resources, which fits the
    /// Content-Security-Policy sent with it. allowed picks the done or stop style, a check or a
    /// cross mark, and the message.
    /// </summary>
    internal static string LoginPage(bool allowed)
    {
        return
"<!doctype html>\n" +
"<html lang='ja'>\n" +
"<meta charset='utf-8'>\n" +
"<meta name='viewport' content='width=device-width, initial-scale=1'>\n" +
"<title>Dayledge</title>\n" +
"<style>\n" +
":root { --desk: #cfe0fa; --card: #fff; --ink: #14223c; --muted: #52617c; --line: #d5deec; --blue: #1d50b0; --stop: #8c430d; color-scheme: light }\n" +
"@media (prefers-color-scheme: dark) {\n" +
"  :root { --desk: #1b2d4f; --card: #1a202b; --ink: #eef2f9; --muted: #a9b5c9; --line: #303a4b; --blue: #9dc1fb; --stop: #ffbd78; color-scheme: dark }\n" +
"}\n" +
"* { box-sizing: border-box }\n" +
"body { margin: 0; min-height: 100vh; display: grid; place-items: center; padding: 24px; background: var(--desk); color: var(--ink);\n" +
"  font: 16px/1.8 'Segoe UI', 'Yu Gothic UI', Meiryo, sans-serif }\n" +
"main { width: 100%; max-width: 460px; background: var(--card); border-radius: 18px; padding: 44px 36px 36px; text-align: center;\n" +
"  box-shadow: 0 24px 60px -24px rgb(10 30 70 / .5) }\n" +
"svg { display: block; margin: 0 auto }\n" +
"h1 { margin: 24px 0 8px; font-size: 1.55rem; line-height: 1.4 }\n" +
"p { margin: 0 } .close { margin-top: 28px; padding-top: 20px; border-top: 1px solid var(--line); color: var(--muted); font-size: .88rem }\n" +
".done h1 { color: var(--blue) } .stop h1 { color: var(--stop) }\n" +
".mark { stroke-dasharray: 60; animation: draw .5s .15s ease-out backwards }\n" +
"@keyframes draw { from { stroke-dashoffset: 60 } }\n" +
"@media (prefers-reduced-motion: reduce) { .mark { animation: none } }\n" +
"</style>\n" +
"<body>\n" +
"<main class='" + (allowed ? "done" : "stop") + "'>\n" +
"<svg width='96' height='96' viewBox='0 0 96 96' role='img' aria-label='Dayledge'>\n" +
"<defs><linearGradient id='g' x1='0' y1='0' x2='1' y2='1'><stop stop-color='#2f74e0'/><stop offset='1' stop-color='#19459c'/></linearGradient></defs>\n" +
"<rect x='2' y='2' width='92' height='92' rx='24' fill='url(#g)'/>\n" +
"<rect x='19' y='26' width='58' height='51' rx='8' fill='#f8fbff'/><path d='M19 42V34a8 8 0 0 1 8-8h42a8 8 0 0 1 8 8v8z' fill='#d0e4ff'/>\n" +
"<path d='M33 21v13M63 21v13' stroke='#f8fbff' stroke-width='7' stroke-linecap='round'/>\n" +
(allowed ? "<path class='mark' d='M36 58l9 9 16-17' " : "<path class='mark' d='M39 51l18 17M57 51L39 68' ") +
"fill='none' stroke='#1d50b0' stroke-width='7' stroke-linecap='round' stroke-linejoin='round'/>\n" +
"</svg>\n" +
(allowed ? "<h1>ログインを確認しました</h1>\n<p>Dayledge の画面に戻り、連携の確認に進んでください。</p>"
         : "<h1>連携をキャンセルしました</h1>\n<p>連携するときは、Dayledge の「Google 連携」からもう一度お試しください。</p>") +
"\n<p class='close'>このページは閉じて構いません。</p>\n" +
"</main>\n" +
"</body>\n" +
"</html>";
    }

    private static string WaitForCode(TcpListener listener, string state, CancellationToken cancel)
    {
        // The five-minute deadline is measured in UTC, so a local clock change during login cannot
        // move it.
        DateTime deadline = DateTime.UtcNow.AddMinutes(5);
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            if (DateTime.UtcNow > deadline) throw new SyncException("時間内にログインが完了しませんでした。", false);
            // Polling every 100 ms instead of blocking in AcceptTcpClient lets cancellation and
            // the deadline be checked even when no browser connects.
            if (!listener.Pending()) { Thread.Sleep(100); continue; }
            using (TcpClient client = listener.AcceptTcpClient())
            {
                // With two-second timeouts a stalled connection ends in an IOException, which the
                // catch below skips.
                client.ReceiveTimeout = client.SendTimeout = 2000;
                try
                {
                    NetworkStream stream = client.GetStream();
                    StringBuilder builder = new StringBuilder();
                    byte[] head = new byte[4096];
                    int read;
                    // Reading stops at the blank line that ends the headers, at end of stream, or
                    // once 32 KiB have arrived. Only the request line is used.
                    while (builder.Length < 32 * 1024 && builder.ToString().IndexOf("\r\n\r\n", StringComparison.Ordinal) < 0)
                    {
                        read = stream.Read(head, 0, head.Length);
                        if (read == 0) break;
                        builder.Append(Encoding.ASCII.GetString(head, 0, read));
                    }
                    // Example: "GET /?state=abc&code=xyz HTTP/1.1" splits into method, target and
                    // version; the text after '?' gives state=abc and code=xyz.
                    string line = builder.ToString().Split('\r')[0];
                    string[] first = line.Split(' ');
                    Dictionary<string, string> values = new Dictionary<string, string>();
                    int query = first.Length > 1 ? first[1].IndexOf('?') : -1;
                    if (query >= 0)
                        foreach (string pair in first[1].Substring(query + 1).Split('&'))
                        {
                            string[] pieces = pair.Split(new[] { '=' }, 2);
                            if (pieces.Length == 2)
                                values[pieces[0]] = Uri.UnescapeDataString(pieces[1].Replace('+', ' '));
                        }
                    string recorded;
                    // Any request that is not a GET carrying the expected state, such as a
                    // browser's extra request for an icon, gets a bare 404 page, and the loop
                    // keeps waiting.
                    bool correct = first[0] == "GET" && values.TryGetValue("state", out recorded) && recorded == state;
                    // A correct callback without a code, for example when the user declined, shows
                    // the cancel page and then throws below.
                    bool allowed = correct && values.ContainsKey("code");
                    byte[] page = Encoding.UTF8.GetBytes(correct ? LoginPage(allowed)
                        : "<!doctype html><meta charset=utf-8><title>Dayledge</title>");
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + (correct ? "200 OK" : "404 Not Found") +
                        "\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer" +
                        "\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'\r\nConnection: close" +
                        "\r\nContent-Length: " + page.Length + "\r\n\r\n");
                    // Write failures are ignored, so a browser that closed early does not stop the
                    // code from being returned.
                    try { stream.Write(header, 0, header.Length); stream.Write(page, 0, page.Length); }
                    catch (IOException) { }
                    if (allowed) return values["code"];
                    if (correct)
                        throw new SyncException("Google との連携がキャンセルされました。", false);
                }
                // 何も送らずに閉じる接続や受信のタイムアウトは無視して、次の接続を待つ。
                catch (IOException) { }
            }
        }
    }

    private void SetAccess(TokenReply reply)
    {
        accessToken = reply.AccessToken;
        // Example: an ExpiresIn of 3600 makes the token count as expired after 3540 seconds, so it
        // is renewed before Google would reject it.
        expires = DateTime.UtcNow.AddSeconds(reply.ExpiresIn - 60);
    }

    /// <summary>
    /// Serves both the authorization-code exchange and every refresh. It returns only replies that
    /// contain an access token.
    /// </summary>
    private static TokenReply Token(byte[] form)
    {
        try
        {
            TokenReply token = Json.Read<TokenReply>(Send("POST", TokenUrl, "application/x-www-form-urlencoded", form, null));
            if (token == null || string.IsNullOrEmpty(token.AccessToken))
                throw new SyncException("Google から正しい応答がありませんでした。", false);
            return token;
        }
        catch (WebException error)
        {
            // The reason is taken from the error field of the JSON body Google returns with a
            // failed token request.
            string reason = null;
            if (error.Response != null)
                try
                {
                    using (Stream responseStream = error.Response.GetResponseStream())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        responseStream.CopyTo(memory);
                        reason = Json.Read<TokenError>(memory.ToArray()).Error;
                    }
                }
                // 理由を読めない応答は、そのまま元の例外として投げ直す。
                catch (SerializationException) { }
                catch (IOException) { }
            // This is the only case here that passes true to SyncException; it covers a refresh
            // token or code that Google no longer accepts.
            if (reason == "invalid_grant")
                throw new SyncException("Google のログイン期限が切れました。もう一度連携してください。", true);
            if (reason == "invalid_client" || reason == "unauthorized_client")
                throw new SyncException("Google 連携の設定（google-client.json）が正しくありません。", false);
            // A bare throw rethrows the original WebException with its stack, so SyncAsync can
            // still classify it as a timeout or a network error.
            throw;
        }
    }

    /// <summary>
    /// Sends one request and returns the whole response body. A non-success status comes back from
    /// GetResponse as a WebException carrying the response.
    /// </summary>
    private static byte[] Send(string method, string url, string type, byte[] body, string bearer)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method;
        // Thirty seconds apply both to getting a response and to each read or write on the
        // streams.
        request.Timeout = request.ReadWriteTimeout = 30000;
        // Sends the body at once instead of first waiting for a 100 Continue reply.
        request.ServicePoint.Expect100Continue = false;
        if (bearer != null) request.Headers["Authorization"] = "Bearer " + bearer;
        if (body != null)
        {
            request.ContentType = type;
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        }
        using (WebResponse response = request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (MemoryStream memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Makes at most two attempts. Example: the first Send gets 401 on attempt 0, the token is
    /// cleared, attempt 1 refreshes and sends again, and a second 401 is rethrown.
    /// </summary>
    private byte[] Call(string method, string path, string type, byte[] body)
    {
        for (int attempt = 0; ; attempt++)
        {
            // A token is fetched when there is none yet, when one has passed its early expiry, or
            // after a 401 cleared it.
            if (accessToken == null || DateTime.UtcNow >= expires)
                SetAccess(Token(Form(
                    "client_id", client.Id, "client_secret", client.Secret, "refresh_token", refreshToken,
                    "grant_type", "refresh_token")));
            try { return Send(method, ApiUrl + path, type, body, accessToken); }
            catch (WebException error)
            {
                // 401 が返ったときは、アクセストークンを取り直して一度だけ試し直す。
                HttpWebResponse response = error.Response as HttpWebResponse;
                if (response == null || response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0) throw;
                // Closing the failed response releases its connection before the retry.
                response.Close();
                accessToken = null;
            }
        }
    }

    // PC ごとに 1 本。
    private static string Name(string device)
    {
        // Example: device "PC1" gives the prefix followed by "PC1.json".
        return Prefix + device + ".json";
    }

    // Drive にある PC ごとの同期ファイルをすべて読んで、記録をまとめて返す。
    public List<SyncRecord> Download()
    {
        // Each listed file is read through Read, so one unreadable or newer-version file stops the
        // whole download with a SyncException.
        List<DriveFile> files = List();
        List<SyncRecord> all = new List<SyncRecord>();
        foreach (DriveFile file in files) all.AddRange(Read(file).Records);
        // Drive からなくなったファイルは覚えておかない。
        foreach (string file in cache.Keys.Except(files.Select(f => f.Id)).ToList()) cache.Remove(file);
        return all;
    }

    private List<DriveFile> List()
    {
        List<DriveFile> files = new List<DriveFile>();
        string pageToken = null;
        // 続きがある限り全部集める。
        do
        {
            // Asks for 100 files per page and only the id, name and MD5 checksum of each, plus the
            // token for the next page.
            DriveList page = Json.Read<DriveList>(Call("GET",
                "/drive/v3/files?spaces=appDataFolder&pageSize=100&fields=nextPageToken,files(id,name,md5Checksum)" +
                (pageToken == null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken)), null, null));
            if (page == null || page.Files == null)
                throw new SyncException("Google から正しい応答がありませんでした。", false);
            // Other files in the app data folder, and files without a name, are skipped.
            files.AddRange(page.Files.Where(file => file.Name != null && file.Name.StartsWith(Prefix, StringComparison.Ordinal)));
            pageToken = page.Next;
        } while (!string.IsNullOrEmpty(pageToken));
        return files;
    }

    // 中身が変わっていないファイルはダウンロードを省く。
    private SyncFile Read(DriveFile file)
    {
        KeyValuePair<string, SyncFile> remembered;
        // The cache is used only when Drive reports a checksum equal to the one stored with the
        // cached content. Without a checksum the file is always downloaded and never cached.
        if (file.Hash != null && cache.TryGetValue(file.Id, out remembered) && remembered.Key == file.Hash)
            return remembered.Value;
        byte[] data = Call("GET", "/drive/v3/files/" + Uri.EscapeDataString(file.Id) + "?alt=media", null, null);
        SyncFile content;
        try { content = Json.Read<SyncFile>(data); }
        catch (SerializationException) { content = null; }
        // The newer-version check comes first, so a file written by a newer app gets the update
        // message instead of the generic one.
        if (content != null && content.Version > 1)
            throw new SyncException("別の PC で新しいバージョンの Dayledge が使われています。この PC の Dayledge も更新してください。", false);
        if (content == null || content.Version != 1 || !SyncMerge.Valid(content.Records))
            throw new SyncException("Google に保存されたデータを読み取れませんでした。データ保護のため、同期を中止しました。", false);
        // Content is cached only after it has passed every check above.
        if (file.Hash != null) cache[file.Id] = new KeyValuePair<string, SyncFile>(file.Hash, content);
        return content;
    }

    // この PC のファイルを送る。Drive 上の中身と同じなら送らない。送ったかを返す。
    public bool Upload(string device, byte[] data)
    {
        // Lowercase hex without dashes matches the form of Drive's md5Checksum, so unchanged
        // content is detected and not sent again.
        string hash;
        using (MD5 md5 = MD5.Create())
            hash = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        // The listing is fetched fresh each time. Only the first file with this PC's name is
        // updated.
        DriveFile existing = List().FirstOrDefault(file => file.Name == Name(device));
        if (existing != null)
        {
            if (existing.Hash == hash) return false;
            // PATCH with media upload replaces the content of the existing file and keeps its id.
            Call("PATCH", "/upload/drive/v3/files/" + Uri.EscapeDataString(existing.Id) + "?uploadType=media",
                "application/json", data);
            return true;
        }
        // マルチパートの境界線は中身に現れない文字列にする。
        string boundary = "daybook" + Guid.NewGuid().ToString("N");
        // The first part holds the metadata that names the file and places it in the app data
        // folder; the second part holds the data itself.
        List<byte> body = new List<byte>(Encoding.UTF8.GetBytes(
            "--" + boundary + "\r\nContent-Type: application/json; charset=UTF-8\r\n\r\n" +
            "{\"name\":\"" + Name(device) + "\",\"parents\":[\"appDataFolder\"]}\r\n" +
            "--" + boundary + "\r\nContent-Type: application/json\r\n\r\n"));
        body.AddRange(data);
        body.AddRange(Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n"));
        Call("POST", "/upload/drive/v3/files?uploadType=multipart", "multipart/related; boundary=" + boundary,
            body.ToArray());
        return true;
    }

    public static string Explain(Exception error)
    {
        // Checks run from most specific to least: a SyncException's own message, then non-web
        // errors, then no HTTP response at all, then 403, then any other status code.
        if (error is SyncException) return error.Message;
        WebException network = error as WebException;
        if (network == null) return "同期できませんでした。" + error.Message;
        HttpWebResponse response = network.Response as HttpWebResponse;
        if (response == null) return "Google に接続できません。インターネット接続を確認してください。";
        int status = (int)response.StatusCode;
        if (status == 403) return "Google に保存を拒否されました（403）。Drive API の設定や空き容量を確認してください。";
        return "Google でエラーが発生しました（" + status + "）。";
    }
}
