/*
 * Collects timing and count statistics for WCF calls. Wrap starts a stopwatch and returns an
 * IDisposable; disposing it records the elapsed time and logs the call. The time goes into a
 * per-minute bucket in StatData, keyed by interface type. When client extra data is given, Wrap
 * also counts one-way and two-way calls per host and port in MethodStatData. To do this it caches
 * each method's one-way flag in MethodProperties. GetStatInfo either sums the buckets for the last
 * few minutes, or returns the per-host counters and can reset them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Solrovia.Diagnostics;
using Solrovia.Utilities;

namespace WcfLib
{
    public static class WcfStat
    {
        public enum CallType
        {
            Undefined,
            Server,
            Client,
            Callback
        }

        /// <summary>
        /// Holds the call count and total elapsed milliseconds for one interface, both inside a
        /// single minute bucket and in the summed result.
        /// </summary>
        public class InterfaceStatInfo
        {
            public InterfaceStatInfo(CallType callType, int totalCalls, long totalMilliseconds)
            {
                CallType = callType;
                TotalCalls = totalCalls;
                TotalMilliseconds = totalMilliseconds;
            }

            /// <summary>
            /// Copies the values so that summing in GetStatInfo does not change the entries stored
            /// in StatData.
            /// </summary>
            public InterfaceStatInfo(InterfaceStatInfo other)
            {
                CallType = other.CallType;
                TotalCalls = other.TotalCalls;
                TotalMilliseconds = other.TotalMilliseconds;
            }

            /// <summary>
            /// Set only when the entry is created, so it reflects the first call recorded for that
            /// interface in that minute.
            /// </summary>
            public CallType CallType { get; private set; }
            public int TotalCalls { get; set; }
            public long TotalMilliseconds { get; set; }
        }

        /// <summary>
        /// Identifies the host, port and contract method of a client call, for the per-host one-way
        /// and two-way counters.
        /// </summary>
        public class ClientExtraData
        {
            public ClientExtraData(string host, int port, MethodInfo methodInfo)
            {
                Host = host;
                Port = port;
                MethodInfo = methodInfo;
            }

            public string Host { get; private set; }
            public int Port { get; private set; }
            public MethodInfo MethodInfo { get; private set; }
        }

        /// <summary>
        /// Each entry is a minute timestamp with per-interface totals, and new minutes are appended
        /// at the end. NotifyCall reuses the last entry, and GetStatInfo walks backwards from it.
        /// </summary>
        internal static readonly IList<Tuple<DateTime, IDictionary<Type, InterfaceStatInfo>>> StatData = new List<Tuple<DateTime, IDictionary<Type, InterfaceStatInfo>>>();
        /// <summary>
        /// Methods without an OperationContract attribute are never stored, so they are looked up
        /// again on every call.
        /// </summary>
        internal static readonly IDictionary<MethodInfo, bool> MethodProperties = new Dictionary<MethodInfo, bool>(); // if method is one way or not
        /// <summary>
        /// Keyed by host and port. Item1 counts one-way calls and Item2 counts two-way calls.
        /// </summary>
        internal static readonly IDictionary<Tuple<string, int>, Tuple<uint, uint>> MethodStatData = new Dictionary<Tuple<string, int>, Tuple<uint, uint>>();

        private static readonly object sync = new object();

        public static IDictionary<Type, InterfaceStatInfo> GetStatInfo(int numLastMinutes)
        {
            lock (sync)
            {
                // Example: numLastMinutes 5 at 10:07:30 gives 10:02:30, which rounds to 10:02.
                // Buckets 10:02 through 10:07 are summed, including the partial current minute.
                DateTime from = DateTime.Now.AddMinutes(-numLastMinutes);
                return GetStatInfo(from);
            }
        }

        /// <summary>
        /// Returns null when nothing has been counted for this host and port. With reset, the
        /// returned tuple still holds the values from before the reset.
        /// </summary>
        public static Tuple<uint, uint> GetStatInfo(string host, int port, bool reset)
        {
            lock (sync)
            {
                var key = new Tuple<string, int>(host, port);
                Tuple<uint, uint> result;
                if (MethodStatData.TryGetValue(key, out result))
                {
                    if (reset)
                        MethodStatData[key] = new Tuple<uint, uint>(0, 0);
                }
                return result;
            }
        }

        /// <summary>
        /// The one-way or two-way count is made at once, but the timing is only recorded when the
        /// returned object is disposed.
        /// </summary>
        public static IDisposable Wrap(CallType callType, Type interfaceType, string methodName, ISolroviaLogger logger, ClientExtraData clientExtraData = null)
        {
            if (clientExtraData != null)
            {
                lock (sync)
                {
					// Stays null when the method has no OperationContract, and in that case
					// nothing is counted.
					bool? isOneway = null;
                    bool cachedIsOneway; 
                    if (!MethodProperties.TryGetValue(clientExtraData.MethodInfo, out cachedIsOneway))
                    {
						var attrs = clientExtraData.MethodInfo.GetCustomAttributes<OperationContractAttribute>();
						if (attrs == null || !attrs.Any())
						{
							logger.Debug(() => $"interface={interfaceType.Name} method={methodName}: no OperationContract attribute");
						}
						else
						{
							MethodProperties[clientExtraData.MethodInfo] = cachedIsOneway = attrs.First().IsOneWay;
                            isOneway = cachedIsOneway;
						}
                    }
                    else { isOneway = cachedIsOneway; }
					if (isOneway.HasValue)
					{
						var key = new Tuple<string, int>(clientExtraData.Host, clientExtraData.Port);
						Tuple<uint, uint> methodCounters;
						if (!MethodStatData.TryGetValue(key, out methodCounters))
							methodCounters = new Tuple<uint, uint>(0, 0);

						// Example: with counters (3, 7), a two-way call stores (3, 8) and a
						// one-way call stores (4, 7).
						MethodStatData[key] = isOneway.Value
												  ? new Tuple<uint, uint>(methodCounters.Item1 + 1, methodCounters.Item2)
												  : new Tuple<uint, uint>(methodCounters.Item1, methodCounters.Item2 + 1);
					}
                }
            }

            // Measures from here until the returned object is disposed.
            var stopWatch = new Stopwatch();
            stopWatch.Start();

            IDisposable result = new DisposableAction(() =>
                                                          {
                                                              stopWatch.Stop();
                                                              notify(callType, interfaceType, stopWatch.ElapsedMilliseconds);
                                                              string hostAndPort = clientExtraData == null ? String.Empty : " on " + clientExtraData.Host + ":" + clientExtraData.Port;
                                                              // Calls under 2000 ms are logged at debug level,
                                                              // while longer ones are logged as warnings with an
                                                              // event id.
                                                              if (stopWatch.ElapsedMilliseconds < 2000)
                                                                  logger.Debug(() => String.Format("Called method={0}.{1}{2} {3} msecs", interfaceType.Name, methodName, hostAndPort, stopWatch.ElapsedMilliseconds));
                                                              else
                                                                  logger.WarnFormat(EventId.NotifyStubExecutionTime, "Called method={0}.{1}{2} {3} msecs - long operation", interfaceType.Name, methodName, hostAndPort, stopWatch.ElapsedMilliseconds);
                                                          });
            return result;
        }

        internal static void NotifyCall(DateTime timeStamp, CallType callType, Type wcfInterface, long msecs)
        {
            // Example: 10:07:45.300 becomes 10:07:00, so every call in that minute shares one
            // bucket.
            DateTime roundedMinute = roundToMinute(timeStamp);

            lock (sync)
            {
                IDictionary<Type, InterfaceStatInfo> perType;
                // Only the newest bucket is checked; a timestamp in any other minute appends a new
                // bucket.
                if (StatData.Any() && StatData.Last().Item1 == roundedMinute)
                {
                    perType = StatData.Last().Item2;
                }
                else
                {
                    perType = new Dictionary<Type, InterfaceStatInfo>();
                    StatData.Add(new Tuple<DateTime, IDictionary<Type, InterfaceStatInfo>>(roundedMinute, perType));
                }

                InterfaceStatInfo info;
                if (perType.TryGetValue(wcfInterface, out info))
                {
                    // Updates the stored object in place, since InterfaceStatInfo is a reference
                    // type.
                    perType[wcfInterface].TotalCalls++;
                    perType[wcfInterface].TotalMilliseconds += msecs;
                }
                else
                {
                    perType[wcfInterface] = new InterfaceStatInfo(callType, 1, msecs);
                }
            }
        }

        /// <summary>
        /// Split the stat data into a dictionary, sorted by WCF interface
        /// </summary>
        internal static IDictionary<Type, InterfaceStatInfo> GetStatInfo(DateTime from)
        {
            // Reads StatData without taking the lock itself; the public overload calls it while
            // holding sync.
            IDictionary<Type, InterfaceStatInfo> result = new Dictionary<Type, InterfaceStatInfo>();

            // The times are rounded up to the minute, otherwise this won't work.
            from = roundToMinute(from);
            // Goes from newest to oldest and stops at the first bucket older than the rounded
            // start.
            for (int i = (StatData.Count - 1); i >= 0; i--)
            {
                Tuple<DateTime, IDictionary<Type, InterfaceStatInfo>> statDataItem = StatData[i];
                if (statDataItem.Item1 < from)
                {
                    // Don't go past the limit
                    break;
                }
                else
                {
                    // Add to diagnostics table
                    foreach (KeyValuePair<Type, InterfaceStatInfo> pair in statDataItem.Item2)
                    {                        
                        InterfaceStatInfo info;
                        if (result.TryGetValue(pair.Key, out info))
                        {
                            result[pair.Key].TotalCalls += pair.Value.TotalCalls;
                            result[pair.Key].TotalMilliseconds += pair.Value.TotalMilliseconds;
                        }
                        else
                        {
                            // Stores a copy so that adding later buckets does not change the
                            // stored minute data.
                            result[pair.Key] = new InterfaceStatInfo(pair.Value);                            
                        }
                    }
                }
            }

            return result;
        }

        private static DateTime roundToMinute(DateTime timeStamp)
        {
            // Drops the seconds and sub-second ticks; the result has an unspecified DateTimeKind.
            return new DateTime(timeStamp.Year, timeStamp.Month, timeStamp.Day, timeStamp.Hour, timeStamp.Minute, 0);
        }

        private static void notify(CallType callType, Type wcfInterface, long msecs)
        {
            // The timestamp is taken at dispose time, so a call that crosses a minute boundary is
            // counted in the later minute.
            NotifyCall(DateTime.Now, callType, wcfInterface, msecs);
        }
    }
}
