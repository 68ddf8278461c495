/*
 * Builds the oauth_* parameter set for one OAuth 1.0 request and signs it with HMAC-SHA1. Each
 * factory runs the private constructor, which fills the common parameters, and then adds what its
 * step needs: oauth_callback for a request token, the request token and PIN for an access token,
 * or the access token for API calls. GetSignature and ToUrlEncodedString both go through
 * EncodePairs, so the text that is signed and the text that is sent encode each pair the same way.
 * GetSignature returns the signature without storing it in the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para>oAuthの要求に付加するパラメータの集合を表します。</para>
    /// </summary>
    public class OAuthParameters
    {
        /// <summary>
        /// Setting a name that is already present replaces its value, so each name appears at most
        /// once in the signed and the sent text.
        /// </summary>
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        private OAuthParameters(string consumerKey)
        {
            this["oauth_consumer_key"] = consumerKey;
            // A fresh GUID in "N" format, which is 32 hex digits with no hyphens, so every
            // instance carries its own nonce.
            this["oauth_nonce"] = Guid.NewGuid().ToString("N");
            this["oauth_signature_method"] = "HMAC-SHA1";
            // Seconds since 1970-01-01 UTC, as a decimal string, taken once when the instance is
            // created.
            this["oauth_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            this["oauth_version"] = "1.0";
        }

        /// <summary>
        /// <para>要求トークンの取得の為のパラメータを生成します。</para>
        /// </summary>
        /// <param name="consumerKey">消費者キー文字列。</param>
        /// <returns>新たに生成された <see cref="OAuthParameters"/> のインスタンス。</returns>
        public static OAuthParameters CreateForRequestToken(string consumerKey)
        {
            var result = new OAuthParameters(consumerKey);
            // "oob" is the OAuth out-of-band callback value, which asks the provider to show a PIN
            // instead of redirecting.
            result["oauth_callback"] = "oob";
            return result;
        }

        /// <summary>
        /// <para>アクセストークンの取得の為のパラメータを生成します。</para>
        /// </summary>
        /// <param name="consumerKey">消費者キー文字列。</param>
        /// <param name="requestToken">要求トークン文字列。</param>
        /// <param name="pin">認可ページで示されたPIN。</param>
        /// <returns>新たに生成された <see cref="OAuthParameters"/> のインスタンス。</returns>
        public static OAuthParameters CreateForAccessToken(string consumerKey, string requestToken, string pin)
        {
            var result = new OAuthParameters(consumerKey);
            result["oauth_token"] = requestToken;
            result["oauth_verifier"] = pin;
            return result;
        }

        /// <summary>
        /// <para>アクセストークンを用いる要求の為のパラメータを生成します。</para>
        /// </summary>
        /// <param name="consumerKey">消費者キー文字列。</param>
        /// <param name="accessToken">アクセストークン文字列。</param>
        /// <returns>新たに生成された <see cref="OAuthParameters"/> のインスタンス。</returns>
        public static OAuthParameters Create(string consumerKey, string accessToken)
        {
            var result = new OAuthParameters(consumerKey);
            result["oauth_token"] = accessToken;
            return result;
        }

        /// <summary>
        /// <para>指定された名前のパラメータを取得または設定します。</para>
        /// </summary>
        /// <param name="name">パラメータ名。</param>
        public string this[string name]
        {
            // Reading a name that was never set throws KeyNotFoundException.
            get { return this.parameters[name]; }
            set { this.parameters[name] = value; }
        }

        /// <summary>
        /// <para>HMAC-SHA1による署名を計算します。</para>
        /// </summary>
        /// <param name="consumerSecret">消費者シークレット文字列。</param>
        /// <param name="tokenSecret">トークンシークレット文字列。無い場合は null。</param>
        /// <param name="httpMethod">HTTPメソッド。</param>
        /// <param name="url">要求の対象リソースURL。</param>
        /// <returns>Base64形式の署名文字列。</returns>
        public string GetSignature(string consumerSecret, string tokenSecret, string httpMethod, string url)
        {
            // The encoded "key=value" strings are sorted by ordinal comparison, as the OAuth base
            // string requires. Each string starts with its encoded key, so the sort orders by key
            // first.
            var sorted = this.EncodePairs().OrderBy(s => s, StringComparer.Ordinal);
            // Gives METHOD&enc(url)&enc(pairs). The joined pair list is encoded a second time, so
            // its '&' and '=' become %26 and %3D, for example
            // "GET&https%3A%2F%2F...&oauth_callback%3Doob%26oauth_consumer_key%3D...".
            var baseString = httpMethod.ToUpperInvariant() + "&" + OAuthUtil.UrlEncode(url) + "&" + OAuthUtil.UrlEncode(String.Join("&", sorted));
            // The key is the encoded consumer secret, '&', then the encoded token secret. When
            // there is no token secret yet (the request-token step), the key simply ends in '&'.
            var key = OAuthUtil.UrlEncode(consumerSecret) + "&" + OAuthUtil.UrlEncode(tokenSecret ?? String.Empty);
            // ASCII bytes suffice here because both the key and the base string are already
            // percent-encoded, apart from the upper-cased method.
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
        }

        /// <summary>
        /// <para>パラメータをURLエンコードされたキーバリューペアの形式で出力します。</para>
        /// </summary>
        /// <returns>「キー=値」を「&amp;」で連結した文字列。</returns>
        public string ToUrlEncodedString()
        {
            return String.Join("&", this.EncodePairs());
        }

        /// <summary>
        /// Yields pairs in dictionary order, unsorted. Only GetSignature sorts them;
        /// ToUrlEncodedString joins them as they come.
        /// </summary>
        private IEnumerable<string> EncodePairs()
        {
            return this.parameters.Select(p => OAuthUtil.UrlEncode(p.Key) + "=" + OAuthUtil.UrlEncode(p.Value));
        }
    }
}
