/*
 * Resolves an IPv4 address to a six-byte hardware address, sends Wake-on-LAN packets, and converts
 * hardware addresses to and from 12-character hex strings. GetMACAddress first asks the system ARP
 * table through GetIpNetTable and walks the raw row bytes with GetMIB_IPNETROW. If no row matches,
 * it falls back to SendARP. GetMACAddress and RemoteWakeup report any failure as null or false
 * rather than throwing.
 */
namespace UPnPSniffer
{
    #region using

    using System;
    using System.Globalization;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;

    #endregion using

    /// <summary>
    /// 实现MAC查询
    /// 实现网络唤醒
    /// </summary>
    public sealed class IPHelper
    {
        #region Internal classes

        /// <summary>
        /// Only a holder for one parsed row; it is filled from the raw table bytes and never passed
        /// to native code. Each row spans 24 bytes: four uints plus the eight-byte address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
                private class MIB_IPNETROW
        {
            public uint dwIndex;

            public uint dwPhysAddrLen;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] PhysAddr;

            public uint dwAddr;

            public uint dwType;

            public MIB_IPNETROW()
            {
                PhysAddr = new byte[8];
                // A default that GetMIB_IPNETROW overwrites with the length read from the table.
                dwPhysAddrLen = 8;	// Ethernet
            }
        }

        /// <summary>
        /// Marshaled as a uint followed by 1024 inline bytes, so the native call sees one
        /// contiguous 1028-byte buffer, matching IpNetTableLen.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
                private class MIB_IPNETTABLE
        {
            public uint dwNumEntries;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] table;	// itcpip.h具有该字符串的原始定义，对于.NET 无需定义初始大小

            public MIB_IPNETTABLE()
            {
                table = new byte[1024];	// itcpip.h具有该字符串的原始定义，对于.NET 无需定义初始大小
                Array.Clear(table, 0, table.GetLength(0));
                // The native call overwrites this with the real row count.
                dwNumEntries = 1;
            }
        }

        #endregion Internal classes

        #region Win32Api

        [DllImport("Iphlpapi.dll", EntryPoint = "SendARP")]
                private extern static UInt32 SendARP(UInt32 DestIP, UInt32 SrcIP, [Out][In] Int32[] MACAddress, ref Int32 length);

        [DllImport("Iphlpapi.dll", EntryPoint = "GetIpNetTable")]
                private extern static UInt32 GetIpNetTable([Out][In] MIB_IPNETTABLE IpNetTable, ref Int32 dwSize, bool bOrder);

        #endregion Win32Api

        /// <summary>
        /// 获取指定IP的MAC地址
        /// </summary>
        public static byte[] GetMACAddress(IPAddress addr)
        {
            return GetMACAddress(addr, IPAddress.Any);
        }

        /// <summary>
        /// 获取指定IP的MAC地址
        /// </summary>
        public static byte[] GetMACAddress(IPAddress addr, IPAddress localInterface)
        {
            byte[] mac = new byte[6];

            uint status;

            MIB_IPNETTABLE IpNetTable = new MIB_IPNETTABLE();

            // 首先从arp表格中检查指定的IP是否已经存在
            int IpNetTableLen = 1024 + Marshal.SizeOf(IpNetTable.dwNumEntries);

            try
            {
                int index = 0;
                // At 24 bytes per row, the buffer holds at most 42 rows. A nonzero status skips
                // the table scan and goes on to SendARP.
                status = GetIpNetTable(IpNetTable, ref IpNetTableLen, true);
                if (status == 0)
                {
                    for (int n = 0; n < IpNetTable.dwNumEntries; n++)
                    {
                        // index is passed by ref, so each call advances it by 24 bytes. Row 0 is
                        // read from 0 to 23 and row 1 starts at 24.
                        MIB_IPNETROW row = GetMIB_IPNETROW(ref IpNetTable.table, ref index);
                        // Any row whose address matches is taken, whatever its dwType.
                        if (addr.Address == row.dwAddr)
                        {
                            // Only the first six of the eight address bytes are copied, regardless
                            // of dwPhysAddrLen.
                            Array.Copy(row.PhysAddr, 0, mac, 0, 6);
                            return mac;
                        }
                    }
                }
            }
            catch
            {
                // Any exception ends the lookup with null; for example, IPAddress.Address throws
                // for an IPv6 address.
                return null;
            }

            // 如果目标计算机不在一个网段内
            // 将得到localInterface的IP地址
            int[] macBuffer = new int[2];
            int macLength = 6;
            try
            {
                // SendARP fills macBuffer as two ints (8 bytes) and sets macLength to the bytes
                // written; passing 6 asks for a six-byte hardware address.
                if (SendARP((uint)addr.Address, (uint)localInterface.Address, macBuffer, ref macLength) == 0)
                {
                    // BitConverter uses machine byte order; on little-endian Windows the first four
                    // bytes of macBuffer[0] come out in wire order, then two bytes from macBuffer[1].
                    Array.Copy(BitConverter.GetBytes(macBuffer[0]), 0, mac, 0, 4);
                    Array.Copy(BitConverter.GetBytes(macBuffer[1]), 0, mac, 4, 2);
                    return mac;
                }
            }
            catch
            {
                return null;
            }
            // A nonzero SendARP result means no address was resolved.
            return null;
        }

        /// <summary>
        /// 将MIB_IPNETROW拷贝出
        /// </summary>
        private static MIB_IPNETROW GetMIB_IPNETROW(ref byte[] table, ref int index)
        {
            MIB_IPNETROW mib_ipnetrow = new MIB_IPNETROW();
            // Fields are read in declaration order at offsets 0, 4, 8 (eight bytes), 16 and 20,
            // mirroring the native row layout.
            mib_ipnetrow.dwIndex = BitConverter.ToUInt32(table, index);
            index += Marshal.SizeOf(mib_ipnetrow.dwIndex);
            mib_ipnetrow.dwPhysAddrLen = BitConverter.ToUInt32(table, index);
            index += Marshal.SizeOf(mib_ipnetrow.dwPhysAddrLen);
            Array.Copy(table, index, mib_ipnetrow.PhysAddr, 0, 8);
            index += 8;
            mib_ipnetrow.dwAddr = BitConverter.ToUInt32(table, index);
            index += Marshal.SizeOf(mib_ipnetrow.dwAddr);
            mib_ipnetrow.dwType = BitConverter.ToUInt32(table, index);
            index += Marshal.SizeOf(mib_ipnetrow.dwType);
            return mib_ipnetrow;
        }

        /// <summary>
        /// 实现网络唤醒
        /// </summary>
        public static bool RemoteWakeup(byte[] MacAddress)
        {
            return RemoteWakeup(MacAddress, IPAddress.Any);
        }

        #region RemoteWakeup method

        /// <summary>
        /// 实现网络唤醒
        /// </summary>
        public static bool RemoteWakeup(byte[] MacAddress, IPAddress localInterface)
        {
            try
            {
                // Only the first six bytes of a longer array are used.
                if (MacAddress == null || MacAddress.GetLength(0) < 6)
                    return false;
                IPEndPoint broadcastEP = new IPEndPoint(IPAddress.Broadcast, 9);
                using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Without the broadcast option, sending to the broadcast address fails and the
                // catch returns false.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(false, 0));
                // Port 0 lets the system pick a port. The bound address selects the sending
                // interface.
                socket.Bind(new IPEndPoint(localInterface, 0));
                // Magic packet: 6 bytes of 0xFF followed by 16 copies of the MAC address, so 6 +
                // 16 × 6 = 102 bytes.
                byte[] packet = new byte[102];
                for (int i = 0; i < 6; i++)
                    packet[i] = 255;
                for (int j = 0; j < 16; j++)
                    Array.Copy(MacAddress, 0, packet, (j + 1) * 6, 6);
                socket.SendTo(packet, 0, packet.Length, SocketFlags.None, broadcastEP);
                socket.Close();
                // True only means the datagram was handed to the socket. No reply from the target
                // is awaited.
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion RemoteWakeup method

        #region Convert: MacStr - Mac - Hex

        /// <summary>
        /// 16进制字符串转换为整数
        /// </summary>
        private static int FromHex(string hn)
        {
            // Throws FormatException on a non-hex pair; StrToMac does not catch it.
            return Int32.Parse(hn.ToUpper(), NumberStyles.HexNumber);
        }

        /// <summary>
        /// 8位16进制数
        /// </summary>
        private static string ToHex(Object obj)
        {
            // The value is round-tripped through its decimal text and formatted as uppercase hex;
            // for example, byte 10 becomes "A".
            string hn = Int32.Parse(obj.ToString()).ToString("X");
            if (hn.Length == 0)
            {
                return "00";
            }
            else if (hn.Length == 1)
            {
                // Pads one digit to two, so 10 yields "0A" and every byte gives exactly two
                // characters.
                return "0" + hn;
            }
            else
            {
                return hn;
            }
        }

        /// <summary>
        /// 查询的到的MAC转变为字符串
        /// </summary>
        /// <param name="MacAddress">
        /// 长度为6的字节数组
        /// </param>
        /// <returns>
        /// 返回一个字符串
        /// </returns>
        public static string MacToStr(byte[] MacAddress)
        {
            string headPcMac = "";
            // Reads exactly the first six bytes and joins them with no separators; for example,
            // {0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E} becomes "001A2B3C4D5E".
            for (int n = 0; n < 6; n++)
            {
                headPcMac += ToHex(MacAddress[n]);
            }
            return headPcMac;
        }

        /// <summary>
        /// 将MAC地址字符串转换为字节数组
        /// </summary>
        public static byte[] StrToMac(string MacAddressStr)
        {
            // Only the bare 12-character form is accepted; separated forms such as "00-1A-..."
            // have more characters and return null.
            if (MacAddressStr.Length == 12)
            {
                byte[] CurrentMac = new byte[6];
                for (int n = 0; n < 6; n++)
                {
                    // Pair n spans characters 2n and 2n+1; for example, "1A" gives 26.
                    CurrentMac[n] = (byte)(FromHex(MacAddressStr.Substring(n * 2, 2)));
                }
                return CurrentMac;
            }
            else
            {
                return null;
            }
        }

        #endregion Convert: MacStr - Mac - Hex
    }
}
