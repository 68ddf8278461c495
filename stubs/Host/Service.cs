// ホストプログラムの代役（スタブ）: 掲示板システムのサービスの基底クラスです。
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// <para>掲示板システムのサービスの基底クラスです。生成されたサービスは URL の解析に使われます。</para>
/// </summary>
public abstract class Service
{
    private static readonly List<Service> services = new List<Service>();

    protected Service()
    {
        lock (services)
        {
            services.Add(this);
        }
    }

    public abstract string Domain { get; }
    public abstract int CommentCountLimit { get; }
    public abstract bool NeedScheduling { get; }
    public abstract int MaximumReadParallelism { get; }
    public abstract TimeSpan MinimumReadInterval { get; }
    public abstract TimeSpan MaximumReadInterval { get; }

    /// <summary>
    /// <para>URL を受け付けるサービスを探し、その掲示板と記事の記述子を返します。無ければ null です。</para>
    /// </summary>
    public static Service ParseUrl(string url, out BoardDesc? bdesc, out ArticleDesc? adesc)
    {
        bdesc = null;
        adesc = null;
        Uri location;
        if (!Uri.TryCreate(url, UriKind.Absolute, out location))
            return null;
        lock (services)
        {
            foreach (var service in services)
            {
                if (service.ParseUrlImpl(location, out bdesc, out adesc))
                    return service;
            }
        }
        return null;
    }

    public ArticleInfo[] CreateArticleMenu(BoardDesc desc)
    {
        DateTime? serverTime;
        return this.CreateArticleMenuImpl(desc, out serverTime);
    }

    public ArticleReader CreateArticleReader(ArticleDesc desc)
    {
        return this.CreateArticleReaderImpl(desc);
    }

    public CommentType CheckCommentType(Comment comment)
    {
        return this.CheckCommentTypeImpl(comment.Number, comment.Body, comment.Data);
    }

    public CommentContents ExtractCommectContents(Comment comment)
    {
        return this.ExtractCommectContentsImpl(comment);
    }

    protected abstract bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc);
    protected abstract ArticleInfo[] CreateArticleMenuImpl(BoardDesc desc, out DateTime? serverTime);
    protected abstract ArticleReader CreateArticleReaderImpl(ArticleDesc desc);
    protected abstract ArticleReader CreateArticleReaderImpl(Stream stream);
    protected abstract CommentType CheckCommentTypeImpl(int number, string[] body, string[] data);
    protected abstract CommentContents ExtractCommectContentsImpl(Comment comment);
    protected abstract PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body);
}

/// <summary>書き込みのセッションです。</summary>
public class PostingSession
{
}
