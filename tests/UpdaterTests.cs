using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace BLE_Sensors_Download.Tests
{
    /// <summary>
    /// Runs the updater with mono as a user does, against a stand-in unit on a free loopback port,
    /// on the X display that xvfb-run gives the test runner.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private static readonly string m_strDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// GetTempFileName creates the file, and the constructor deletes it at once. From then on,
        /// the file exists only once the unit has installed an image.
        /// </summary>
        private readonly string m_strImageFile = Path.GetTempFileName();
        private readonly int m_nPort;
        private Process m_procUnit, m_procUpdater;

        public UpdaterTests()
        {
            // Port 0 lets the system choose a free port. The listener is stopped right away so
            // that the unit can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

            listener.Start();
            m_nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.Delete(m_strImageFile);
        }

        public void Dispose()
        {
            // A field stays null when its test never started that process.
            foreach (Process proc in new[] { m_procUnit, m_procUpdater })
                if (proc != null && !proc.HasExited) proc.Kill();

            File.Delete(m_strImageFile);
        }

        [Theory]
        [InlineData(256)]
        [InlineData(128)]
        public void UpdatesTheUnitWithTheImageOfItsProductID(int nPacketSize)
        {
            Assert.Equal(0, RunUnattended(1, nPacketSize));

            // The path climbs four directories from the build output to src/Resources.
            byte[] abResource = File.ReadAllBytes(Path.Combine(m_strDir, "../../../../src/Resources/1100_Temperature.X.production.unified.bin"));

            // The unit's file should match the resource with its first 4 bytes dropped.
            Assert.Equal(abResource.Skip(4), File.ReadAllBytes(m_strImageFile));
        }

        [Fact]
        public void RefusesAUnitWithAnUnknownProductID()
        {
            Assert.Equal(1, RunUnattended(99));
            // No file means the refused unit never got to install an image.
            Assert.False(File.Exists(m_strImageFile));
        }

        [Fact]
        public void ClosingTheWindowWhileWaitingForAUnitExitsWith1()
        {
            // No unit is plugged in, and without "auto" the updater waits for one with its window
            // open.
            m_procUpdater = Start("BLE_Sensors_Download.exe", "");

            string strWindow = FindWindow();

            Assert.Contains("Geometry: 624x292", Xdotool("getwindowgeometry " + strWindow));

            CloseWindow(strWindow);

            Assert.True(m_procUpdater.WaitForExit(10000));
            Assert.Equal(1, m_procUpdater.ExitCode);
        }

        [Fact]
        public void AClickOnThePictureUpdatesTheNextUnit()
        {
            PlugInUnit(2);
            m_procUpdater = Start("BLE_Sensors_Download.exe", "");

            string strWindow = FindWindow();

            // The first unit is expected to be updated with no click. Deleting the file afterwards
            // lets the next install show up.
            Assert.True(WaitForImage(() => { }));
            File.Delete(m_strImageFile);

            // A click while an attempt runs is ignored, so click until one starts the next.
            Assert.True(WaitForImage(() => Xdotool("mousemove --window " + strWindow + " 300 120 click 1")));
            // After an update started by a click, the updater keeps running.
            Assert.False(m_procUpdater.HasExited);
        }

        private int RunUnattended(int nProductID, int nPacketSize = 256)
        {
            PlugInUnit(nProductID, nPacketSize);
            m_procUpdater = Start("BLE_Sensors_Download.exe", "auto");

            Assert.True(m_procUpdater.WaitForExit(60000));

            return m_procUpdater.ExitCode;
        }

        private void PlugInUnit(int nProductID, int nPacketSize = 256)
        {
            m_procUnit = Start("StandInUnit.exe", nProductID + " \"" + m_strImageFile + "\" " + nPacketSize);
        }

        private Process Start(string strProgram, string strArguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(m_strDir, strProgram) + "\" " + strArguments);

            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["HID_STANDIN_PORT"] = m_nPort.ToString();

            return Process.Start(psi);
        }

        private bool WaitForImage(Action actionEachTry)
        {
            // This waits up to 60 tries of 500 ms, about 30 s. The action runs before each sleep,
            // and it never runs if the image already exists.
            for (int nTry = 0; nTry < 60 && !File.Exists(m_strImageFile); nTry++)
            {
                actionEachTry();
                Thread.Sleep(500);
            }

            return File.Exists(m_strImageFile);
        }

        private static string FindWindow()
        {
            // --sync blocks until a window titled exactly BLE_Sensors_Download exists. xdotool
            // prints its decimal ID with a newline, which Trim removes.
            return Xdotool("search --sync --name ^BLE_Sensors_Download$").Trim();
        }

        private static string Xdotool(string strArguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool", strArguments);

            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;

            using (Process proc = Process.Start(psi))
            {
                // The output is read before WaitForExit so that a full pipe cannot block xdotool.
                string strOutput = proc.StandardOutput.ReadToEnd();

                proc.WaitForExit();

                return strOutput;
            }
        }

        //
        // Closing a window: WM_DELETE_WINDOW, as a window manager sends it (xdotool has no such
        // command, and xvfb-run starts no window manager).
        //

        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct XClientMessageEvent
        {
            /// <summary>
            /// The fields follow Xlib's XClientMessageEvent, with IntPtr for the long-sized ones.
            /// Size 192 pads the struct to a whole XEvent, which XSendEvent reads.
            /// </summary>
            public int type;
            public IntPtr serial;
            public int send_event;
            public IntPtr display;
            public IntPtr window;
            public IntPtr message_type;
            public int format;
            public IntPtr data0;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        /// <summary>
        /// With propagate false and an empty mask, X delivers the event to the client that created
        /// the window, here the updater.
        /// </summary>
        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr eventMask, ref XClientMessageEvent ev);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        private static void CloseWindow(string strWindow)
        {
            // A null name opens the display named by DISPLAY, which xvfb-run sets.
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XClientMessageEvent ev = new XClientMessageEvent();

            ev.type = 33; // ClientMessage
            ev.window = (IntPtr)long.Parse(strWindow);
            ev.message_type = XInternAtom(display, "WM_PROTOCOLS", false);
            // Format 32 makes data0 the first long of the data, holding the WM_DELETE_WINDOW atom.
            ev.format = 32;
            ev.data0 = XInternAtom(display, "WM_DELETE_WINDOW", false);

            XSendEvent(display, ev.window, false, IntPtr.Zero, ref ev);
            // XCloseDisplay flushes the output buffer, so the queued event reaches the server
            // before the connection closes.
            XCloseDisplay(display);
        }
    }
}
