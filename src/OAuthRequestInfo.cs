/*
 * Holds the result of the request-token step: the token, its secret and an authorize-page URL, all
 * taken from one form-encoded response.
 */
using System.Web;

namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para>要求トークンの取得の為の情報を保持します。</para>
    /// </summary>
    public struct OAuthRequestInfo
    {
        public string RequestUrl;
        public string RequestToken;
        public string RequestTokenSecret;

        /// <summary>
        /// <para>XWWWFormUrlEncodingの形式を解析して <see cref="OAuthRequestInfo"/> を生成します。</para>
        /// </summary>
        /// <param name="encodedText">USASCII文字セット準拠でエンコードされたキーバリューペア情報。</param>
        /// <param name="authorizeUrl">認可ページのURL。</param>
        /// <returns>新たに生成された <see cref="OAuthRequestInfo"/> のインスタンス。</returns>
        public static OAuthRequestInfo FromUrlEncodedString(string encodedText, string authorizeUrl)
        {
            // A key missing from the body leaves its field null, because the collection indexer
            // returns null for absent names. The authorize URL receives the unparsed body, not
            // just the token.
            var coll = HttpUtility.ParseQueryString(encodedText);
            return new OAuthRequestInfo {
                RequestUrl = authorizeUrl + "?" + encodedText,
                RequestToken = coll["oauth_token"],
                RequestTokenSecret = coll["oauth_token_secret"],
            };
        }
    }
}
