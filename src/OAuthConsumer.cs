/*
 * Drives the two-step OAuth handshake against one base endpoint and also supplies the transport
 * that sends any signed request. The constructor derives the request-token, access-token and
 * authorize URLs once. GetRequestToken signs with the consumer secret alone, while GetAccessToken
 * also signs with the secret returned by the first step, so the two must be called in that order,
 * with the first result passed to the second. Both steps reach the network through
 * RequestForString, which wraps RequestForResponse; TwitterClient uses the same pair for its API
 * calls.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para>oAuthに関する要求/応答周りの処理を提供します。</para>
    /// </summary>
    public class OAuthConsumer
    {
        private readonly string requestTokenUrl;
        private readonly string accessTokenUrl;
        private readonly string authorizeUrl;
        private readonly string consumerKey;
        private readonly string consumerSecret;

        /// <summary>
        /// <para>指定された情報を使用して <see cref="OAuthConsumer"/> クラスの新しいインスタンスを初期化します。</para>
        /// </summary>
        /// <param name="baseUrl">oAuthのベースURL。</param>
        /// <param name="consumerKey">消費者キー文字列。</param>
        /// <param name="consumerSecret">消費者シークレット文字列。</param>
        public OAuthConsumer(string baseUrl, string consumerKey, string consumerSecret)
        {
            // TrimEnd removes every trailing slash, so the joins below never produce a doubled
            // slash: a base ending in "oauth/" becomes "oauth" and gives "oauth/request_token". A
            // null base throws here.
            baseUrl = baseUrl.TrimEnd('/');
            this.requestTokenUrl = baseUrl + "/request_token";
            this.accessTokenUrl = baseUrl + "/access_token";
            this.authorizeUrl = baseUrl + "/authorize";
            this.consumerKey = consumerKey;
            this.consumerSecret = consumerSecret;
        }

        /// <summary>
        /// <para>消費者キー文字列を表すプロパティを取得します。</para>
        /// </summary>
        /// <value>消費者キー文字列。</value>
        public string ConsumerKey { get { return this.consumerKey; } }

        /// <summary>
        /// <para>消費者シークレット文字列を表すプロパティを取得します。</para>
        /// </summary>
        /// <value>消費者シークレット文字列。</value>
        public string ConsumerSecret { get { return this.consumerSecret; } }

        /// <summary>
        /// <para>要求トークンの取得をおこないます。</para>
        /// </summary>
        /// <returns>要求トークンの取得結果。</returns>
        public OAuthRequestInfo GetRequestToken()
        {
            var prm = OAuthParameters.CreateForRequestToken(this.consumerKey);
            // No token secret exists yet at this step, so the four-argument Sign overload is used,
            // which passes null as the token secret.
            var sgn = OAuthSignature.Sign(prm, this.consumerSecret, "GET", this.requestTokenUrl);
            var str = RequestForString(prm, sgn);

            // The response body is form-encoded. RequestUrl becomes the authorize URL with that
            // whole body appended as its query string.
            return OAuthRequestInfo.FromUrlEncodedString(str, this.authorizeUrl);
        }

        /// <summary>
        /// <para>アクセストークンの取得をおこないます。</para>
        /// </summary>
        /// <returns>アクセストークンの取得結果。</returns>
        public OAuthAccessInfo GetAccessToken(OAuthRequestInfo requestInfo, string pin)
        {
            // The inputs are the request token from the first step and the PIN. The secret
            // returned with that token is passed to Sign as the second secret.
            var prm = OAuthParameters.CreateForAccessToken(this.consumerKey, requestInfo.RequestToken, pin);
            var sgn = OAuthSignature.Sign(prm, this.consumerSecret, requestInfo.RequestTokenSecret, "GET", this.accessTokenUrl);
            var str = RequestForString(prm, sgn);

            // The form-encoded body is parsed into the access credentials that TwitterClient later
            // signs with.
            return OAuthAccessInfo.FromUrlEncodedString(str);
        }

        /// <summary>
        /// <para>指定されたOAuthパラメータ、署名を使用して要求を発行します。</para>
        /// </summary>
        /// <param name="parameters">OAuthパラメータ情報。</param>
        /// <param name="signature">パラメータより構築した署名情報。</param>
        /// <returns>要求の応答。</returns>
        public static HttpWebResponse RequestForResponse(OAuthParameters parameters, OAuthSignature signature)
        {
            // The method recorded in the signature chooses the transport. GET puts all parameters
            // and the signature into the URL query, and POST sends the same query string as the
            // body. Any other method falls through to the InvalidOperationException at the end.
            switch (signature.Method)
            {
                case "GET":
                    var uriGet = new Uri(signature.ToRequestableUrl());
                    return (HttpWebResponse) WebRequest.CreateDefault(uriGet).GetResponse();

                case "POST":
                    // The body bytes are the ASCII encoding of exactly the string that GET would
                    // place after the question mark.
                    var data = Encoding.ASCII.GetBytes(signature.ToQueryString());
                    var uriPost = new Uri(signature.Url);
                    var post = (HttpWebRequest) WebRequest.CreateDefault(uriPost);
                    // Disabling 100-continue on the service point and blanking the Expect header
                    // sends the body together with the headers, without waiting for an interim
                    // reply.
                    post.ServicePoint.Expect100Continue = false;
                    post.Method = "POST";
                    post.ContentType = "application/x-www-form-urlencoded";
                    post.ContentLength = data.Length;
                    // The timeout is 10000 milliseconds, or ten seconds. The GET branch keeps the
                    // default timeout.
                    post.Timeout = 10000;
                    post.Expect = String.Empty;
                    // The stream is flushed and closed before GetResponse, so the full
                    // ContentLength has been written when the response is requested.
                    using (var postDataStr = post.GetRequestStream())
                    {
                        Utility.WriteBytes(postDataStr, data);
                        postDataStr.Flush();
                        postDataStr.Close();
                    }

                    // The caller owns the returned response and must close it. RequestForString
                    // does this, while TwitterClient's streaming methods pass it on to their
                    // callers.
                    return (HttpWebResponse) post.GetResponse();
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// <para>指定されたOAuthパラメータ、署名を使用して要求を発行します。</para>
        /// </summary>
        /// <param name="parameters">OAuthパラメータ情報。</param>
        /// <param name="signature">パラメータより構築した署名情報。</param>
        /// <returns>要求応答のデータ。</returns>
        public static string RequestForString(OAuthParameters parameters, OAuthSignature signature)
        {
            // A WebException for an error status or a network failure propagates from here
            // uncaught.
            var resp = RequestForResponse(parameters, signature);
            // The finally block closes the response even when reading throws.
            try
            {
                using (var respStream = resp.GetResponseStream())
                using (var respReader = new StreamReader(respStream, Encoding.UTF8))
                {
                    // The whole body is read into one string as UTF-8, so this path suits finite
                    // replies, not endless streams.
                    return respReader.ReadToEnd();
                }
            }
            finally
            {
                resp.Close();
            }
        }
    }
}
