// ホストプログラムの代役（スタブ）: 掲示板メニューの提供者と記述子です。
using System;

/// <summary>
/// <para>掲示板メニューの提供者の基底クラスです。</para>
/// </summary>
public abstract class Provider
{
    /// <summary>掲示板メニューの作成</summary>
    public BoardInfo[] CreateBoardMenu()
    {
        return this.CreateBoardMenuImpl();
    }

    protected abstract BoardInfo[] CreateBoardMenuImpl();
}

/// <summary>掲示板のキーです。</summary>
public struct BoardKey
{
    public BoardKey(string domain, string name)
    {
        this.Domain = domain;
        this.Name = name;
    }

    public string Domain { get; }
    public string Name { get; }
}

/// <summary>掲示板の記述子です。</summary>
public struct BoardDesc
{
    public BoardDesc(BoardKey key, string domain, string board)
    {
        this.Key = key;
        this.Domain = domain;
        this.Board = board;
    }

    public BoardKey Key { get; }
    public string Domain { get; }
    public string Board { get; }
}

/// <summary>記事のキーです。</summary>
public struct ArticleKey
{
    public ArticleKey(string domain, string board, string name)
    {
        this.Domain = domain;
        this.Board = board;
        this.Name = name;
    }

    public string Domain { get; }
    public string Board { get; }
    public string Name { get; }
}

/// <summary>記事の記述子です。</summary>
public struct ArticleDesc
{
    public ArticleDesc(ArticleKey key, string domain, string board, string article)
    {
        this.Key = key;
        this.Domain = domain;
        this.Board = board;
        this.Name = article;
    }

    public ArticleKey Key { get; }
    public string Domain { get; }
    public string Board { get; }
    public string Name { get; }

    /// <summary>記事のウェブ上の URL です。</summary>
    public Uri WebEntityUrl
    {
        get { return new Uri("http://" + this.Domain + "/" + this.Board + "/" + this.Name); }
    }
}

/// <summary>掲示板メニューの項目です。</summary>
public sealed class BoardInfo
{
    public BoardInfo(Service service, BoardDesc desc, string title, string category)
    {
        this.Service = service;
        this.Desc = desc;
        this.Title = title;
    }

    public Service Service { get; }
    public BoardDesc Desc { get; }
    public string Title { get; }
}

/// <summary>記事メニューの項目です。</summary>
public sealed class ArticleInfo
{
    public ArticleInfo(Service service, ArticleDesc desc, string title, int count)
    {
        this.Service = service;
        this.Desc = desc;
        this.Title = title;
        this.Count = count;
    }

    public Service Service { get; }
    public ArticleDesc Desc { get; }
    public string Title { get; }
    public int Count { get; }
}
