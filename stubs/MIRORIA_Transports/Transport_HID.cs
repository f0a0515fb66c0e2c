//
// Replacement of the HID transport library, which can't be had here. It has only the members that
// the updater calls, and it carries the 64-byte reports over loopback TCP to the stand-in unit in
// stubs/StandInUnit instead of USB HID. The port comes from the setting HID_STANDIN_PORT
// (environment variable; default 47474).
//

using System;
using System.Net;
using System.Net.Sockets;

namespace MIRORIA_Transports
{
    public static class Transport_HID
    {
        public class VIDPIDPair
        {
            public VIDPIDPair(int vid, int pid)
            {
                this.nVID = vid;
                this.nPID = pid;
            }

            internal int nVID;
            internal int nPID;
        }

        private const int REPORT_SIZE = 64;

        private static Socket m_socket;

        /// <summary>
        /// Connects to the unit and accepts it when the VID and PID it sends first (2 bytes each,
        /// big-endian) are in pairs. Only one unit can be plugged in here, so device n is always
        /// the one that answers. False at once when no unit listens.
        /// </summary>
        public static bool Open(VIDPIDPair[] pairs, int n, out int reportSize)
        {
            string strPort = Environment.GetEnvironmentVariable("HID_STANDIN_PORT");
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            byte[] abVIDPID = new byte[4];

            reportSize = REPORT_SIZE;

            try
            {
                socket.Connect(IPAddress.Loopback, String.IsNullOrEmpty(strPort) ? 47474 : int.Parse(strPort));
                socket.ReceiveTimeout = 1000;

                if (ReceiveAll(socket, abVIDPID, 4))
                {
                    foreach (VIDPIDPair pair in pairs)
                    {
                        if (pair.nVID == abVIDPID[0] * 256 + abVIDPID[1] && pair.nPID == abVIDPID[2] * 256 + abVIDPID[3])
                        {
                            m_socket = socket;

                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            socket.Close();

            return false;
        }

        public static bool WriteReport(byte[] report)
        {
            Socket socket = m_socket;

            try
            {
                return socket != null && socket.Send(report, REPORT_SIZE, SocketFlags.None) == REPORT_SIZE;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits about 10 ms for one whole report. Never throws: the receive thread calls it in a
        /// loop, also while another thread closes the port.
        /// </summary>
        public static bool ReadNextReport(byte[] report)
        {
            Socket socket = m_socket;

            try
            {
                return socket != null && socket.Poll(10000, SelectMode.SelectRead) && ReceiveAll(socket, report, REPORT_SIZE);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void ClearINBuffers()
        {
            Socket socket = m_socket;
            byte[] abReport = new byte[REPORT_SIZE];

            try
            {
                while (socket != null && socket.Available >= REPORT_SIZE) ReceiveAll(socket, abReport, REPORT_SIZE);
            }
            catch (Exception)
            {
            }
        }

        public static void Close()
        {
            Socket socket = m_socket;

            m_socket = null;
            if (socket != null) socket.Close();
        }

        private static bool ReceiveAll(Socket socket, byte[] abBuf, int nLength)
        {
            int nReceived = 0;

            while (nReceived < nLength)
            {
                int nCount = socket.Receive(abBuf, nReceived, nLength - nReceived, SocketFlags.None);

                if (nCount == 0) return false;
                nReceived += nCount;
            }

            return true;
        }
    }
}
