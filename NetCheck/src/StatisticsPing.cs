/*
 * The pings run inside the constructor, so creating the object blocks for up to count times the
 * 500 ms timeout; the finished object only holds results. ToString formats sent, received, lost
 * and min/avg/max round-trip times in one line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace NetCheck
{
    /// <summary>
    /// Sends count pings to one host and keeps how many were sent and answered, with the
    /// round-trip times of the answers.
    /// </summary>
    public class StatisticsPing
    {
        const int TimeoutMilliseconds = 500;

        public StatisticsPing(string host, string comment, int count)
        {
            Host = host;
            Comment = comment;
            RoundtripTimes = new List<long>();
            using (var ping = new Ping())
            {
                for (var i = 0; i < count; i++)
                {
                    // Sent is counted before the send, so a ping that throws or gets no reply
                    // counts as lost.
                    Sent++;
                    try
                    {
                        var reply = ping.Send(host, TimeoutMilliseconds);
                        // Replies with any status other than Success add no time and so count as
                        // lost.
                        if (reply.Status == IPStatus.Success)
                        {
                            RoundtripTimes.Add(reply.RoundtripTime);
                        }
                    }
                    catch (PingException)
                    {
                    }
                }
            }
        }

        public string Host { get; private set; }
        public string Comment { get; private set; }
        public int Sent { get; private set; }
        /// <summary>
        /// Received always equals the number of times kept.
        /// </summary>
        public int Received { get { return RoundtripTimes.Count; } }
        public List<long> RoundtripTimes { get; private set; }

        public override string ToString()
        {
            // With no replies "-" is shown, since Min on an empty list throws. The average is
            // rounded to whole ms: 10, 11 and 13 give "10/11/13ms".
            var times = Received == 0 ? "-" : string.Format("{0}/{1:0}/{2}ms",
                RoundtripTimes.Min(), RoundtripTimes.Average(), RoundtripTimes.Max());
            return string.Format("{0}({1}) 送信 {2} 受信 {3} 損失 {4} 最小/平均/最大 {5}",
                Host, Comment, Sent, Received, Sent - Received, times);
        }
    }
}
