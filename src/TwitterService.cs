/*
 * A Service implementation for twitter.com. It declares the reading limits, maps web URLs to board
 * and article descriptors, lists a fixed set of articles for each board, creates a TwitterReader
 * per article, and turns stored comment data back into contents. Posting and reading from a stream
 * throw NotSupportedException. It also holds the static access credentials and, through
 * CreateClient, builds the TwitterClient that each reader connects with; when no access token is
 * set, no client is built.
 */
using System;
using System.IO;

namespace Ixrodor.Providers.Twitter
{
    [DiFramework.Injectable]
    public sealed class TwitterService : Service
    {
        /// <summary>
        /// <para>利用するシステムの名前を返します。</para>
        /// </summary>
        public override string Domain { get { return "twitter.com"; } }

        /// <summary>
        /// <para>コメント数の上限を返します。</para>
        /// </summary>
        public override int CommentCountLimit { get { return Int32.MaxValue; } }

        /// <summary>
        /// <para>読み込みのスケジューリングを必要とするかどうかを返します。</para>
        /// </summary>
        public override bool NeedScheduling { get { return false; } }

        /// <summary>
        /// <para>読み込みのスレッド最大並列数を返します。</para>
        /// </summary>
        public override int MaximumReadParallelism { get { return 1; } }

        /// <summary>
        /// <para>次回の読み込みを行うまでの最小待機時間を返します。</para>
        /// </summary>
        public override TimeSpan MinimumReadInterval { get { return TimeSpan.FromSeconds(1.0); } }

        /// <summary>
        /// <para>次回の読み込みを行うまでの最大待機時間を返します。</para>
        /// </summary>
        public override TimeSpan MaximumReadInterval { get { return TimeSpan.FromSeconds(2.0); } }

        /// <summary>
        /// Returns true with descriptors when a URL is recognised, and false with both descriptors
        /// null otherwise. Every case that breaks out of the switches reaches that final
        /// assignment.
        /// </summary>
        protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
        {
            string[] pathParts;
            switch (location.Host)
            {
                case "twitter.com":
                    // Segments are counted after trimming slashes: "/twtv" gives one part and
                    // "/twtv/a" gives two. The root path gives a single empty part.
                    pathParts = location.AbsolutePath.Trim('/').Split('/');
                    switch (pathParts.Length)
                    {
                        case 1:
                            // A single-segment URL whose fragment starts with "#search?q=" becomes
                            // a stream article. Substring(10) drops exactly those ten characters,
                            // so "#search?q=abc" gives the name "filter?track=abc".
                            if (location.Fragment.StartsWith("#search?q="))
                            {
                                var filt = "filter?track=" + location.Fragment.Substring(10);
                                bdesc = new BoardDesc(new BoardKey(this.Domain, "stream"), this.Domain, "stream");
                                adesc = new ArticleDesc(new ArticleKey(this.Domain, "stream", filt), this.Domain, "stream", filt);
                            }
                            else
                            {
                                // Any other single segment names a board with no article.
                                bdesc = new BoardDesc(new BoardKey(this.Domain, pathParts[0]), this.Domain, pathParts[0]);
                                adesc = null;
                            }
                            return true;
                        // With two or three segments, the first names the board and the second the
                        // article; a third segment is ignored.
                        case 2:
                        case 3:
                            bdesc = new BoardDesc(new BoardKey(this.Domain, pathParts[0]), this.Domain, pathParts[0]);
                            adesc = new ArticleDesc(new ArticleKey(this.Domain, pathParts[0], pathParts[1]), this.Domain, pathParts[0], pathParts[1]);
                            return true;
                    }
                    break;
                // This host is accepted only for the filter path. The raw query is appended to
                // "filter" to name the article, so "?track=abc" gives "filter?track=abc", the same
                // form the search fragment produces.
                case "twitter.stream-viewer.example":
                    switch (location.AbsolutePath)
                    {
                        case "/stream/status/filter":
                            var spec = "filter" + location.Query;
                            bdesc = new BoardDesc(new BoardKey(this.Domain, "stream"), this.Domain, "stream");
                            adesc = new ArticleDesc(new ArticleKey(this.Domain, "stream", spec), this.Domain, "stream", spec);
                            return true;
                    }
                    break;
            }
            // This is reached for unknown hosts and for path shapes that neither switch accepts.
            bdesc = null;
            adesc = null;
            return false;
        }

        protected sealed override ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime)
        {
            // The menu is built without contacting the server, so the reported server time is the
            // local clock's UTC reading.
            serverTime = Chronos.UtcNow;
            var dom = this.Domain;
            // Each known board returns a fixed article list. The key uses a short name, while the
            // descriptor name is a hyphen-separated list that TwitterReader turns into hashtags
            // when the URL has no query: "a-b-c" gives the track "#a,#b,#c".
            switch (desc.Key.Name)
            {
                case "twtv":
                    return new[] {
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twtv", "nhk"), dom, "twtv", "nhk-nhk_twtv"), "NHK (#nhk, #nhk_twtv)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twtv", "etv"), dom, "twtv", "etv-nhk2-etv_twtv"), "教育テレビ (#etv, #nhk2, #etv_twtv)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twtv", "ntv"), dom, "twtv", "ntv-tvnihon-ntv_twtv"), "日本テレビ (#ntv, #tvhihon, #ntv_twtv)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twtv", "anb"), dom, "twtv", "anb-tvasahi-tv_asahi_twtv"), "テレビ朝日 (#anb, #tvasashi, #tv_asahi_twtv)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twtv", "tbs"), dom, "twtv", "tbs-tbs_twtv"), "TBS (#tbs, #tbs_twtv)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twtv", "fujitv"), dom, "twtv", "fujitv-fujitv_twtv"), "フジテレビ (#fujitv, #fujitv_twtv)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twtv", "tvtokyo"), dom, "twtv", "tvtokyo-tv_tokyo_twtv"), "テレビ東京 (#tvtokyo, #tv_tokyo_twtv)", -1),
                    };
                case "twradiofm":
                    return new[] {
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradiofm", "fmyokohama"), dom, "twradiofm", "fmyokohama"), "FMヨコハマ (#fmyokohama)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradiofm", "bayfm"), dom, "twradiofm", "bayfm"), "BAYFM (#bayfm)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradiofm", "fmnhk"), dom, "twradiofm", "fmnhk"), "NHK FM (#fmnhk)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradiofm", "interfm"), dom, "twradiofm", "interfm"), "Inter-FM (#interfm)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradiofm", "jwave"), dom, "twradiofm", "jwave"), "J-WAVE (#jwave)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradiofm", "fmnikkei"), dom, "twradiofm", "fmnikkei"), "ラジオNIKKEI (#fmnikkei)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradiofm", "tokyofm"), dom, "twradiofm", "tokyofm"), "TOKYO FM (#tokyofm)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradiofm", "fmnack5"), dom, "twradiofm", "fmnack5"), "NACK5 (#fmnack5)", -1),
                    };
                case "twradioam":
                    return new[] {
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradioam", "amnhk"), dom, "twradioam", "amnhk"), "NHK第1 (#amnhk)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradioam", "tbsradio"), dom, "twradioam", "tbsradio"), "TBSラジオ (#tbsradio)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradioam", "joqr"), dom, "twradioam", "joqr"), "文化放送 (#joqr)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twradioam", "jolf"), dom, "twradioam", "jolf"), "ニッポン放送 (#jolf)", -1),
                    };
                case "twmisc":
                    return new[] {
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twmisc", "nicovideo"), dom, "twmisc", "nicovideo"), "ニコニコ動画 (#nicovideo)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twmisc", "jishin"), dom, "twmisc", "jishin"), "地震 (#jishin)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twmisc", "hayabusa"), dom, "twmisc", "hayabusa"), "小惑星探査機「はやぶさ」 (#hayabusa)", -1),
                        new ArticleInfo(this, new ArticleDesc(new ArticleKey(dom, "twmisc", "wc2010"), dom, "twmisc", "wc2010"), "2010 FIFAワールドカップ (#wc2010)", -1),
                    };
            }
            // An unknown board name yields an empty menu rather than an error.
            return new ArticleInfo[] { };
        }

        protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc)
        {
            // Each call builds a new reader, which starts its own background thread at once.
            return new TwitterReader(desc);
        }

        protected sealed override ArticleReader CreateArticleReaderImpl(Stream stream)
        {
            throw new NotSupportedException();
        }

        protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
        {
            // Every comment is reported as ordinary here, whatever its body or data.
            return CommentType.OrdinaryComment;
        }

        protected override CommentContents ExtractCommectContentsImpl(Comment comment)
        {
            // Reads back the fields that TwitterReader writes: the name, screen name and id by
            // position, and the time string parsed with the same pattern and marked as UTC.
            return new CommentContents(comment, comment.Data[0], null, comment.Data[1], comment.Data[2], null,
                DateTime.SpecifyKind(DateTime.ParseExact(comment.Data[3], "yyyy/MM/dd HH:mm:ss.FFF", null), DateTimeKind.Utc), null);
        }

        protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body)
        {
            throw new NotSupportedException();
        }

        private const string CONSUMER_KEY = "YOUR_CONSUMER_KEY";
        private const string CONSUMER_SECRET = "YOUR_CONSUMER_SECRET";

        /// <summary>
        /// Shared by every reader. CreateClient reads it on each call, so a change applies to
        /// clients created afterwards.
        /// </summary>
        public static OAuthAccessInfo AccessInfo;

        public static OAuthConsumer CreateConsumer()
        {
            return TwitterUtil.CreateConsumer(CONSUMER_KEY, CONSUMER_SECRET);
        }

        public static TwitterClient CreateClient()
        {
            // A null or empty token yields null, and TwitterReader answers that with a periodic
            // notice instead of connecting.
            if (String.IsNullOrEmpty(AccessInfo.AccessToken))
                return null;
            // Each client gets a newly built consumer.
            var con = CreateConsumer();
            return new TwitterClient(con, AccessInfo);
        }
    }
}
