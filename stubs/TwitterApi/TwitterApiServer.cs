// Twitter API サーバ (twitter.com と stream.twitter.com) の代役（スタブ）です。
// メモリ上で動き、http_proxy 設定でこのサーバに向けられた要求を Host ヘッダで振り分けます。
// oAuth 1.0 (HMAC-SHA1) の署名を検査し、認可ページはパスワードの無いサインインの代役です。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TwitterApi
{
    /// <summary>
    /// <para>Twitter API サーバの代役です。</para>
    /// </summary>
    public sealed class TwitterApiServer
    {
        private sealed class User
        {
            public long Id;
            public string Name;
            public string ScreenName;
            public string Lang;
        }

        private sealed class Token
        {
            public string Secret;
            public string Pin;
            public User User;
        }

        private sealed class Status
        {
            public long Id;
            public DateTime CreatedAt;
            public string Text;
            public User User;
        }

        private sealed class Listener
        {
            public Func<Status, bool> Matches;
            public Channel<string> Channel = System.Threading.Channels.Channel.CreateUnbounded<string>();
        }

        private readonly object sync = new object();
        private readonly string consumerKey;
        private readonly string consumerSecret;
        private readonly Dictionary<string, User> users = new Dictionary<string, User>();
        private readonly Dictionary<string, Token> requestTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> accessTokens = new Dictionary<string, Token>();
        private readonly List<Status> statuses = new List<Status>();
        private readonly List<Listener> listeners = new List<Listener>();

        private TwitterApiServer(string consumerKey, string consumerSecret)
        {
            this.consumerKey = consumerKey;
            this.consumerSecret = consumerSecret;
        }

        /// <summary>使い方: TwitterApi URL CONSUMER_KEY CONSUMER_SECRET</summary>
        public static void Main(string[] args)
        {
            var app = Create(args[0], args[1], args[2]);
            app.Run();
        }

        /// <summary>
        /// <para>指定された URL で待ち受け、指定された消費者だけを受け付けるサーバを作ります。</para>
        /// </summary>
        public static WebApplication Create(string url, string consumerKey, string consumerSecret)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            var app = builder.Build();
            app.Urls.Add(url);
            var server = new TwitterApiServer(consumerKey, consumerSecret);
            app.Run(server.Handle);
            return app;
        }

        private async Task Handle(HttpContext ctx)
        {
            var req = ctx.Request;
            var prm = req.Query.ToDictionary(p => p.Key, p => p.Value.ToString());
            if (req.HasFormContentType)
            {
                foreach (var p in await req.ReadFormAsync())
                    prm[p.Key] = p.Value.ToString();
            }
            var route = req.Method + " " + req.Host.Host + req.Path;

            if (route == "GET twitter.com/oauth/authorize")
            {
                await this.Authorize(ctx, prm);
                return;
            }

            Token token;
            lock (this.sync)
            {
                token = this.Verify(req, prm, route);
            }
            if (token == null)
            {
                await Reply(ctx, 401, "text/plain", "Invalid signature or token.");
                return;
            }

            switch (route)
            {
                case "GET twitter.com/oauth/request_token":
                    var rt = NewToken();
                    lock (this.sync)
                    {
                        this.requestTokens[rt.Key] = new Token { Secret = rt.Value };
                    }
                    await Reply(ctx, 200, "text/plain", "oauth_token=" + rt.Key + "&oauth_token_secret=" + rt.Value + "&oauth_callback_confirmed=true");
                    return;

                case "GET twitter.com/oauth/access_token":
                    string verifier;
                    if (token.Pin == null || !prm.TryGetValue("oauth_verifier", out verifier) || verifier != token.Pin)
                    {
                        await Reply(ctx, 401, "text/plain", "Invalid oauth_verifier.");
                        return;
                    }
                    var at = NewToken();
                    lock (this.sync)
                    {
                        this.requestTokens.Remove(prm["oauth_token"]);
                        this.accessTokens[at.Key] = new Token { Secret = at.Value, User = token.User };
                    }
                    await Reply(ctx, 200, "text/plain", "oauth_token=" + at.Key + "&oauth_token_secret=" + at.Value
                        + "&user_id=" + token.User.Id + "&screen_name=" + Uri.EscapeDataString(token.User.ScreenName));
                    return;

                case "POST twitter.com/statuses/update.xml":
                    string text;
                    if (!prm.TryGetValue("status", out text) || String.IsNullOrEmpty(text))
                    {
                        await Reply(ctx, 403, "text/plain", "Status is missing.");
                        return;
                    }
                    string statusXml;
                    lock (this.sync)
                    {
                        // Any non-empty text is accepted, with sequential ids and no length limit
                        // or duplicate check, unlike Twitter, which enforces a length limit and
                        // rejects duplicate statuses.
                        var status = new Status { Id = this.statuses.Count + 1, CreatedAt = DateTime.UtcNow, Text = text, User = token.User };
                        this.statuses.Add(status);
                        statusXml = ToXml(status);
                        foreach (var listener in this.listeners.Where(l => l.Matches(status)))
                            listener.Channel.Writer.TryWrite(statusXml);
                    }
                    await Reply(ctx, 200, "application/xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + statusXml);
                    return;

                case "GET twitter.com/statuses/home_timeline.xml":
                    int count;
                    if (!prm.ContainsKey("count") || !Int32.TryParse(prm["count"], out count))
                        count = 20;
                    var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<statuses type=\"array\">\n");
                    lock (this.sync)
                    {
                        // Returns the newest statuses of every user, whereas Twitter's home
                        // timeline holds only statuses of the authenticated user and the accounts
                        // they follow.
                        foreach (var s in Enumerable.Reverse(this.statuses).Take(count))
                            xml.Append(ToXml(s));
                    }
                    await Reply(ctx, 200, "application/xml", xml.Append("</statuses>\n").ToString());
                    return;

                case "POST stream.twitter.com/1/statuses/filter.xml":
                    string track, follow, location;
                    prm.TryGetValue("track", out track);
                    prm.TryGetValue("follow", out follow);
                    prm.TryGetValue("location", out location);
                    if (String.IsNullOrEmpty(track) && String.IsNullOrEmpty(follow) && String.IsNullOrEmpty(location))
                    {
                        await Reply(ctx, 406, "text/plain", "Parameter track, follow or location is required.");
                        return;
                    }
                    var phrases = (track ?? String.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var ids = (follow ?? String.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // A "location" value lets the request pass the check above, but the matcher
                    // ignores it, so a stream filtered by location alone receives nothing.
                    // Twitter's filter matches locations by geographic bounding boxes.
                    await this.Stream(ctx, s => ids.Contains(s.User.Id.ToString())
                        || phrases.Any(ph => ph.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => s.Text.Contains(w, StringComparison.OrdinalIgnoreCase))));
                    return;

                case "POST stream.twitter.com/1/statuses/sample.xml":
                    // Sends every new status, whereas Twitter's sample stream sends only a small
                    // random sample of public statuses.
                    await this.Stream(ctx, s => true);
                    return;
            }
            await Reply(ctx, 404, "text/plain", "Not found.");
        }

        /// <summary>認可ページ: screen_name, name, lang でサインインする利用者を決め、PIN を示します。</summary>
        private async Task Authorize(HttpContext ctx, Dictionary<string, string> prm)
        {
            string pin;
            lock (this.sync)
            {
                string tokenValue;
                Token token;
                if (!prm.TryGetValue("oauth_token", out tokenValue) || !this.requestTokens.TryGetValue(tokenValue, out token))
                {
                    pin = null;
                }
                else
                {
                    var screenName = prm.GetValueOrDefault("screen_name", "user");
                    User user;
                    if (!this.users.TryGetValue(screenName, out user))
                    {
                        user = new User { Id = this.users.Count + 1, ScreenName = screenName };
                        this.users[screenName] = user;
                    }
                    user.Name = prm.GetValueOrDefault("name", screenName);
                    user.Lang = prm.GetValueOrDefault("lang", "ja");
                    token.User = user;
                    token.Pin = token.Pin ?? RandomNumberGenerator.GetInt32(1000000, 10000000).ToString();
                    pin = token.Pin;
                }
            }
            if (pin == null)
                await Reply(ctx, 401, "text/plain", "Unknown oauth_token.");
            else
                await Reply(ctx, 200, "text/html; charset=utf-8", "<html><body><p>PIN: <code id=\"oauth_pin\">" + pin + "</code></p></body></html>\n");
        }

        /// <summary>応答を開いたまま、条件に合う新しい発言を書き出します。</summary>
        private async Task Stream(HttpContext ctx, Func<Status, bool> matches)
        {
            var listener = new Listener { Matches = matches };
            lock (this.sync)
            {
                this.listeners.Add(listener);
            }
            try
            {
                ctx.Response.ContentType = "application/xml";
                await ctx.Response.StartAsync();
                await ctx.Response.Body.FlushAsync();
                await foreach (var xml in listener.Channel.Reader.ReadAllAsync(ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync(xml);
                    await ctx.Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (this.sync)
                {
                    this.listeners.Remove(listener);
                }
            }
        }

        /// <summary>消費者とトークンを確かめ、署名が正しければトークン (無ければ空のもの) を、でなければ null を返します。</summary>
        private Token Verify(HttpRequest req, Dictionary<string, string> prm, string route)
        {
            string key, tokenValue, signature;
            // OAuth parameters are read only from the query and the form, not from the
            // Authorization header, which Twitter also accepts. oauth_timestamp and oauth_nonce
            // are never checked here, whereas Twitter rejects timestamps that are too far off.
            if (!prm.TryGetValue("oauth_consumer_key", out key) || key != this.consumerKey || !prm.TryGetValue("oauth_signature", out signature))
                return null;
            Token token = new Token { Secret = String.Empty };
            if (route != "GET twitter.com/oauth/request_token")
            {
                var tokens = route == "GET twitter.com/oauth/access_token" ? this.requestTokens : this.accessTokens;
                if (!prm.TryGetValue("oauth_token", out tokenValue) || !tokens.TryGetValue(tokenValue, out token))
                    return null;
            }
            var pairs = prm.Where(p => p.Key != "oauth_signature")
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))
                .OrderBy(s => s, StringComparer.Ordinal);
            var url = req.Scheme + "://" + req.Host.Host + req.Path;
            var baseString = req.Method + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(String.Join("&", pairs));
            var hmacKey = Uri.EscapeDataString(this.consumerSecret) + "&" + Uri.EscapeDataString(token.Secret);
            var expected = Convert.ToBase64String(HMACSHA1.HashData(Encoding.ASCII.GetBytes(hmacKey), Encoding.ASCII.GetBytes(baseString)));
            return expected == signature ? token : null;
        }

        private static KeyValuePair<string, string> NewToken()
        {
            return new KeyValuePair<string, string>(Guid.NewGuid().ToString("N"), Convert.ToHexString(RandomNumberGenerator.GetBytes(20)));
        }

        private static string ToXml(Status s)
        {
            return "<status>\n<created_at>" + s.CreatedAt.ToString("ddd MMM dd HH:mm:ss +0000 yyyy", CultureInfo.InvariantCulture) + "</created_at>\n"
                + "<id>" + s.Id + "</id>\n<text>" + SecurityElement.Escape(s.Text) + "</text>\n"
                + "<user>\n<id>" + s.User.Id + "</id>\n<name>" + SecurityElement.Escape(s.User.Name) + "</name>\n"
                + "<screen_name>" + SecurityElement.Escape(s.User.ScreenName) + "</screen_name>\n<lang>" + SecurityElement.Escape(s.User.Lang) + "</lang>\n</user>\n</status>\n";
        }

        private static async Task Reply(HttpContext ctx, int code, string contentType, string body)
        {
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = contentType;
            await ctx.Response.WriteAsync(body);
        }
    }
}
