/*
 * Binds a parameter set to an HTTP method, a target URL and a computed signature value, and
 * renders them as the query string or full URL that OAuthConsumer.RequestForResponse sends.
 * Instances come only from the two Sign factories, which differ only in whether a token secret
 * reaches OAuthParameters.GetSignature. The method and URL stored here are the ones passed to
 * GetSignature, so the request sent must use exactly these.
 */
using System;

namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para><see cref="OAuthParameters"/> オブジェクトと消費者シークレット文字列から構築される署名を表す機能を提供します。</para>
    /// </summary>
    public sealed class OAuthSignature
    {
        /// <summary>
        /// The parameter set is held by reference, and ToQueryString reads it only when output is
        /// produced. Its entries should therefore stay unchanged between Sign and sending, or the
        /// sent fields would differ from the signed ones.
        /// </summary>
        private readonly OAuthParameters source;
        private readonly string url;
        private readonly string method;
        private string signature;
        private OAuthSignature(OAuthParameters source, string url, string method, string signature)
        {
            this.source = source;
            this.url = url;
            this.method = method;
            this.signature = signature;
        }

        /// <summary>
        /// <para>指定された情報から署名を構築します。</para>
        /// </summary>
        /// <param name="source">OAuthパラメータ。</param>
        /// <param name="consumerSecret">消費者シークレット文字列。</param>
        /// <param name="httpMethod">HTTPメソッド。</param>
        /// <param name="url">要求の対象リソースURL。</param>
        /// <returns>新規作成の署名インスタンス。</returns>
        public static OAuthSignature Sign(OAuthParameters source, string consumerSecret, string httpMethod, string url)
        {
            // Null stands for the case with no token secret, as in the request-token step.
            var signature = source.GetSignature(consumerSecret, null, httpMethod, url);
            return new OAuthSignature(source, url, httpMethod, signature);
        }

        /// <summary>
        /// <para>指定された情報から署名を構築します。</para>
        /// </summary>
        /// <param name="source">OAuthパラメータ。</param>
        /// <param name="consumerSecret">消費者シークレット文字列。</param>
        /// <param name="accessTokenSecret">アクセストークンシークレット文字列。</param>
        /// <param name="httpMethod">HTTPメソッド。</param>
        /// <param name="url">要求の対象リソースURL。</param>
        /// <returns>新規作成の署名インスタンス。</returns>
        public static OAuthSignature Sign(OAuthParameters source, string consumerSecret, string accessTokenSecret, string httpMethod, string url)
        {
            // This overload is used once a token secret exists: the request token secret at the
            // access-token step, and the access token secret for API calls.
            var signature = source.GetSignature(consumerSecret, accessTokenSecret, httpMethod, url);
            return new OAuthSignature(source, url, httpMethod, signature);
        }

        /// <summary>
        /// <para>この署名で用いられたOAuthパラメータを返します。</para>
        /// </summary>
        /// <value>署名作成時に使用された <see cref="OAuthParameters"/> インスタンス。</value>
        public OAuthParameters Source { get { return this.source; } }

        /// <summary>
        /// <para>この署名の対象となっているリソースURLを返します。</para>
        /// </summary>
        /// <value>署名作成時に使用されたURL。</value>
        public string Url { get { return this.url; } }

        /// <summary>
        /// <para>この署名で使用されたHTTPメソッドを返します。</para>
        /// </summary>
        /// <value>署名作成時に使用されたHTTPメソッド。</value>
        public string Method { get { return this.method; } }

        /// <summary>
        /// <para>この署名情報をクエリ文字列付きのURL形式で出力します。</para>
        /// </summary>
        /// <returns>URLクエリ文字列からなる文字列。</returns>
        public string ToRequestableUrl()
        {
            // A question mark is always inserted, so the stored URL must not already carry a
            // query.
            return this.url + "?" + this.ToQueryString();
        }

        /// <summary>
        /// <para>この署名情報をURLクエリ文字列形式で出力します。</para>
        /// <para>ポストメソッドでのリクエストボディはURLクエリ文字列と同一です。</para>
        /// </summary>
        public string ToQueryString()
        {
            // When the parameter set encodes to nothing, no ampersand is added and the result is
            // only the signature pair. Otherwise "a=1&b=2" becomes "a=1&b=2&oauth_signature=…",
            // with the signature always last.
            var data = this.source.ToUrlEncodedString();

            // UrlEncodedStringと連結
            if (!String.IsNullOrEmpty(data)) data += "&";
            // The signature is stored unencoded and is URL-encoded only here, at output.
            data += "oauth_signature=" + OAuthUtil.UrlEncode(this.signature);

            return data;
        }
    }
}
