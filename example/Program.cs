/*
 * Command-line front end that checks for two or three arguments. It then either looks up the MAC
 * for an IP address and prints it as hex, or sends a wake-up for a MAC. In both cases a third
 * argument is parsed as a local IP and handed to the matching IPHelper overload.
 */
namespace UPnPSniffer.Example
{
    #region using

    using System;
    using System.Net;

    #endregion using

    /// <summary>
    /// IPHelper的示例: mac IP [LOCAL-IP] | wake MAC [LOCAL-IP]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 查询MAC或发送网络唤醒
        /// </summary>
        public static int Main(string[] args)
        {
            // Anything other than two or three arguments, or a verb other than mac or wake, exits
            // with code 2. Every handled path returns 0, including "not found" and "not sent".
            if (args.Length < 2 || args.Length > 3 || (args[0] != "mac" && args[0] != "wake"))
            {
                Console.Error.WriteLine("usage: mac IP [LOCAL-IP] | wake MAC [LOCAL-IP]");
                return 2;
            }
            if (args[0] == "mac")
            {
                IPAddress addr = IPAddress.Parse(args[1]);
                byte[] mac = args.Length == 3 ? IPHelper.GetMACAddress(addr, IPAddress.Parse(args[2])) : IPHelper.GetMACAddress(addr);
                Console.WriteLine(mac == null ? "not found" : IPHelper.MacToStr(mac));
            }
            else
            {
                byte[] mac = IPHelper.StrToMac(args[1]);
                bool sent = args.Length == 3 ? IPHelper.RemoteWakeup(mac, IPAddress.Parse(args[2])) : IPHelper.RemoteWakeup(mac);
                Console.WriteLine(sent ? "sent" : "not sent");
            }
            return 0;
        }
    }
}
