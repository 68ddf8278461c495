// プラグインを読み込むホストプログラムの役を、型付きのコマンドで果たす例です。
using System;
using System.IO;
using System.Net;
using System.Threading;
using Ixrodor.Providers.Twitter;

namespace Example
{
    /// <summary>
    /// Reads commands from standard input, one per line, as a command word plus an optional
    /// argument, and prints each result to standard output until input ends.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set by "authorize" and read by "pin", which exchanges it together with the PIN. "pin"
        /// checks its RequestToken first, so running "pin" before "authorize" prints a hint instead
        /// of calling the provider.
        /// </summary>
        private static OAuthRequestInfo requestInfo;

        public static void Main(string[] args)
        {
            // "--http" may appear anywhere among the arguments. It is set before any command runs,
            // so every later request sees it.
            if (Array.IndexOf(args, "--http") >= 0)
                TwitterClient.UseHttpsProtocol = false;
            var assembly = typeof(TwitterService).Assembly;
            // The returned list is not kept; only the creation of the services matters here, and
            // the URL commands rely on it through Service.ParseUrl.
            DiFramework.Loader.Load<Service>(assembly);
            var providers = DiFramework.Loader.Load<Provider>(assembly);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splitting into at most two parts keeps the rest of the line whole: "tweet hello
                // world" gives the command "tweet" and the argument "hello world". A blank line
                // gives "", which the switch ignores.
                var words = line.Trim().Split(' ', 2);
                var arg = words.Length > 1 ? words[1] : String.Empty;
                try
                {
                    switch (words[0])
                    {
                        case "boards":
                            foreach (var provider in providers)
                            {
                                Console.WriteLine(provider);
                                foreach (var board in provider.CreateBoardMenu())
                                    Console.WriteLine("  " + board.Title + "\t" + board.Desc.Board);
                            }
                            break;
                        case "articles":
                            Articles(arg);
                            break;
                        case "read":
                            // "read URL SECONDS". A missing second part raises
                            // IndexOutOfRangeException and a non-number raises FormatException;
                            // both are caught below and printed.
                            var parts = arg.Split(' ');
                            Read(parts[0], Int32.Parse(parts[1]));
                            break;
                        case "authorize":
                            // Prints the authorization URL. The PIN shown on that page is then
                            // passed with the "pin" command.
                            requestInfo = TwitterService.CreateConsumer().GetRequestToken();
                            Console.WriteLine(requestInfo.RequestUrl);
                            break;
                        case "pin":
                            if (String.IsNullOrEmpty(requestInfo.RequestToken))
                            {
                                Console.WriteLine("no request token: use authorize first");
                                break;
                            }
                            // Exchanges the saved request token and the typed PIN for an access
                            // token. The tweet, timeline and sample commands are meant to follow
                            // this step.
                            TwitterService.AccessInfo = TwitterService.CreateConsumer().GetAccessToken(requestInfo, arg);
                            Console.WriteLine("authorized");
                            break;
                        // These three labels share one body; Client tells them apart by the
                        // command word.
                        case "tweet":
                        case "timeline":
                        case "sample":
                            Client(words[0], arg);
                            break;
                        case "":
                            break;
                        default:
                            Console.WriteLine("unknown command: " + words[0]);
                            break;
                    }
                }
                catch (Exception ex) when (ex is WebException || ex is UriFormatException || ex is FormatException || ex is IndexOutOfRangeException)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
        }

        private static void Articles(string url)
        {
            BoardDesc? bdesc;
            ArticleDesc? adesc;
            var service = Service.ParseUrl(url, out bdesc, out adesc);
            // The empty array stands in for "no service", so the single length check below covers
            // both an unknown URL and a board with no articles.
            var menu = service == null ? new ArticleInfo[0] : service.CreateArticleMenu(bdesc.Value);
            if (menu.Length == 0)
                Console.WriteLine("unknown URL or board: " + url);
            foreach (var article in menu)
                Console.WriteLine("  " + article.Title + "\t" + article.Desc.Name);
        }

        private static void Read(string url, int seconds)
        {
            BoardDesc? bdesc;
            ArticleDesc? adesc;
            var service = Service.ParseUrl(url, out bdesc, out adesc);
            if (service == null || adesc == null)
            {
                Console.WriteLine("unknown URL: " + url);
                return;
            }
            // The reader is disposed when the time is up, or when an exception leaves the loop.
            using (var reader = service.CreateArticleReader(adesc.Value))
            {
                var end = DateTime.UtcNow.AddSeconds(seconds);
                // The deadline is checked before each sleep, so the last poll can fall up to one
                // interval past it. For example, with seconds = 10 and an interval of 3 s, polls
                // happen at about 3, 6, 9 and 12 s.
                while (DateTime.UtcNow < end)
                {
                    Thread.Sleep(service.MinimumReadInterval);
                    foreach (var comment in reader.GetNewCommentsImpl())
                    {
                        var c = service.ExtractCommectContents(comment);
                        // Tab-separated columns: number, time in "u" format, author, @author id,
                        // comment id, body lines joined by spaces, then the type the service
                        // reports and the type stored on the comment.
                        Console.WriteLine(comment.Number + "\t" + c.Time.ToString("u") + "\t" + c.Author + "\t@" + c.AuthorId + "\t" + c.CommentId
                            + "\t" + String.Join(" ", comment.Body) + "\t" + service.CheckCommentType(comment) + "/" + comment.Type);
                    }
                }
            }
        }

        private static void Client(string command, string arg)
        {
            var client = TwitterService.CreateClient();
            // A null client is reported as "not authorized", so every client command needs a
            // successful "pin" first.
            if (client == null)
            {
                Console.WriteLine("not authorized: use authorize and pin first");
                return;
            }
            if (command == "tweet")
            {
                Console.WriteLine(client.TweetStatus(arg));
                return;
            }
            if (command == "timeline")
            {
                // The argument is the number of statuses to ask for; an argument that is not a
                // number raises FormatException.
                Console.WriteLine(client.RetrieveTimeline(Int32.Parse(arg)));
                return;
            }
            var response = client.ListenSampledStatus();
            // A one-shot timer closes the response after the given seconds: "5" gives 5000 ms.
            // Closing it makes the blocked ReadLine fail with IOException or
            // ObjectDisposedException, which is swallowed, and that is how the loop ends.
            using (new Timer(_ => response.Close(), null, Int32.Parse(arg) * 1000, Timeout.Infinite))
            {
                try
                {
                    var reader = new StreamReader(response.GetResponseStream());
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        Console.WriteLine(line);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                }
            }
        }
    }
}
