namespace WcfLib
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading;
    using DynamicProxyImplementation;
    using Solrovia.Diagnostics;
    using Solrovia.Serialization;


    /// <summary>
    /// Proxy for WCF enabled pass through channels
    /// </summary>
    public abstract class TypedDynamicProxy : DynamicProxy
    {
        /// <summary>
        /// Set message
        /// </summary>
        /// <param name="interfaceType">Interface type</param>
        /// <param name="methodName">The method name</param>
        /// <param name="value">The property</param>
        /// <returns>true if succeeded, false otherwise</returns>
        protected override bool TrySetMember(Type interfaceType, string methodName, object value)
        {
            // not supported by pass through channels...
            return true;
        }

        /// <summary>
        /// Get message property
        /// </summary>
        /// <param name="interfaceType">Interface type</param>
        /// <param name="methodName">The method name</param>
        /// <param name="result">Property result</param>
        /// <returns>true if succeeded, false otherwise</returns>
        protected override bool TryGetMember(Type interfaceType, string methodName, out object result)
        {
            // not supported by pass through channels...
            result = null;

            return true;
        }

        /// <summary>
        /// Set property / event
        /// </summary>
        /// <param name="interfaceType">Interface type</param>
        /// <param name="methodName">The method name</param>
        /// <param name="value">Property value</param>
        /// <returns>true if succeeded, false otherwise</returns>
        protected override bool TrySetEvent(Type interfaceType, string methodName, object value)
        {
            // not supported by pass through channels...
            return true;
        }
    }

    /// <summary>
    /// Proxy for WCF enabled pass through channels (Client Side)
    /// </summary>
    public class TypedDynamicProxyClient<TDirectInterface> : TypedDynamicProxy
        where TDirectInterface : class
    {
        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>The logger.</value>
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets or sets the direct interface.
        /// </summary>
        /// <value>The direct interface.</value>
        public TDirectInterface DirectInterface { get; set; }

        /// <summary>
        /// Gets or sets the name of the host.
        /// </summary>
        /// <value>The name of the host.</value>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the server port.
        /// </summary>
        /// <value>The server port.</value>
        public int ServerPort { get; set; }

        /// <summary>
        /// Call the selected function
        /// </summary>
        /// <param name="interfaceType">Interface type</param>
        /// <param name="methodName">The method name</param>
        /// <param name="args">The args to pass to the function</param>
        /// <param name="result">Return value of function</param>
        /// <returns>true if succeeded, false otherwise</returns>
        protected override bool TryInvokeMember(Type interfaceType, string methodName, object[] args, out object result)
        {
            MethodInfo info = interfaceType.GetMethod(methodName);
            
            try
            {
                using (WcfStat.Wrap(WcfStat.CallType.Client, interfaceType, methodName, log, new WcfStat.ClientExtraData(this.HostName, this.ServerPort, info)))
                {
                    result = info.Invoke(this.DirectInterface, args);
                }
                return true;
            }
            catch (Exception ex) 
            {
                Exception exception = ex.InnerException;

                // To support SerialiseExceptionWithAppendedStackTrace
                FaultException faultException = exception as FaultException;
                if (faultException != null)
                {
                    var serialException = Convert.FromBase64String(faultException.Message);
                    var rebuiltException = SerializationUtil.DeserializeFromByteArrayUsingBinaryFormatter<Exception>(serialException);

                    using (SolroviaLogger.DisableLoggingStackForVerboseExceptions())
                    {
                        log.Error($"Failed to call method={interfaceType.Name}.{methodName}", rebuiltException);
                    }

                    // re-throw the exception
                    throw rebuiltException;
                }

                using (SolroviaLogger.DisableLoggingStackForVerboseExceptions())
                {
                    log.Error($"Failed to call method={interfaceType.Name}.{methodName}", exception);
                }

                if (exception is CommunicationException || exception is TimeoutException)
                {
                    // if it was a communication or timeout exception, 
                    // abort the channel if possible, and throw the exception...
                    ICommunicationObject communicationObject = this.DirectInterface as ICommunicationObject;

                    if (communicationObject != null)
                    {
                        communicationObject.Abort();
                    }

                    result = null;
                    throw exception;
                }

                if (exception != null)
                {
                    // throw wcf level exception..
                    result = null;
                    throw exception;
                }

                // can only get here if we couldn't recognise the exception - try to throw once more....
                log.Warn("Throwing an unrecognised exception received from server");
                throw;
            }
        }
    }

    /// <summary>
    /// Proxy for WCF enabled pass through channels (Server Side)
    /// </summary>
    public class TypedDynamicProxyServer<TDirectInterface> : TypedDynamicProxy
        where TDirectInterface : class
    {
        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>The logger.</value>
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets or sets the host.
        /// </summary>
        /// <value>The host.</value>
        public TDirectInterface Host { get; set; }

        /// <summary>
        /// Call the selected function
        /// </summary>
        /// <param name="interfaceType">Interface type</param>
        /// <param name="methodName">The method name</param>
        /// <param name="args">The args to pass to the function</param>
        /// <param name="result">Return value of function</param>
        /// <returns>true if succeeded, false otherwise</returns>
        protected override bool TryInvokeMember(Type interfaceType, string methodName, object[] args, out object result)
        {
            MethodInfo info = interfaceType.GetMethod(methodName);

            try
            {
                using (WcfStat.Wrap(WcfStat.CallType.Server, interfaceType, methodName, log))
                {
                    result = info.Invoke(this.Host, args);
                }
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                    log.Error(string.Format("Failed to call method={0}.{1}", interfaceType.Name, methodName), ex.InnerException);
                else
                    log.Warn("Unexpected exception type", ex);

                throw;
            }
            WcfDelayManager.Wait();
            return true;
        }
    }

    /// <summary>
    /// This class forces a typed dynamic proxy to always respond on a sequential queue
    /// </summary>
    /// <typeparam name="TDirectInterface">the typed direct interface</typeparam>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, 
                     ConcurrencyMode = ConcurrencyMode.Single, 
                     IncludeExceptionDetailInFaults = true)]
    public class TypedDynamicProxyServerConcurrencyModeSingle<TDirectInterface> : TypedDynamicProxyServer<TDirectInterface>
        where TDirectInterface : class
    {
        
    }

    /// <summary>
    /// This class forces a typed dynamic proxy to always respond on a multi-threaded queue
    /// </summary>
    /// <typeparam name="TDirectInterface">the typed direct interface</typeparam>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, 
                     ConcurrencyMode = ConcurrencyMode.Multiple,
                     IncludeExceptionDetailInFaults = true)]
    public class TypedDynamicProxyServerConcurrencyModeMultiple<TDirectInterface> : TypedDynamicProxyServer<TDirectInterface>
        where TDirectInterface : class
    {

    }

    /// <summary>
    /// This class manages a delay between local and remote WCF communications
    /// </summary>
    public static class WcfDelayManager
    {
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static bool enabled = false;
        private const string WATCH_FILE = "watch.txt";
        private static readonly string path;
        private static int delay;
        private static readonly AutoResetEvent handle;

        static WcfDelayManager()
        {
            if (enabled)
            {
                handle = new AutoResetEvent(false);

                Uri u = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase);
                var appDir = new FileInfo(u.AbsolutePath).Directory.FullName;
                path = Path.Combine(appDir, WATCH_FILE);
                calculateDelay();

                FileSystemWatcher watcher = new FileSystemWatcher(appDir)
                {
                    Filter = WATCH_FILE
                };

                watcher.Created += watcherAction;
                watcher.Changed += watcherAction;
                watcher.Deleted += watcherAction;
                watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Blocks if delay is on.
        /// <para>A delay is configured by a watch file residing in the application directory
        /// called 'watch'. If the contents are an integer, it pauses that interval, 
        /// else it doesn't pause.</para>
        /// </summary>
        public static void Wait()
        {
            if (!enabled || delay == 0) return;

            log.Debug(() => $"delaying for {delay} msecs");

            handle.WaitOne(delay);
        }

        /// <summary>
        /// Watchers the action.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private static void watcherAction(object sender, FileSystemEventArgs e)
        {
            calculateDelay();
        }

        /// <summary>
        /// Calculates the delay.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        private static void calculateDelay()
        {
            int newDelay;
            if (!File.Exists(path))
            {
                newDelay = 0;
            }
            else
            {
                try
                {
                    using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (StreamReader reader = new StreamReader(fileStream))
                        {
                            var result = reader.ReadToEnd();
                            newDelay = int.Parse(result);
                        }
                    }
                }
                catch (Exception)
                {
                    newDelay = 0;
                }
            }

            if (newDelay != delay)
            {
                delay = newDelay;
                if (delay == 0)
                    log.Debug("cancel delaying");
                else
                    log.Debug(() => $"delay={delay}");

                handle.Set();
            }
        }
    }
}
