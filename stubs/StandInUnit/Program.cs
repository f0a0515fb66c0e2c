//
// Stand-in for a BLE_Sensors unit, which is a device and is not rebuilt. It plays the unit's
// bootloader for the updater: it listens on loopback at HID_STANDIN_PORT (default 47474), where
// stubs/MIRORIA_Transports connects in place of USB HID, and prints one line for each command.
//
// Usage: StandInUnit.exe PRODUCT_ID [IMAGE_FILE [PACKET_SIZE]], where PACKET_SIZE (bytes per
// block) is 256 by default.
//

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace StandInUnit
{
    public static class Program
    {
        private const int REPORT_SIZE = 64;
        private const int REPORT_DATA_SIZE = 59;
        private const int FIRMWARE_SIZE_MAX = 65536;

        private static ushort m_u16ProductID;
        private static string m_strImageFile;
        private static int m_nPacketSize;
        private static List<byte> m_lstStagedImage = new List<byte>();

        static void Main(string[] args)
        {
            string strPort = Environment.GetEnvironmentVariable("HID_STANDIN_PORT");
            TcpListener listener = new TcpListener(IPAddress.Loopback, String.IsNullOrEmpty(strPort) ? 47474 : int.Parse(strPort));

            m_u16ProductID = ushort.Parse(args[0]);
            m_strImageFile = args.Length > 1 ? args[1] : null;
            m_nPacketSize = args.Length > 2 ? int.Parse(args[2]) : 256;

            listener.Start();
            Console.WriteLine("unit with product ID " + m_u16ProductID + " plugged in at " + listener.LocalEndpoint);

            while (true)
            {
                using (Socket socket = listener.AcceptSocket())
                {
                    try
                    {
                        // VID 1240, PID 61289, big-endian
                        socket.Send(new byte[] { 0x04, 0xD8, 0xEF, 0x69 });
                        Serve(socket);
                    }
                    catch (SocketException)
                    {
                    }
                }

                Console.WriteLine("disconnected");
            }
        }

        /// <summary>
        /// Joins reports into messages (bytes 0-1: big-endian count still to come including this
        /// report, byte 2: count in this report), then handles the PADs of each message.
        /// </summary>
        private static void Serve(Socket socket)
        {
            byte[] abReport = new byte[REPORT_SIZE];
            List<byte> lstMessage = new List<byte>();

            while (ReceiveReport(socket, abReport))
            {
                int nStillToCome = abReport[0] * 256 + abReport[1];

                for (int i = 0; i < abReport[2]; i++) lstMessage.Add(abReport[3 + i]);

                if (nStillToCome != abReport[2]) continue;

                byte[] abMessage = lstMessage.ToArray();

                lstMessage.Clear();

                // PAD: big-endian 2-byte ID, 2-byte length, payload. ID 0 ends the message. In a
                // 0xF011 block, bytes 2-3 count telegrams, and the data runs up to the 4-byte trailer.
                for (int nOffset = 0; nOffset + 4 <= abMessage.Length && (abMessage[nOffset] | abMessage[nOffset + 1]) != 0; )
                {
                    int nID = abMessage[nOffset] * 256 + abMessage[nOffset + 1];
                    byte[] abPayload = new byte[nID == 0xF011 ? abMessage.Length - nOffset - 8 : abMessage[nOffset + 2] * 256 + abMessage[nOffset + 3]];

                    Array.Copy(abMessage, nOffset + 4, abPayload, 0, abPayload.Length);
                    DoCommand(socket, nID, abPayload);
                    nOffset += 4 + abPayload.Length;
                }
            }
        }

        private static void DoCommand(Socket socket, int nID, byte[] abPayload)
        {
            switch (nID)
            {
                case 0x0100:
                    Console.WriteLine("0x0100 stop app: product ID " + m_u16ProductID);
                    SendPAD(socket, 0x0010, ToBigEndian(m_u16ProductID, 2));
                    break;

                case 0x0101:
                    Console.WriteLine("0x0101 start app");
                    break;

                case 0xF000:
                    m_lstStagedImage.Clear();
                    Console.WriteLine("0xF000 info: packet size " + m_nPacketSize + ", max size " + FIRMWARE_SIZE_MAX);

                    List<byte> lstInfo = new List<byte>(ToBigEndian((uint)m_nPacketSize, 2));

                    lstInfo.AddRange(ToBigEndian(FIRMWARE_SIZE_MAX, 4));
                    SendPAD(socket, 0xF010, lstInfo.ToArray());
                    break;

                case 0xF011:
                    if (abPayload.Length != m_nPacketSize || m_lstStagedImage.Count + abPayload.Length > FIRMWARE_SIZE_MAX)
                    {
                        Console.WriteLine("0xF011 block of " + abPayload.Length + " bytes: not the packet size or past the max size, refused");
                        SendPAD(socket, 0xF013, new byte[0]);
                        break;
                    }

                    foreach (byte b in abPayload) m_lstStagedImage.Add((byte)(b ^ 0x41));
                    Console.WriteLine("0xF011 block: " + m_lstStagedImage.Count + " bytes staged");
                    SendPAD(socket, 0xF012, new byte[0]);
                    break;

                case 0xF014:
                    uint u32Sum = 0;

                    foreach (byte b in m_lstStagedImage) u32Sum += b;
                    Console.WriteLine("0xF014 checksum: " + u32Sum);
                    SendPAD(socket, 0xF015, ToBigEndian(u32Sum, 4));
                    break;

                case 0xF016:
                    Console.WriteLine("0xF016 update: " + m_lstStagedImage.Count + " bytes installed");
                    if (m_strImageFile != null) File.WriteAllBytes(m_strImageFile, m_lstStagedImage.ToArray());
                    break;

                default:
                    Console.WriteLine(String.Format("0x{0:X4} unknown command, ignored", nID));
                    break;
            }
        }

        /// <summary>
        /// Sends one PAD as a message, split into reports the same way the updater splits its own.
        /// </summary>
        private static void SendPAD(Socket socket, int nID, byte[] abPayload)
        {
            List<byte> lstMessage = new List<byte>(ToBigEndian((uint)nID, 2));

            lstMessage.AddRange(ToBigEndian((uint)abPayload.Length, 2));
            lstMessage.AddRange(abPayload);

            for (int nOffset = 0; nOffset < lstMessage.Count; nOffset += REPORT_DATA_SIZE)
            {
                byte[] abReport = new byte[REPORT_SIZE];
                int nStillToCome = lstMessage.Count - nOffset;
                int nCount = Math.Min(nStillToCome, REPORT_DATA_SIZE);

                abReport[0] = (byte)(nStillToCome / 256);
                abReport[1] = (byte)(nStillToCome % 256);
                abReport[2] = (byte)nCount;
                lstMessage.CopyTo(nOffset, abReport, 3, nCount);
                socket.Send(abReport);
            }
        }

        private static byte[] ToBigEndian(uint u32Value, int nBytes)
        {
            byte[] abValue = new byte[nBytes];

            for (int i = 0; i < nBytes; i++) abValue[i] = (byte)(u32Value >> (8 * (nBytes - 1 - i)));

            return abValue;
        }

        private static bool ReceiveReport(Socket socket, byte[] abReport)
        {
            int nReceived = 0;

            while (nReceived < REPORT_SIZE)
            {
                int nCount = socket.Receive(abReport, nReceived, REPORT_SIZE - nReceived, SocketFlags.None);

                if (nCount == 0) return false;
                nReceived += nCount;
            }

            return true;
        }
    }
}
