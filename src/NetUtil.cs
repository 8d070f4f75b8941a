namespace WcfLib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Network Utilities
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Util", Justification = "Too many changes.")]
    public static class NetUtil 
    {
        /// <summary>
        /// The bytesperlong
        /// </summary>
        private const int bytesperlong = 4;
        /// <summary>
        /// The bitsperbyte
        /// </summary>
        private const int bitsperbyte = 8;

        #region Ip Address Lookup

        /// <summary>
        /// Gets the IP address that the current machine is listening on.
        /// <para>If the current machine is bound to multiple active IP addresses, 
        /// then the first one encountered will be returned.</para>
        /// <para>This is a common option for Stand Alone and also forms the fallback when matching IP address to subnet mask fails.</para>
        /// </summary>
        /// <returns>IP address</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Does expensive operations (DNS lookup).")]
        public static IPAddress GetFirstLocalIPAddress()
        {
            return GetIPAddressForClient(Dns.GetHostName(), false);
        }

        /// <summary>
        /// Given a configured IP address or DNS name check if either is in the same subnet 
        /// that the machine is currently operational on and bound to.
        /// </summary>
        /// <param name="configIPAddressOrDnsName">IP address (can be loopback) or DNS name (that machine
        /// can resolve to IP address on any operational IP addresses).</param>
        /// <param name="matchSubnet">Try to match subnet, falls back to first available IP address.</param>
        /// <returns>
        /// IP address is (and can be matched to subnet mask on any IP bindings) or 
        /// DNS name can be resolved to IP address on any IP bindings. If none can
        /// be match subnet the the first available IP address if found. If machine
        /// is not operating then <see cref="IPAddress.None"/> is returned.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "AddressOr")]
        public static IPAddress GetIPAddressForClient(string configIPAddressOrDnsName, bool matchSubnet)
        {
            IPAddress ipAddress = IPAddress.None;

            if (string.IsNullOrEmpty(configIPAddressOrDnsName))
            {
                ipAddress = GetFirstLocalIPAddress();
            }
            else
            {
                if (!IPAddress.TryParse(configIPAddressOrDnsName, out ipAddress))
                {
                    ipAddress = IPAddress.None;

                    try
                    {
                        // user specified a dns name, try to translate this to an IP address
                        IPAddress[] dnsIpAddresses = Dns.GetHostAddresses(configIPAddressOrDnsName);

                        IPAddress firstIpAddress = IPAddress.None;

                        // loop through IP addresses of the DNS Name, use the first one, which matches the subnet...
                        foreach (IPAddress dnsIpAddress in dnsIpAddresses)
                        {
                            // only IPv4 bindings are allowed for non-loopback mode
                            if (dnsIpAddress.AddressFamily != AddressFamily.InterNetwork)
                            {
                                continue;
                            }

                            // save first IP in case we don't match subnet
                            if (firstIpAddress.Equals(IPAddress.None))
                                firstIpAddress = dnsIpAddress;

                            // skip if loopback, do this only the first time as we may fallback
                            // onto the loopback address.
                            if (IPAddress.IsLoopback(dnsIpAddress))
                            {
                                continue;
                            }

                            if (matchSubnet)
                            {
                                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                                {
                                    // can only use active network interfaces
                                    if (networkInterface.OperationalStatus != OperationalStatus.Up)
                                    {
                                        continue;
                                    }

                                    foreach (UnicastIPAddressInformation addressInfo in networkInterface.GetIPProperties().UnicastAddresses)
                                    {
                                        // we have seen examples where this can be null, unclear if its a Mono bug or DHCP related
                                        if (addressInfo.Address == null)
                                        {
                                            continue;
                                        }

                                        // only IPv4 bindings are allowed for non-loopback mode
                                        // so the mask will be as well.
                                        if (addressInfo.Address.AddressFamily != AddressFamily.InterNetwork)
                                        {
                                            continue;
                                        }

                                        // have seen cases in Mono where the Mask is null
                                        if (!addressInfo.Address.Equals(dnsIpAddress) && addressInfo.IPv4Mask == null)
                                        {
                                            continue;
                                        }

                                        // is this IP address in the subnet?
                                        // - no, then try the next one
                                        if (!addressInfo.Address.Equals(dnsIpAddress) && !InSameSubnetRange(addressInfo.Address, dnsIpAddress, addressInfo.IPv4Mask))
                                        {
                                            continue;
                                        }

                                        // ok, matched subnet use it
                                        ipAddress = dnsIpAddress;
                                        break;
                                    }

                                    // time to stop
                                    if (!ipAddress.Equals(IPAddress.None))
                                    {
                                        break;
                                    }

                                } // more network interfaces?
                            } // matching subnet?
                            else
                                ipAddress = dnsIpAddress;

                            // time to stop?
                            if (!ipAddress.Equals(IPAddress.None))
                            {
                                break;
                            }
                        }

                        // did not match subnet so just go with first IP
                        if (ipAddress.Equals(IPAddress.None))
                            ipAddress = firstIpAddress;
                    }
                    catch (ArgumentNullException)
                    {
                        // eat me
                    }
                    catch (ArgumentOutOfRangeException) { }
                    catch (SocketException) { }
                    catch (ArgumentException) { }
                }
            }

            return ipAddress;
        }

        /// <summary>
        /// Gets the IP end point for client.
        /// </summary>
        /// <param name="configIPAddressOrDnsNameAndPort">The config IP address or DNS name and port.</param>
        /// <param name="matchSubnet">if set to <c>true</c> [match subnet].</param>
        /// <returns>IP endpoint</returns>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "AddressOr")]
        public static IPEndPoint GetIPEndPointForClient(string configIPAddressOrDnsNameAndPort, bool matchSubnet)
        {            
            // split the given string "10.8.3.5:9512" into address & port
            var re = new Regex(@"^(.*):(\d+)$");
            Match m = re.Match(configIPAddressOrDnsNameAndPort);
            string address = m.Groups[1].Value;
            int port = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);

            var endpoint = new IPEndPoint(GetIPAddressForClient(address, matchSubnet), port);

            return endpoint;
        }

        /// <summary>
        /// Gets the first IP address for given hostname.
        /// </summary>
        /// <param name="hostname">The hostname.</param>
        /// <returns>First IP address for given hostname, this can be the Loopback, first IPv6 address or none</returns>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "hostname")]
        public static IPAddress GetFirstIPAddressFor(string hostname)
        {
            IPAddress result = IPAddress.None;

            if (string.IsNullOrEmpty(hostname))
            {
                // Loop back IPv4 address.
                result = IPAddress.Loopback;
            }
            else
            {
                try
                {
                    // user specified a dns name, try to translate this to an IP address
                    IPAddress[] ipAddresses = Dns.GetHostAddresses(hostname);

                    // loop back to interface address.
                    foreach (IPAddress ip in ipAddresses)
                    {
                        // only ipv4
                        if (ip.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }

                        result = ip;

                        // attempt to use non-loopback if available, otherwise
                        // fallback to loopback address.
                        if (!IPAddress.IsLoopback(ip))
                        {
                            break;
                        }
                    }
                }
                catch (ArgumentNullException) { }
                catch (ArgumentOutOfRangeException) { }
                catch (SocketException) { }
                catch (ArgumentException) { }
            }

            return result;
        }

        /// <summary>
        /// Determines if IP addresses are in same subnet range.
        /// </summary>
        /// <param name="ipaddr1">The first IP address.</param>
        /// <param name="ipaddr2">The second IP address.</param>
        /// <param name="subnetMask">subnet mask.</param>
        /// <returns>true if in same subnet, false otherwise</returns>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "ipaddr")]
        public static bool InSameSubnetRange(IPAddress ipaddr1, IPAddress ipaddr2, IPAddress subnetMask)
        {
            byte[] ipAddress1 = ipaddr1.GetAddressBytes();
            byte[] ipAddress2 = ipaddr2.GetAddressBytes();
            byte[] mask = subnetMask.GetAddressBytes();

            // normalise first IP address with subnet
            for (int i = 0; i < ipAddress1.Length; i++)
                ipAddress1[i] = (byte)(ipAddress1[i] & mask[i]);

            // normalise second IP address with subnet
            for (int i = 0; i < ipAddress2.Length; i++)
                ipAddress2[i] = (byte)(ipAddress2[i] & mask[i]);

            // check that lengths are the same
            if (ipAddress1.Length != ipAddress2.Length) return false;

            // lengths are the same so check on a per byte
            // and check that they match
            for (int i = 0; i < ipAddress1.Length; i++)
                if (ipAddress1[i] != ipAddress2[i]) return false;

            // a match
            return true;
        }
        #endregion
        #region Network Machine

        /// <summary>
        /// Gets all operation IP addresses for available local adapters.
        /// <para>An operational IP address is bound to a adapter and is available for use.</para>
        /// </summary>
        /// <returns>IP addresses for available local adapters</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Does expensive operations (DNS lookup).")]
        public static IPAddress[] GetAllLocalOperationalIPAddresses()
        {
            List<IPAddress> ips = new List<IPAddress>();

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation addressInfo in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    // only IPv4 bindings are allowed for the portal
                    if (addressInfo.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    ips.Add(addressInfo.Address);
                }
            }

            return ips.ToArray();
        }

        /// <summary>
        /// Determines whether the specified host is on this machine.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <returns>
        ///   <c>true</c> if the specified host is this machine; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsThisMachine(string host)
        {
            IPAddress ipAddress = GetIPAddressForClient(host, true);

            // collect the ip address of this machine...
            IPAddress[] ipAddresses = GetAllLocalOperationalIPAddresses();

            // does this circuit share the same IP address as the portal server?
            return ipAddresses.Contains(ipAddress);
        }

        #endregion

        #region TCP

        /// <summary>
        /// Determines whether there is a listener to which we can connect listening
        /// at the given address.
        /// </summary>
        /// <param name="host">The host address.</param>
        /// <param name="port">The port.</param>
        /// <param name="timeout">The timeout (in milliseconds).</param>
        /// <returns>Nothing if connection achieve, <see cref="TimeoutException"/> in time out, <see cref="Exception"/> on any other error</returns>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static Task<bool> IsListening(string host, int port, int timeout)
        {
            TaskCompletionSource<bool> tsc = new TaskCompletionSource<bool>();

            Task.Run(() =>
            {
                using (TcpClient client = new TcpClient())
                {
                    try
                    {
                        var result = client.BeginConnect(host, port, null, null);
                        var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(timeout));

                        if (success)
                        {
                            if (client.Connected)
                            {
                                client.Close();
                                tsc.SetResult(true);
                            }
                            else
                            {
                                tsc.SetResult(false);
                            }
                        }
                        else
                        {
                            tsc.SetException(new TimeoutException());
                        }
                    }
                    catch (Exception exception)
                    {
                        tsc.SetException(exception);
                    }
                } // using
            });

            return tsc.Task;
        }

        /// <summary>
        /// Platform independent method for getting the Dns name or IP address
        /// </summary>
        /// <returns>the computer's DNS name or IP address</returns>
        public static string GetDnsNameOrIPAddress()
        {
            // take the first non-loopback address
            string hostName = string.Empty;
            try
            {
                hostName = Dns.GetHostName();
            }
            catch
            {
                // eat the exception as Dns.GetHostName() does not seem to cope on OSX
            }

            if (string.IsNullOrEmpty(hostName))
                hostName = GetFirstIPAddressFor(null).ToString();

            return hostName;
        }

        #region Windows Specific

        /// <summary>
        /// Windows only, sets keepalive option
        /// </summary>
        /// <param name="sock">the socket</param>
        /// <param name="time">the keepalive time (in ms)</param>
        /// <param name="interval">the keep interval (in ms)</param>
        /// <returns>false if there is a failure</returns>
        internal static bool SetKeepAlive(Socket sock, ulong time, ulong interval)
        {
            try
            {
                // Windows supports IOControl
                byte[] keepAlive = new byte[bytesperlong * 3];

                // Pack the byte array
                ulong[] lAuxVal = new ulong[3];

                // Disable keep alive if either time or interval is zero
                if (time == 0 || interval == 0)
                {
                    lAuxVal[0] = 0;
                }
                else
                {
                    lAuxVal[0] = 1;
                }

                // Copy the specified values
                lAuxVal[1] = time;
                lAuxVal[2] = interval;

                for (int index = 0; index < lAuxVal.Length; index++)
                {
                    keepAlive[(index * bytesperlong) + 3] = (byte)((lAuxVal[index] >> (bitsperbyte * 3)) & 0xFF);
                    keepAlive[(index * bytesperlong) + 2] = (byte)((lAuxVal[index] >> (bitsperbyte * 2)) & 0xFF);
                    keepAlive[(index * bytesperlong) + 1] = (byte)((lAuxVal[index] >> bitsperbyte) & 0xFF);
                    keepAlive[(index * bytesperlong) + 0] = (byte)((lAuxVal[index] >> 0) & 0xFF);
                }

                // Pack the byte array
                byte[] inOptionValues = keepAlive;

                // Create a new byte array (need to clear the old values)
                byte[] outOptionValues = BitConverter.GetBytes(0);

                // Call to WinSocket
                sock.IOControl(IOControlCode.KeepAliveValues, inOptionValues, outOptionValues);
            }
            catch
            {
                return false;
            }

            // If we got to here then we've been successful
            return true;
        }

        #endregion


        #endregion
        #region Platform Checks


        /// <summary>
        /// The Microsoft's Windows Vista (or higher versions) OS's base version number
        /// </summary>
        private static readonly Version baseVistaVersion = new Version(6, 0, 6000);

        /// <summary>
        /// Determines whether the current OS is Windows Vista or higher.
        /// </summary>
        /// <returns><c>true</c> if Windows Vista of higher; otherwise, <c>false</c>.</returns>
        internal static bool IsVistaOrHigherPlatform()
        {
            return Environment.OSVersion.Version >= baseVistaVersion;
        }

        /// <summary>
        /// Sets the socket option keep alive.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <param name="enableKeepAlive">if set to <c>true</c> [enable keep alive].</param>
        internal static void SetSocketOptionKeepAlive(Socket socket, bool enableKeepAlive)
        {
            if (IsVistaOrHigherPlatform()) 
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, enableKeepAlive);
            else
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.KeepAlive, enableKeepAlive);
        }

        #endregion
    }
}
