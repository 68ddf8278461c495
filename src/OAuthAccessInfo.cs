/*
 * Holds the access token and its secret that the OAuth token exchange returns.
 * FromUrlEncodedString parses a form-encoded reply such as "oauth_token=a&oauth_token_secret=b"
 * with HttpUtility.ParseQueryString and copies just those two values. A key that is absent leaves
 * its field null, and other keys such as user_id are dropped.
 */
using System.Web;

namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para>アクセストークンの取得結果を保持します。</para>
    /// </summary>
    public struct OAuthAccessInfo
    {
        public string AccessToken;
        public string AccessTokenSecret;

        /// <summary>
        /// <para>XWWWFormUrlEncodingの形式を解析して <see cref="OAuthAccessInfo"/> を生成します。</para>
        /// </summary>
        /// <param name="encodedText">USASCII文字セット準拠でエンコードされたキーバリューペア情報。</param>
        /// <returns>新たに生成された <see cref="OAuthAccessInfo"/> のインスタンス。</returns>
        public static OAuthAccessInfo FromUrlEncodedString(string encodedText)
        {
            var coll = HttpUtility.ParseQueryString(encodedText);
            return new OAuthAccessInfo {
                AccessToken = coll["oauth_token"],
                AccessTokenSecret = coll["oauth_token_secret"],
            };
        }
    }
}
