using System;

namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para>oAuthに関するユーティリティを提供します。</para>
    /// </summary>
    public static class OAuthUtil
    {
        /// <summary>
        /// <para>RFC 3986 に従い、UTF-8のバイト列をパーセントエンコードします。</para>
        /// </summary>
        /// <param name="value">エンコードする文字列。</param>
        /// <returns>非予約文字 (A-Z a-z 0-9 - . _ ~) 以外を大文字の16進でエンコードした文字列。</returns>
        public static string UrlEncode(string value)
        {
            return Uri.EscapeDataString(value);
        }
    }
}
