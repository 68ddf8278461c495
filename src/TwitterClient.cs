/*
 * Sends authenticated API calls for one consumer and one set of access credentials. Each public
 * method builds a fresh OAuth parameter set from the consumer key and access token, adds its own
 * request fields, and hands the set to one of two private helpers. Both helpers may rewrite the
 * URL to HTTPS, sign with the consumer secret and access token secret, and send through
 * OAuthConsumer. Request returns the body text, while RequestForResponse returns the open response
 * for the streaming endpoints.
 */
using System;
using System.Net;

namespace Ixrodor.Providers.Twitter
{
    public class TwitterClient
    {
        private const string TIMELINE_URL = "http://twitter.com/statuses/home_timeline.xml";
        private const string UPDATE_URL = "http://twitter.com/statuses/update.xml";
        private const string STATUS_FILTER_URL = "http://stream.twitter.com/1/statuses/filter.xml";
        private const string STATUS_SAMPLE_URL = "http://stream.twitter.com/1/statuses/sample.xml";

        /// <summary>
        /// This flag is public, static and mutable, so it affects every instance. It is read on
        /// each request, not at construction.
        /// </summary>
        public static bool UseHttpsProtocol = true;

        static TwitterClient()
        {
            // Runs once, before first use, and turns off 100-continue for the three POST targets
            // so that their bodies go out without waiting for an interim reply. The timeline URL,
            // which is fetched with GET, is not configured.
            ServicePointManager.FindServicePoint(new Uri(UPDATE_URL)).Expect100Continue = false;
            ServicePointManager.FindServicePoint(new Uri(STATUS_FILTER_URL)).Expect100Continue = false;
            ServicePointManager.FindServicePoint(new Uri(STATUS_SAMPLE_URL)).Expect100Continue = false;
        }

        private readonly OAuthConsumer consumer;
        private readonly OAuthAccessInfo accessInfo;

        public TwitterClient(OAuthConsumer consumer, OAuthAccessInfo accessInfo)
        {
            this.consumer = consumer;
            this.accessInfo = accessInfo;
        }

        public string RetrieveTimeline(int count)
        {
            var parameters = OAuthParameters.Create(
                this.consumer.ConsumerKey,
                this.accessInfo.AccessToken);
            // count is added as an ordinary request field, so it is signed together with the OAuth
            // fields and sent in the GET query.
            parameters["count"] = count.ToString();
            return Request(TIMELINE_URL, "GET", parameters);
        }

        public string TweetStatus(string status)
        {
            var parameters = OAuthParameters.Create(
                this.consumer.ConsumerKey,
                this.accessInfo.AccessToken);
            parameters["status"] = status;
            // The status text goes into the POST body and is covered by the signature like any
            // other field.
            return Request(UPDATE_URL, "POST", parameters);
        }

        public HttpWebResponse ListenFilteredStatus(string track, string follow, string location)
        {
            var parameters = OAuthParameters.Create(
                this.consumer.ConsumerKey,
                this.accessInfo.AccessToken);
            // Null or empty filter values are omitted entirely rather than sent empty, so they
            // never enter the signed set.
            if (!String.IsNullOrEmpty(track))
                parameters["track"] = track;
            if (!String.IsNullOrEmpty(follow))
                parameters["follow"] = follow;
            if (!String.IsNullOrEmpty(location))
                parameters["location"] = location;
            // The live response is returned unread. The caller must close it; TwitterReader reads
            // it line by line.
            return RequestForResponse(STATUS_FILTER_URL, "POST", parameters);
        }

        public HttpWebResponse ListenSampledStatus()
        {
            var parameters = OAuthParameters.Create(
                this.consumer.ConsumerKey,
                this.accessInfo.AccessToken);
            return RequestForResponse(STATUS_SAMPLE_URL, "POST", parameters);
        }

        private string Request(string url, string method, OAuthParameters parameters)
        {
            if (UseHttpsProtocol && url.StartsWith("http:"))
                url = "https" + url.Substring(4);
            var sign = OAuthSignature.Sign(parameters, this.consumer.ConsumerSecret, this.accessInfo.AccessTokenSecret, method, url);
            return OAuthConsumer.RequestForString(parameters, sign);
        }

        private HttpWebResponse RequestForResponse(string url, string method, OAuthParameters parameters)
        {
            if (UseHttpsProtocol && url.StartsWith("http:"))
                url = "https" + url.Substring(4);
            var sign = OAuthSignature.Sign(parameters, this.consumer.ConsumerSecret, this.accessInfo.AccessTokenSecret, method, url);
            return OAuthConsumer.RequestForResponse(parameters, sign);
        }
    }
}
