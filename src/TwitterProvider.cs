/*
 * Supplies the board menu for this provider. Each fixed "url|title" pair is split, the URL is
 * resolved through Service.ParseUrl, and each pair that resolves yields a BoardInfo carrying the
 * given title.
 */
using System;
namespace Ixrodor.Providers.Twitter
{
    #region Ixrodor.Providers.Twitter.TwitterProvider

    /// <summary>Twitter の掲示板メニューを提供します。
    /// </summary>
    [DiFramework.Injectable]
    internal class TwitterProvider : Provider
    {
        /// <summary>文字列へ変換
        /// </summary>
        public override String ToString()
        {
            return "twitter.com";
        }

        /// <summary>掲示板メニューの作成
        /// </summary>
        protected sealed override BoardInfo[] CreateBoardMenuImpl()
        {
            var sources = new[]{
                "http://twitter.com/twtv|Twitter テレビ実況",
                "http://twitter.com/twradioam|Twitter AMラジオ実況",
                "http://twitter.com/twradiofm|Twitter FMラジオ実況",
                "http://twitter.com/twmisc|Twitter その他",
            };
            var result = new System.Collections.Generic.List<BoardInfo>();
            foreach (var s in sources)
            {
                // Splitting at the pipe puts the URL in sp[0] and the title in sp[1]. None of
                // these entries contains a second pipe.
                var sp = s.Split('|');
                var url = sp[0];
                var title = sp[1];
                BoardDesc? bdesc;
                ArticleDesc? adesc;
                var serv = Service.ParseUrl(url, out bdesc, out adesc);
                // Entries that no service recognises are skipped, so the menu can be shorter than
                // the source list.
                if (serv != null)
                    result.Add(new BoardInfo(serv, bdesc.Value, title, null));
            }
            return result.ToArray();
        }
    }
    #endregion
}
