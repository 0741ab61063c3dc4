/*
 * Gathers, for each operational network adapter, its IPv4 unicast addresses and its DNS, DHCP and
 * gateway addresses, wrapping each in a StatisticsPing built with a count of ten, and reports the
 * results as text. All the work runs inside the NetTestPing constructor. It takes the adapters
 * from NetInterface, GetInterfacePing turns each one into an InterfacePingReport of four
 * PingIpList groups, and each report is joined into text and passed to the supplied
 * DelegateAddMessage as a NetCheckError. The BackgroundWorker is consulted only through
 * CancellationPending, so a cancel request stops new entries from being added but does not end the
 * loops.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using NetCheck;
using System.Net.Sockets;
using System.Net;

namespace NetCheckGUI
{
    class PingIpList
    {
        /// <summary>
        /// Passed as the count to every StatisticsPing this list creates.
        /// </summary>
        const int CountOfPing = 10; // Pingテスト回数。
        string _comment; // 処理説明。
        List<StatisticsPing> _allPingResult;
        /// <summary>
        /// Set on every IPAddress add, even when cancellation drops the entry, so ToString shows
        /// the last address added; the string overload leaves it unchanged.
        /// </summary>
        string _targetHost;

        public PingIpList(string comment)
        {
            _comment = comment;
            _allPingResult = new List<StatisticsPing>();
        }

        /// <summary>
        /// PingIpListに追加
        /// </summary>
        /// <param name="iPAddress">追加するIPAddress。</param>
        /// <param name="bgWorker">Pingを実行しているBackgroundWorker。</param>
        public void Add(IPAddress iPAddress, BackgroundWorker bgWorker)
        {
            _targetHost = iPAddress.ToString();
            // Once cancellation is pending, the address is dropped, so a list can end up shorter
            // than the adapter's address collection, or empty.
            if (!bgWorker.CancellationPending)
            {
                _allPingResult.Add(new StatisticsPing(_targetHost,
                    _comment, CountOfPing));
            }
        }

        /// <summary>
        /// PingIpListに追加
        /// </summary>
        /// <param name="ipString">追加するIPAddressの文字列。</param>
        /// <param name="bgWorker">Pingを実行しているBackgroundWorker。</param>
        public void Add(string ipString, BackgroundWorker bgWorker)
        {
            if (!bgWorker.CancellationPending)
            {
                _allPingResult.Add(new StatisticsPing(ipString, _comment, CountOfPing));
            }
        }

        /// <summary>
        /// string型へ変換
        /// </summary>
        /// <returns>文字列。</returns>
        public override string ToString()
        {
            // A gateway list holding two entries prints as "ping X(ゲートウェイIP) = A, B", where X is
            // the last address added and A and B are the entries' ToString values. A list that was
            // never given an address prints an empty host and nothing after the equals sign.
            return String.Format("ping {0}({1}) = {2}", _targetHost, _comment,
                                                string.Join(", ", _allPingResult));
        }
    }

    class InterfacePingReport
    {
        /// <summary>
        /// Read by NetTestPing as the first line of the message text.
        /// </summary>
        public string _networkCard;

        public InterfacePingReport(string networkCard)
        {
            _networkCard = networkCard;
        }

        public PingIpList InterfaceIPList { get; set; }
        public PingIpList DnsPingList { get; set; }
        public PingIpList DhcpPingList { get; set; }
        public PingIpList GatewayPingList { get; set; }
    }

    class InterfacesPingReport
    {
        public InterfacesPingReport()
        {
        }
    }

    class NetTestPing
    {
        DelegateAddMessage _addMessage;
        List<InterfacePingReport> _interfacePingReports;

        public NetTestPing(DelegateAddMessage addMessage, BackgroundWorker bgWorker)
        {
            _addMessage = addMessage;

            NetInterface netInterface = new NetInterface();
            NetworkInterface[] interfaces = netInterface.GetNetworkInterfaces();
            _interfacePingReports = new List<InterfacePingReport>();

            foreach (var interfaceCard in interfaces)
            {
                InterfacePingReport interfacePingReport =
                                                GetInterfacePing(interfaceCard, bgWorker);
                if(interfacePingReport != null)
                {
                    _interfacePingReports.Add(interfacePingReport);
                    // The adapter name and the four lists' ToString outputs become one
                    // newline-separated message. It is sent as soon as each adapter is finished,
                    // not after all of them.
                    _addMessage(new NetCheckError(string.Join("\n", interfacePingReport._networkCard,
                        interfacePingReport.InterfaceIPList, interfacePingReport.DnsPingList,
                        interfacePingReport.DhcpPingList, interfacePingReport.GatewayPingList)));
                }

            }
        }
        private InterfacePingReport GetInterfacePing(NetworkInterface interfaceCard,
                                                            BackgroundWorker bgWorker)

        {
            IPInterfaceProperties interfaceproperty = interfaceCard.GetIPProperties();

            // Adapters that are not up, or that have no IP properties, yield null, and the caller
            // skips them without sending a message.
            if (interfaceproperty == null ||interfaceCard.OperationalStatus
                                                            != OperationalStatus.Up)
            {
                return null;
            }

            string interfaceCardName = interfaceCard.Name;

            PingIpList ipList = new PingIpList("インターフェースIP");
            foreach (var unicastipAddress in interfaceproperty.UnicastAddresses)
            {
                 // Only IPv4 unicast addresses are kept; the DNS, DHCP and gateway collections
                 // below are not filtered by address family.
                 if (unicastipAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                 {
                    ipList.Add(unicastipAddress.Address, bgWorker);
                }
            }

            PingIpList dnsPingList = new PingIpList("DNSサーバIP");
            foreach (var dnsAddress in interfaceproperty.DnsAddresses)
            {
                dnsPingList.Add(dnsAddress, bgWorker);
            }

            PingIpList dhcpPingList = new PingIpList("DHCPサーバIP");
            foreach (var dhcpAddress in interfaceproperty.DhcpServerAddresses)
            {
                dhcpPingList.Add(dhcpAddress, bgWorker);
            }


            PingIpList gatewayPingList = new PingIpList("ゲートウェイIP");
            foreach(var gateway in interfaceproperty.GatewayAddresses)
            {
                gatewayPingList.Add(gateway.Address, bgWorker);
            }

            // All four lists are non-null, though any of them may be empty.
            return new InterfacePingReport(interfaceCardName)
            {
                InterfaceIPList = ipList,
                DnsPingList = dnsPingList,
                DhcpPingList = dhcpPingList,
                GatewayPingList = gatewayPingList
            };
        }
    }
}
