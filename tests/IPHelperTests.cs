namespace UPnPSniffer.Tests
{
    #region using

    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using Xunit;

    #endregion using

    /// <summary>
    /// IPHelper的测试; 发送数据包的测试只在tests/testnet.sh的测试主机中运行
    /// </summary>
    public class IPHelperTests
    {
        /// <summary>
        /// Shared by the conversion and wake tests; its leading 0x00 byte checks that MacToStr pads
        /// to "00".
        /// </summary>
        private static readonly byte[] Mac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };

        private static readonly IPAddress Local = IPAddress.Parse("192.0.2.1");

        /// <summary>
        /// 不在测试主机中时立即失败, 不发送任何数据包
        /// </summary>
        private static void RequireTestNet()
        {
            bool inside = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Any(u => u.Address.Equals(Local));
            Assert.True(inside, "not inside the test hosts: run under bash tests/testnet.sh");
        }

        #region Convert: MacStr - Mac - Hex

        [Fact]
        public void MacToStrGivesTwelvePaddedHexDigits()
        {
            Assert.Equal("001A2B3C4D5E", IPHelper.MacToStr(Mac));
        }

        [Fact]
        public void StrToMacTakesTwelveHexDigitsOnly()
        {
            Assert.Equal(Mac, IPHelper.StrToMac("001A2B3C4D5E"));
            Assert.Equal(Mac, IPHelper.StrToMac("001a2b3c4d5e"));
            // Separators are not accepted: only twelve hex digits, in either case, convert;
            // anything else gives null.
            Assert.Null(IPHelper.StrToMac("00-1A-2B-3C-4D-5E"));
        }

        #endregion Convert: MacStr - Mac - Hex

        #region GetMACAddress

        [Fact]
        public void GetMACAddressFindsAnEntryOfTheArpTable()
        {
            RequireTestNet();
            Assert.Equal(Mac, IPHelper.GetMACAddress(IPAddress.Parse("192.0.2.9")));
        }

        [Fact]
        public void GetMACAddressAsksByArpRequest()
        {
            RequireTestNet();
            Assert.Equal("020000000002", IPHelper.MacToStr(IPHelper.GetMACAddress(IPAddress.Parse("192.0.2.2"), Local)));
        }

        [Fact]
        public void GetMACAddressGivesNullWhenNobodyAnswers()
        {
            RequireTestNet();
            Assert.Null(IPHelper.GetMACAddress(IPAddress.Parse("192.0.2.99")));
        }

        #endregion GetMACAddress

        #region RemoteWakeup

        [Fact]
        public void RemoteWakeupBroadcastsTheMagicPacketFromEachOverload()
        {
            RequireTestNet();
            // Magic packet: six 0xFF bytes followed by the six-byte MAC repeated 16 times, so 6 +
            // 96 = 102 bytes.
            byte[] expected = Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(Mac, 16).SelectMany(m => m)).ToArray();
            // The listener is bound to UDP port 9 before either send so the datagrams queue up.
            // The 3000 ms timeout makes Receive throw instead of hanging when nothing arrives.
            using (UdpClient listener = new UdpClient(9))
            {
                listener.Client.ReceiveTimeout = 3000;
                IPEndPoint from = null;
                Assert.True(IPHelper.RemoteWakeup(Mac));
                Assert.Equal(expected, listener.Receive(ref from));
                Assert.True(IPHelper.RemoteWakeup(Mac, Local));
                Assert.Equal(expected, listener.Receive(ref from));
                // Only the second datagram's sender is checked: when Local is given, the packet
                // must come from 192.0.2.1.
                Assert.Equal(Local, from.Address);
            }
        }

        [Fact]
        public void RemoteWakeupRefusesANullOrShortAddress()
        {
            RequireTestNet();
            Assert.False(IPHelper.RemoteWakeup(null));
            Assert.False(IPHelper.RemoteWakeup(new byte[5]));
        }

        #endregion RemoteWakeup
    }
}
