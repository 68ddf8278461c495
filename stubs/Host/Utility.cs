// ホストプログラムの代役（スタブ）: 時刻とユーティリティです。
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>ホストの時計です。</summary>
public static class Chronos
{
    public static DateTime UtcNow { get { return DateTime.UtcNow; } }
    public static DateTime Now { get { return DateTime.Now; } }
}

/// <summary>ユーティリティです。</summary>
public static class Utility
{
    public static void WriteBytes(Stream stream, byte[] data)
    {
        stream.Write(data, 0, data.Length);
    }

    /// <summary>キューのロックの下で要素を追加します。</summary>
    public static void EnqueueLocked<T>(this Queue<T> queue, T item)
    {
        lock (queue)
        {
            queue.Enqueue(item);
        }
    }

    /// <summary>キューのロックの下で要素をすべて取り出します。</summary>
    public static T[] FlushLocked<T>(this Queue<T> queue)
    {
        lock (queue)
        {
            var items = queue.ToArray();
            queue.Clear();
            return items;
        }
    }
}
