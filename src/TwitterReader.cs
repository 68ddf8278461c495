/*
 * Turns the streaming filter endpoint into a comment feed for one article. The constructor derives
 * the track, follow and locations filters from the article's URL and starts a background thread.
 * That thread keeps a connection open, splits the reply into status XML fragments and queues them,
 * reconnecting after failures on two back-off schedules. GetNewCommentsImpl drains the queue and
 * converts each fragment or recorded error into a Comment. DisposeImpl interrupts the thread. The
 * queue is the only channel carrying data between the two threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para>Twitter APIから発言を受け取る 記事リーダ の実装を提供します。</para>
    /// </summary>
    internal class TwitterReader
        : ArticleReaderBase
    {
        private readonly ArticleDesc desc;
        private readonly string track;
        private readonly string follow;
        private readonly string locations;
        private readonly Thread thread;
        /// <summary>
        /// The reader thread fills this queue and GetNewCommentsImpl empties it. Every access in
        /// this class goes through EnqueueLocked or FlushLocked.
        /// </summary>
        private readonly Queue<Status> stream = new Queue<Status>();
        /// <summary>
        /// Network failures and HTTP error replies are counted on separate schedules, and every
        /// successful connect resets both.
        /// </summary>
        private readonly TwitterBackOffAlgorithm networkErrorBackOff = TwitterBackOffAlgorithm.CreateForNetworkError();
        private readonly TwitterBackOffAlgorithm httpErrorBackOff = TwitterBackOffAlgorithm.CreateForHttpError();
        private TimeSpan ClockDiff = TimeSpan.Zero;

        /// <summary>
        /// <para>新規のインスタンスを初期化します。</para>
        /// </summary>
        /// <param name="desc">この <see cref="TwitterReader"/> クラスが読み込む記事の記事記述子。</param>
        public TwitterReader(ArticleDesc desc)
        {
            this.desc = desc;

            // The filters come from the query of the article's web URL, for example
            // "?track=abc&follow=123".
            var coll = HttpUtility.ParseQueryString(this.desc.WebEntityUrl.Query);
            this.track = coll["track"];
            // When there is no query at all, the article name becomes a hashtag list: "aa-bb_cc"
            // gives the track "#aa,#bb_cc". A query that lacks track keeps the value read above,
            // which may be null.
            if (String.IsNullOrEmpty(this.desc.WebEntityUrl.Query))
                this.track = "#" + this.desc.Name.Replace("-", ",#");
            this.follow = coll["follow"];
            this.locations = coll["locations"];

            // The thread starts inside the constructor, so reading begins as soon as the reader
            // exists.
            this.thread = new Thread(UndertakeRead);
            this.thread.Start();
        }

        /// <summary>
        /// <para><see cref="TwitterReader"/> クラスが占有しているすべてのリソースを解放します。</para>
        /// </summary>
        protected override void DisposeImpl()
        {
            // Interrupt wakes the thread from Thread.Sleep, and the resulting
            // ThreadInterruptedException ends UndertakeRead. A thread blocked in a network read is
            // not woken this way, so Join waits at most three seconds and then returns either way.
            this.thread.Interrupt();
            this.thread.Join(TimeSpan.FromSeconds(3.0));
        }

        /// <summary>
        /// Each queued item holds either the XML text of one status or an exception to display,
        /// together with the UTC time it was queued.
        /// </summary>
        private struct Status
        {
            public DateTime Time;
            public string Text;
            public Exception Exception;
        }

        private void UndertakeRead()
        {
            // As a background thread, it does not keep the process alive at exit.
            Thread.CurrentThread.IsBackground = true;

            try
            {
                // A null client means no access token is stored. Instead of connecting, the loop
                // then queues a notice once per second until the reader is disposed.
                var client = TwitterService.CreateClient();
                if (client == null)
                {
                    while (!this.Disposed)
                    {
                        // The notice is built as a status fragment shaped like the streamed ones,
                        // so GetNewCommentsImpl parses it on the normal path. Its created_at uses
                        // the pattern parsed there, and its lang "ja" lets it pass the language
                        // filter.
                        stream.EnqueueLocked(
                            new Status{
                                Time = Chronos.UtcNow,
                                Text = "<status><created_at>" + Chronos.Now.ToString("ddd MMM dd HH:mm:ss zz00 yyyy", DateTimeFormatInfo.InvariantInfo) +
                                    "</created_at>\r\n<id>99999999999</id><text>" +
                                    "USERNAME and/or PASSWORD are not set!!</text>\r\n<user><name>Ixrodor</name><screen_name>Ixrodor</screen_name><lang>ja</lang></user></status>",
                            }
                        );
                        Thread.Sleep(1000);
                    }
                }
                else
                {
                    // Holds the milliseconds to wait before reconnecting. It is reset to zero
                    // after each successful connect, so a stream that ends normally is reopened
                    // without delay.
                    var error_wait_mseconds = 0;
                    while (!this.Disposed)
                    {
                        try
                        {
                            // The request is issued afresh on each pass of the loop. The using
                            // block disposes the response when the stream ends or fails.
                            using (var response = client.ListenFilteredStatus(this.track, this.follow, this.locations))
                            {
                                // Reaching this point means the connection was accepted, which
                                // ends both error chains.
                                this.networkErrorBackOff.RespondSuccess();
                                this.httpErrorBackOff.RespondSuccess();
                                error_wait_mseconds = 0;
                                var respStream = response.GetResponseStream();
                                var reader = new StreamReader(respStream, Encoding.UTF8);
                                var buffer = new StringBuilder();
                                while (!this.Disposed)
                                {
                                    // ReadLine blocks until a line arrives. Null means the server
                                    // closed the stream, which returns control to the outer loop
                                    // to reconnect.
                                    var line = reader.ReadLine();
                                    if (line == null)
                                        break;
                                    // Empty lines are dropped before buffering, so they never
                                    // become part of a fragment.
                                    if (String.IsNullOrEmpty(line))
                                        continue;
                                    buffer.AppendLine(line);
                                    // Lines accumulate until one contains the closing status tag,
                                    // and the buffered lines then form one fragment. If a closing
                                    // tag shares its line with the start of the next status, both
                                    // end up in the same fragment.
                                    if (line.Contains("</status>"))
                                    {
                                        var elem = new Status { Text = buffer.ToString(), Time = Chronos.UtcNow };
                                        stream.EnqueueLocked(elem);
                                        // Setting Length to zero clears the builder for the next
                                        // fragment.
                                        buffer.Length = 0;
                                    }
                                }
                                response.Close();
                            }
                        }
                        catch (IOException)
                        {
                            // Broken connections and socket errors advance the network back-off.
                            error_wait_mseconds = this.networkErrorBackOff.RespondError();
                        }
                        catch (SocketException)
                        {
                            error_wait_mseconds = this.networkErrorBackOff.RespondError();
                        }
                        catch (WebException ex)
                        {
                            // resp is null when the failure carries no HTTP reply.
                            var resp = ex.Response as HttpWebResponse;
                            switch (ex.Status)
                            {
                                // サーバからのプロトコルエラーの場合
                                case WebExceptionStatus.ProtocolError:
                                case WebExceptionStatus.ServerProtocolViolation:
                                case WebExceptionStatus.RequestProhibitedByCachePolicy:
                                case WebExceptionStatus.RequestProhibitedByProxy:
                                    // HelpLink carries the explanation shown later in the error
                                    // comment. It is blanked first, so each failure starts with an
                                    // empty explanation.
                                    ex.HelpLink = String.Empty;
                                    // A 401 reply gets a fixed message. For any other status the
                                    // error body is stored as text, and any failure while reading
                                    // it is swallowed, which leaves HelpLink empty.
                                    if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized)
                                        ex.HelpLink = "認証が拒否されました。Ixrodor が連携アプリとして登録されているか、"
                                            + "または他にストリームAPIを使用するTwitterクライアントが動作していないか確認してください。";
                                    else try
                                    {
                                        using (var st = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                                            ex.HelpLink = "応答データ: " + st.ReadToEnd();
                                    }
                                    catch {}
                                    error_wait_mseconds = this.httpErrorBackOff.RespondError();
                                    // The error is queued for display only once ChainCount reaches
                                    // 2, so a single failed attempt stays silent.
                                    if (this.httpErrorBackOff.ChainCount >= 2)
                                        this.stream.EnqueueLocked(new Status { Text = null, Exception = ex, Time = Chronos.UtcNow });
                                    break;

                                // その他（ネットワークエラー）の場合
                                default:
                                    // Other WebException statuses, such as name-resolution
                                    // failures or timeouts, use the network schedule.
                                    error_wait_mseconds = this.networkErrorBackOff.RespondError();
                                    break;
                            }
                        }

                        // The wait is slept in one-second slices so that disposal is noticed
                        // within about a second. A 2500 ms wait runs i = 0, 1 and 2, three sleeps
                        // in all; a zero wait skips the loop.
                        for (int i = 0; i * 1000 < error_wait_mseconds; ++i)
                        {
                            if (this.Disposed) break;
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            catch (ThreadInterruptedException) {}
        }

        private static readonly Regex reHtmlTag = new Regex("<[^>]+>", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
        /// <summary>
        /// Removes a hashtag together with the spaces on one side: the spaces before it when a
        /// non-space precedes them, or the spaces after it when a non-space follows. For example,
        /// "abc #tag def" becomes "abc def". A hashtag with no adjoining spaces, as in a text of
        /// just "#tag", is not matched.
        /// </summary>
        private static readonly Regex reHashTag = new Regex("(?<=[^ ]) +#(\\w|_)+|#(\\w|_)+ +(?=[^ ])", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

        public override void Reset()
        {
            // Only maxCommentId is cleared here; readCount and any queued items remain.
            this.maxCommentId = 0;
        }

        private long maxCommentId;
        /// <summary>
        /// Numbers each comment produced. It keeps growing across calls, so the first comment is
        /// number 1.
        /// </summary>
        private int readCount = 0;
        public override CommentArchive GetNewCommentsImpl()
        {
            var result = new CommentArchive();
            // Items are handled in the order FlushLocked returns them. An error item becomes an
            // error comment whose body lines are the message and HelpLink.
            foreach (var status in this.stream.FlushLocked())
            {
                if (status.Exception != null)
                {
                    // The queuing time is written as the fourth data field, with millisecond
                    // precision, in the pattern that ExtractCommectContentsImpl parses back.
                    var time = status.Time.ToUniversalTime();
                    var comment = new Comment(
                        ++this.readCount, time,
                        new[]
                        {
                            "エラー: " + status.Exception.Message,
                            status.Exception.HelpLink
                        },
                        new[] { "Ixrodor", String.Empty, String.Empty, time.ToString("yyyy/MM/dd HH:mm:ss.FFF") },
                        CommentType.ErrorComment
                    );
                    result.Add(comment);
                    continue;
                }

                var doc = new XmlDocument();
                // A malformed fragment makes LoadXml throw, which ends this call.
                doc.LoadXml(status.Text);

                var statusXml = doc.DocumentElement;
                string id = statusXml["id"].InnerText;
                string user = HttpUtility.HtmlDecode(statusXml["user"]["name"].InnerText);
                string lang = HttpUtility.HtmlDecode(statusXml["user"]["lang"].InnerText);
                // The number after the last colon is taken, so both "123" and "a:b:123" give 123.
                // With no colon, LastIndexOf returns -1, and adding 1 gives a start of 0.
                long commentid = Int64.Parse(id.Substring(id.LastIndexOf(':') + 1));
                // Only statuses whose user language is "ja" become comments. The others are parsed
                // and skipped, but still update maxCommentId.
                if (lang == "ja")
                {
                    // The pattern reads the weekday, month, day and time, then an offset whose
                    // hours match zz and whose minutes must be a literal 00, then the year.
                    // Parsing applies the offset and yields local time, which ToUniversalTime
                    // converts back.
                    var time = DateTime.ParseExact(
                        statusXml["created_at"].InnerText,
                        "ddd MMM dd HH:mm:ss zz00 yyyy",
                        DateTimeFormatInfo.InvariantInfo);
                    var text = statusXml["text"].InnerText;
                    // Tags are removed first, then hashtags with their adjoining spaces, then runs
                    // of two or more whitespace characters are collapsed to one space. Entities
                    // are decoded only after that, so a decoded "&lt;" is never mistaken for a
                    // tag.
                    text = reHtmlTag.Replace(text, "");
                    text = reHashTag.Replace(text, "");
                    text = Regex.Replace(text, @"\s\s+", " ");
                    text = HttpUtility.HtmlDecode(text);
                    var type = CommentType.OrdinaryComment;
                    var author = HttpUtility.HtmlDecode(statusXml["user"]["screen_name"].InnerText);
                    // The data fields are the name, screen name, numeric id and UTC time, and
                    // ExtractCommectContentsImpl reads them back by these positions.
                    var comment = new Comment(
                        ++this.readCount, time.ToUniversalTime(),
                        new[] {  text },
                        new[] { user, author, commentid.ToString(), time.ToUniversalTime().ToString("yyyy/MM/dd HH:mm:ss.FFF") },
                        type);
                    result.Add(comment);
                }
                this.maxCommentId = commentid;
            }
            return result;
        }
    }
}
