namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para>Twitter に関するユーティリティを提供します。</para>
    /// </summary>
    public static class TwitterUtil
    {
        private const string OAUTH_BASE_URL = "http://twitter.com/oauth";

        /// <summary>
        /// <para>Twitter の oAuth ベースURLを使用する <see cref="OAuthConsumer"/> を生成します。</para>
        /// </summary>
        /// <param name="consumerKey">消費者キー文字列。</param>
        /// <param name="consumerSecret">消費者シークレット文字列。</param>
        /// <returns>新たに生成された <see cref="OAuthConsumer"/> のインスタンス。</returns>
        public static OAuthConsumer CreateConsumer(string consumerKey, string consumerSecret)
        {
            var url = OAUTH_BASE_URL;
            if (TwitterClient.UseHttpsProtocol)
                url = "https" + url.Substring(4);
            return new OAuthConsumer(url, consumerKey, consumerSecret);
        }
    }
}
