// ホストプログラムの代役（スタブ）: 記事リーダとコメントです。
using System;
using System.Collections.Generic;

/// <summary>記事リーダです。</summary>
public abstract class ArticleReader : IDisposable
{
    public abstract void Reset();
    public abstract CommentArchive GetNewCommentsImpl();
    public abstract void Dispose();
}

/// <summary>破棄の状態を持つ記事リーダの基底クラスです。</summary>
public abstract class ArticleReaderBase : ArticleReader
{
    private volatile bool disposed;

    public bool Disposed { get { return this.disposed; } }

    public override void Dispose()
    {
        this.disposed = true;
        this.DisposeImpl();
    }

    protected abstract void DisposeImpl();
}

/// <summary>コメントの種類です。</summary>
public enum CommentType
{
    OrdinaryComment,
    ErrorComment,
}

/// <summary>コメントです。</summary>
public sealed class Comment
{
    public Comment(int number, DateTime time, string[] body, string[] data, CommentType type)
    {
        this.Number = number;
        this.Time = time;
        this.Body = body;
        this.Data = data;
        this.Type = type;
    }

    public int Number { get; }
    public DateTime Time { get; }
    public string[] Body { get; }
    public string[] Data { get; }
    public CommentType Type { get; }
}

/// <summary>コメントの一覧です。</summary>
public sealed class CommentArchive : List<Comment>
{
}

/// <summary>コメントから取り出した内容です。</summary>
public sealed class CommentContents
{
    public CommentContents(Comment comment, string author, string mailto, string authorId, string commentId, string trip, DateTime time, string extra)
    {
        this.Comment = comment;
        this.Author = author;
        this.Mailto = mailto;
        this.AuthorId = authorId;
        this.CommentId = commentId;
        this.Trip = trip;
        this.Time = time;
        this.Extra = extra;
    }

    public Comment Comment { get; }
    public string Author { get; }
    public string Mailto { get; }
    public string AuthorId { get; }
    public string CommentId { get; }
    public string Trip { get; }
    public DateTime Time { get; }
    public string Extra { get; }
}
