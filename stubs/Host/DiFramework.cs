// ホストプログラムの代役（スタブ）: プラグインを読み込む DI フレームワークの最小限の置き換えです。
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DiFramework
{
    /// <summary>
    /// <para>ホストプログラムが生成するクラスであることを示します。</para>
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InjectableAttribute : Attribute
    {
    }

    /// <summary>
    /// <para>アセンブリから <see cref="InjectableAttribute"/> の付いたクラスを生成します。</para>
    /// </summary>
    public static class Loader
    {
        /// <summary>
        /// <para>指定されたアセンブリのうち <typeparamref name="T"/> を継承する Injectable なクラスをすべて生成します。</para>
        /// </summary>
        public static List<T> Load<T>(Assembly assembly)
        {
            var result = new List<T>();
            foreach (var type in assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof(T).IsAssignableFrom(type) && type.IsDefined(typeof(InjectableAttribute), false))
                    result.Add((T) Activator.CreateInstance(type, true));
            }
            return result;
        }
    }
}
