/*
 * Small extension methods that drain a concurrent queue into a list, dispose the resources dropped
 * between two sets, send a whole byte array over UDP and scale a time span.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

#endregion

namespace IdleCloser.Common
{
    public static class Helpers
    {
        public static List<T> TakeAll<T>(this ConcurrentQueue<T> queue)
        {
            var result = new List<T>();
            T item;

            // The loop stops at the first failed dequeue, so items that other threads enqueue
            // during the loop may or may not be included.
            while (queue.TryDequeue(out item))
            {
                result.Add(item);
            }

            return result;
        }

        public static void DisposeAllNotIn<T>(this HashSet<T> oldResources, HashSet<T> newResources)
                where T : IDisposable
        {
            foreach (var resource in oldResources.Where(p => !newResources.Contains(p)))
            {
                resource.Dispose();
            }
        }

        public static void Send(this UdpClient udp, byte[] bytes, IPEndPoint endPoint)
        {
            udp.Send(bytes, bytes.Length, endPoint);
        }

        public static TimeSpan Times(this TimeSpan span, int times)
        {
            return TimeSpan.FromTicks(span.Ticks*times);
        }
    }
}
