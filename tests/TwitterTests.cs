using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Ixrodor.Providers.Twitter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// <para>Twitter API の代役を起動し、ホストのようにプラグインを読み込んだ上で各ジョブを試します。</para>
    /// </summary>
    public class TwitterTests
    {
        private static readonly List<Provider> providers;

        static TwitterTests()
        {
            // Port 0 lets the operating system pick a free port; the real address is read back
            // from app.Urls after start.
            var app = TwitterApi.TwitterApiServer.Create("http://127.0.0.1:0", "YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET");
            app.StartAsync().Wait();
            WebRequest.DefaultWebProxy = new WebProxy(app.Urls.First());
            // Plain HTTP keeps requests readable by the proxy; through HTTPS they would tunnel
            // past it.
            TwitterClient.UseHttpsProtocol = false;
            var assembly = typeof(TwitterService).Assembly;
            // Services are registered from the plugin assembly before its providers are loaded and
            // kept for the menu test.
            DiFramework.Loader.Load<Service>(assembly);
            providers = DiFramework.Loader.Load<Provider>(assembly);
        }

        /// <summary>
        /// Runs the PIN flow: gets a request token, opens the authorize page with the user's
        /// details and reads the PIN from the page. The display name is sent as the upper-cased
        /// screen name, so "taro" authors as "TARO".
        /// </summary>
        private static OAuthAccessInfo Authorize(string screenName, string lang)
        {
            var consumer = TwitterService.CreateConsumer();
            var request = consumer.GetRequestToken();
            var page = new WebClient().DownloadString(request.RequestUrl + "&screen_name=" + screenName + "&name=" + screenName.ToUpperInvariant() + "&lang=" + lang);
            return consumer.GetAccessToken(request, Regex.Match(page, "oauth_pin\">(\\d+)").Groups[1].Value);
        }

        private static ArticleReader CreateReader(string url)
        {
            BoardDesc? bdesc;
            ArticleDesc? adesc;
            // adesc.Value throws when the URL names no article, so callers must pass a channel
            // URL.
            return Service.ParseUrl(url, out bdesc, out adesc).CreateArticleReader(adesc.Value);
        }

        /// <summary>
        /// Polls the reader every 500 ms until it yields comments or the time runs out, then
        /// returns an empty array. The probe runs on each pass, so a probe that tweets sends once
        /// per pass until something arrives.
        /// </summary>
        private static Comment[] ReadUntilAny(ArticleReader reader, Action probe, int seconds)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; )
            {
                probe();
                Thread.Sleep(500);
                var comments = ((ArticleReaderBase) reader).GetNewCommentsImpl();
                if (comments.Count > 0)
                    return comments.ToArray();
            }
            return new Comment[0];
        }

        [Fact]
        public void BoardMenuListsTheFourBoards()
        {
            var boards = providers.Single().CreateBoardMenu();
            Assert.Equal(new[] { "twtv", "twradioam", "twradiofm", "twmisc" }, boards.Select(b => b.Desc.Board));
        }

        [Theory]
        [InlineData("http://twitter.com/twtv", "twtv", null)]
        [InlineData("http://twitter.com/twtv/nhk-nhk_twtv", "twtv", "nhk-nhk_twtv")]
        [InlineData("http://twitter.com/twtv/nhk/extra", "twtv", "nhk")]
        [InlineData("http://twitter.com/#search?q=%23jishin", "stream", "filter?track=%23jishin")]
        [InlineData("http://twitter.stream-viewer.example/stream/status/filter?follow=12", "stream", "filter?follow=12")]
        [InlineData("http://twitter.com/a/b/c/d", null, null)]
        [InlineData("http://example.com/twtv", null, null)]
        public void ParseUrlGivesBoardAndArticle(string url, string board, string article)
        {
            BoardDesc? bdesc;
            ArticleDesc? adesc;
            var service = Service.ParseUrl(url, out bdesc, out adesc);
            Assert.Equal(board != null, service is TwitterService);
            Assert.Equal(board, bdesc?.Board);
            Assert.Equal(article, adesc?.Name);
        }

        [Fact]
        public void ArticleMenuListsChannelsOfKnownBoardsOnly()
        {
            BoardDesc? bdesc;
            ArticleDesc? adesc;
            var service = Service.ParseUrl("http://twitter.com/twmisc", out bdesc, out adesc);
            // Known board "twmisc" lists the "jishin" channel with its Japanese title and hashtag.
            Assert.Contains(service.CreateArticleMenu(bdesc.Value), a => a.Desc.Name == "jishin" && a.Title == "地震 (#jishin)");
            // An unknown board still parses to a board description, but its article menu is empty.
            Service.ParseUrl("http://twitter.com/nosuch", out bdesc, out adesc);
            Assert.Empty(service.CreateArticleMenu(bdesc.Value));
        }

        [Fact]
        public void ChannelReadsJapaneseStatusesWithoutTagsAndHashtags()
        {
            var englishClient = new TwitterClient(TwitterService.CreateConsumer(), Authorize("john", "en"));
            TwitterService.AccessInfo = Authorize("taro", "ja");
            var client = TwitterService.CreateClient();
            using (var reader = CreateReader("http://twitter.com/twtv/nhk-nhk_twtv"))
            {
                // Tweets repeatedly until the reader sees one, which proves the stream is
                // connected before the real checks.
                Assert.NotEmpty(ReadUntilAny(reader, () => client.TweetStatus("接続 #nhk"), 10));
                // Posted by an English-language user, so the channel should drop it.
                englishClient.TweetStatus("hello #nhk");
                client.TweetStatus("<b>太字</b> #nhk_twtv  &amp; 本文");
                client.TweetStatus("他の話題 #news");
                // Of the three tweets only the Japanese one tagged for this channel is expected:
                // markup removed, its hashtag removed, the extra space collapsed and "&amp;"
                // decoded, giving "太字 & 本文".
                var comments = ReadUntilAny(reader, () => { }, 5);

                var comment = Assert.Single(comments);
                Assert.Equal(new[] { "太字 & 本文" }, comment.Body);
                var service = (TwitterService) Service.ParseUrl("http://twitter.com/twtv", out _, out _);
                var contents = service.ExtractCommectContents(comment);
                Assert.Equal("TARO", contents.Author);
                Assert.Equal("taro", contents.AuthorId);
                // Times may differ by up to one second.
                Assert.Equal(comment.Time, contents.Time, TimeSpan.FromSeconds(1));
                Assert.Equal(CommentType.OrdinaryComment, service.CheckCommentType(comment));
            }
        }

        [Fact]
        public void ChannelWithoutTokenShowsNotSetComment()
        {
            TwitterService.AccessInfo = default(OAuthAccessInfo);
            using (var reader = CreateReader("http://twitter.com/twmisc/jishin"))
            {
                // With no token set, the reader yields an ordinary comment saying so instead of an
                // error.
                var comment = ReadUntilAny(reader, () => { }, 5).First();
                Assert.Contains("not set", comment.Body[0]);
                Assert.Equal(CommentType.OrdinaryComment, comment.Type);
            }
        }

        [Fact]
        public void ChannelShowsErrorCommentAfterSecondRefusal()
        {
            TwitterService.AccessInfo = new OAuthAccessInfo { AccessToken = "unknown", AccessTokenSecret = "unknown" };
            using (var reader = CreateReader("http://twitter.com/twmisc/jishin"))
            {
                // After five seconds there is still no comment, so the first refusal is not
                // reported; the error comment arrives only after a later refusal within the next
                // ten seconds.
                Thread.Sleep(5000);
                Assert.Empty(((ArticleReaderBase) reader).GetNewCommentsImpl());
                var comment = ReadUntilAny(reader, () => { }, 10).First();
                Assert.Equal(CommentType.ErrorComment, comment.Type);
                Assert.StartsWith("認証が拒否", comment.Body[1]);
            }
        }

        [Fact]
        public void PinAuthorizationRefusesWrongPinAndGivesAccessToken()
        {
            var consumer = TwitterService.CreateConsumer();
            var request = consumer.GetRequestToken();
            // A wrong PIN makes the access-token request fail with HTTP 401.
            var ex = Assert.Throws<WebException>(() => consumer.GetAccessToken(request, "0000000"));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse) ex.Response).StatusCode);

            TwitterService.AccessInfo = Authorize("hanako", "ja");
            Assert.NotNull(TwitterService.CreateClient());
        }

        [Fact]
        public void ClientTweetsReadsTimelineAndSamples()
        {
            TwitterService.AccessInfo = Authorize("jiro", "ja");
            var client = TwitterService.CreateClient();
            // The response echoes the status as XML, so "&" comes back as "&amp;".
            Assert.Contains("<text>最初 &amp; 次</text>", client.TweetStatus("最初 & 次"));
            Assert.Contains("最初 &amp; 次", client.RetrieveTimeline(1));

            using (var response = client.ListenSampledStatus())
            {
                // Tweeted after the sample stream is open so it can appear in it; lines are read
                // until the first one holding a text element.
                client.TweetStatus("標本");
                var reader = new StreamReader(response.GetResponseStream());
                string line;
                while (!(line = reader.ReadLine()).Contains("<text>"))
                {
                }
                Assert.Equal("<text>標本</text>", line);
            }
        }

        [Fact]
        public void SignatureAndEncodingFollowOAuth()
        {
            var parameters = OAuthParameters.Create("xvz1evFS4wEEPTGEFPHBog", "379629081-TrCcUDmFiGpMDrEGElAFRpVFFO2IwXVlP3tqZFKd");
            // A fixed nonce and timestamp make the HMAC signature deterministic, so it can be
            // compared with a known value.
            parameters["oauth_nonce"] = "kYjzVBB8Y0ZFabxSWbWovY3uYSQ2pTgmZeNu2VS4cg";
            parameters["oauth_timestamp"] = "1318622958";
            parameters["include_entities"] = "true";
            parameters["status"] = "Hello Ladies + Gentlemen, a signed OAuth request!";
            Assert.Equal("hCtSmYh+iHYCEqBWrE7C7hYmtUk=", parameters.GetSignature(
                "kAcSOqF21Fu85e7zjz7ZN2U4ZRhfV3WpwPAoE3Z7kBw", "LsukesMgRwP8rfpOu3erTl4C94tRXMEQjU6YOh0gV",
                "POST", "https://api.twitter.com/1.1/statuses/update.json"));
            // Unreserved characters stay as they are, a space becomes %20 rather than "+", other
            // ASCII is percent-encoded in upper case and non-ASCII is encoded as its UTF-8 bytes.
            Assert.Equal("a-._~%20%2B%21%2A%27%28%29%26%3D%2F%E6%97%A5", OAuthUtil.UrlEncode("a-._~ +!*'()&=/日"));
        }

        [Fact]
        public void BackOffGrowsToItsLimitAndResetsOnSuccess()
        {
            var network = TwitterBackOffAlgorithm.CreateForNetworkError();
            // Network waits grow by 250 ms per error and stop at 16000 ms, the 64th step; the
            // chain still counts all 66 errors.
            var waits = Enumerable.Range(0, 66).Select(i => network.RespondError()).ToArray();
            Assert.Equal(new[] { 250, 500, 750 }, waits.Take(3));
            Assert.Equal(16000, waits.Last());
            Assert.Equal(66, network.ChainCount);

            var http = TwitterBackOffAlgorithm.CreateForHttpError();
            // HTTP waits double from 10000 ms and stop at 240000, where 160000 would double to
            // 320000.
            Assert.Equal(new[] { 10000, 20000, 40000, 80000, 160000, 240000, 240000 }, Enumerable.Range(0, 7).Select(i => http.RespondError()));
            // A success resets the chain, so the next error waits 10000 ms again.
            http.RespondSuccess();
            Assert.Equal(0, http.ChainCount);
            Assert.Equal(10000, http.RespondError());
        }
    }
}
