/*
 * Computes how long to wait before reconnecting to a stream after failures. A factory fixes the
 * step, the cap and whether growth is linear or doubling. RespondError is called on each failure
 * and returns the next wait, and RespondSuccess resets the state after a good connection. Network
 * errors give 250, 500, 750 … ms, reaching the 16000 cap at the 64th error in a row. HTTP errors
 * give 10000, 20000, 40000, 80000, 160000, then 240000 from then on.
 */
using System;

namespace Ixrodor.Providers.Twitter
{
    /// <summary>
    /// <para>ストリームAPIへの再接続までの待機時間を求めるバックオフ処理を提供します。</para>
    /// </summary>
    internal sealed class TwitterBackOffAlgorithm
    {
        private readonly int initialMilliseconds;
        private readonly int maximumMilliseconds;
        private readonly bool exponential;
        /// <summary>
        /// Zero means no error since creation or since the last success. RespondError uses that to
        /// start again from the initial step.
        /// </summary>
        private int waitMilliseconds;
        /// <summary>
        /// Counts errors since the last success; it has no cap, unlike the wait.
        /// </summary>
        private int chainCount;

        private TwitterBackOffAlgorithm(int initialMilliseconds, int maximumMilliseconds, bool exponential)
        {
            this.initialMilliseconds = initialMilliseconds;
            this.maximumMilliseconds = maximumMilliseconds;
            this.exponential = exponential;
        }

        /// <summary>
        /// <para>ネットワークエラー用に、250ミリ秒ずつ線形に16秒まで延ばすバックオフを生成します。</para>
        /// </summary>
        public static TwitterBackOffAlgorithm CreateForNetworkError()
        {
            return new TwitterBackOffAlgorithm(250, 16000, false);
        }

        /// <summary>
        /// <para>HTTPエラー用に、10秒から倍々に240秒まで延ばすバックオフを生成します。</para>
        /// </summary>
        public static TwitterBackOffAlgorithm CreateForHttpError()
        {
            return new TwitterBackOffAlgorithm(10000, 240000, true);
        }

        /// <summary>
        /// <para>最後の成功から連続したエラーの回数を返します。</para>
        /// </summary>
        public int ChainCount { get { return this.chainCount; } }

        /// <summary>
        /// <para>接続の成功を通知し、待機時間と連続回数を初期化します。</para>
        /// </summary>
        public void RespondSuccess()
        {
            this.waitMilliseconds = 0;
            this.chainCount = 0;
        }

        /// <summary>
        /// <para>エラーを通知し、次の接続までの待機時間を返します。</para>
        /// </summary>
        /// <returns>次の接続までに待機するミリ秒数。</returns>
        public int RespondError()
        {
            ++this.chainCount;
            // The first error after a reset always returns the initial step, whichever growth mode
            // is in use.
            if (this.waitMilliseconds == 0)
                this.waitMilliseconds = this.initialMilliseconds;
            else if (this.exponential)
                this.waitMilliseconds *= 2;
            else
                this.waitMilliseconds += this.initialMilliseconds;
            // Clamping on every call keeps the wait at or below the cap. For example, the
            // exponential wait 160000 doubles to 320000 and is cut to 240000; after that each
            // doubling is cut back again, so the value never grows past the cap.
            this.waitMilliseconds = Math.Min(this.waitMilliseconds, this.maximumMilliseconds);
            return this.waitMilliseconds;
        }
    }
}
