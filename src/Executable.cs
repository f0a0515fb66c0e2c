/*
 * Updates the firmware of a USB HID unit from a small window. A background update worker finds an
 * allowed device, stops its app, identifies it by product ID, sends the matching embedded firmware
 * image in fixed-size blocks, and compares a whole-image checksum before telling the bootloader to
 * update. A second background worker reads HID reports, joins their chunks into one buffer, and
 * splits it into ID-tagged PADs. It stores each known reply in fields and then releases a
 * semaphore, which the update worker waits on with a 500 ms timeout. The window shows stage images
 * and byte progress, and with a command-line argument it closes after one attempt, with Main
 * returning 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using MIRORIA_Transports;


//
// Firmware updater for BLE_Sensors units.
//


namespace BLE_Sensors_Download
{
    public class Executable : Form
    {
        #region Members

        /// <summary>
        /// Returned by Main. The Completed handler sets it to 1 on an error, a cancel or a failed
        /// update; it is set to 0 only at start-up.
        /// </summary>
        private static int m_nExitCode = 0;
        /// <summary>
        /// Only tested for being non-empty: any first argument makes the window close after a
        /// single attempt.
        /// </summary>
        private static string m_strParameter;

        private Panel pImage;
        private ProgressBar pbProgress;

        private Image m_imgConnect, m_imgTimer, m_imgOK, m_imgFail;

        /// <summary>
        /// Maps the product ID from a 0x0010 reply to the name of an embedded firmware resource. An
        /// ID not listed here, including 0, makes CheckCorrectUnit fail.
        /// </summary>
        private Dictionary<int, string> m_dictFirmwareIDs = new Dictionary<int, string>
        {
            { 1, "BLE_Sensors_Download.1100_Temperature.X.production.unified.bin" },
            { 2, "BLE_Sensors_Download.1110_pH.X.production.unified.bin" },
            { 3, "BLE_Sensors_Download.1130_Voltage20Current.X.production.unified.bin" },
            { 4, "BLE_Sensors_Download.1505_Cart_White.X.production.unified.bin" },
            { 5, "BLE_Sensors_Download.1510_Cart_Blue.X.production.unified.bin" },
            { 6, "BLE_Sensors_Download.1101_FastTemperature.X.production.unified.bin" },
            { 7, "BLE_Sensors_Download.1102_Thermocouple.X.production.unified.bin" },
            { 8, "BLE_Sensors_Download.1120_Force.X.production.unified.bin" },
            { 9, "BLE_Sensors_Download.1131_Voltage5Current.X.production.unified.bin" },
            { 10, "BLE_Sensors_Download.1140_MagField.X.production.unified.bin" },
            { 11, "BLE_Sensors_Download.1150_PressureAbsolute.X.production.unified.bin" },
            { 12, "BLE_Sensors_Download.1151_PressureDifferential.X.production.unified.bin" },
            { 13, "BLE_Sensors_Download.1160_LightAndColour.X.production.unified.bin" },
        };

        /// <summary>
        /// Firmware image without its 4-byte start-address prefix. Its length sets the progress
        /// maximum and must pass the size checks in ProgramHEX.
        /// </summary>
        private byte[] m_abMainFirmware;
        private uint m_uMainAppStartAddress;
        /// <summary>
        /// Shared command buffer, written only by the update worker. It holds 512 bytes until
        /// ProgramHEX replaces it with one of the packet size plus 8, so the 8-byte commands fit
        /// either way.
        /// </summary>
        private byte[] m_abBuf;
        /// <summary>
        /// One HID output report, allocated on each open to the device's report size. A full chunk
        /// in Serial_SendPADs needs 62 bytes of it.
        /// </summary>
        private byte[] m_abUSBPacket;
        private int m_nMaxProgressBytes;
        private bool m_bProgrammedOK;
        /// <summary>
        /// Set when the user closes the window during an update, so that the Completed handler
        /// finishes the close.
        /// </summary>
        private bool m_bCloseAsked;

        private BackgroundWorker FlashUpdateWorker;
        private BackgroundWorker CommsRXWorker;


        //
        // Communications
        //

        private bool m_bPortOpen;
        /// <summary>
        /// Starts at 0 and is released once for each recognised reply. The update worker drains it
        /// before an exchange and then waits on it for each answer.
        /// </summary>
        private SemaphoreSlim m_semaphorePADIn;

        // PAD parsing
        private class PAD
        {
            /// <summary>
            /// One parsed record: its 16-bit ID and payload bytes, built by the receive loop and
            /// handed to DoPADAction.
            /// </summary>
            public PAD(ushort u16ID, byte[] au8Payload)
            {
                this.u16ID = u16ID;
                this.au8Payload = au8Payload;
            }

            public ushort u16ID;
            public byte[] au8Payload;
        }

        // Target responses
        private ushort m_u16PacketSize;
        /// <summary>
        /// These fields are written by DoPADAction on the receive thread before it releases the
        /// semaphore, and are read by the update worker after its Wait succeeds.
        /// </summary>
        private uint m_u32FirmwareSizeMax;
        private bool m_bVerifyOK;
        private bool m_bVerifyError;
        private uint m_u32LoggerChecksum;
        private ushort m_u16ProductID;

        // Serial communication
        private Transport_HID.VIDPIDPair[] m_aAllowedVIDPID = new Transport_HID.VIDPIDPair[2];

        #endregion

        #region Basic

        [STAThread]
        static int Main(string[] args)
        {
            // Any first argument switches on the unattended mode that FlashUpdateWorker_Completed
            // checks.
            if (args.Length != 0) m_strParameter = args[0];
            else m_strParameter = null;

            m_nExitCode = 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Executable());

            // Run has returned because the window closed, so this is the code left by the last
            // attempt.
            return m_nExitCode;
        }

        public Executable()
        {
            InitializeComponent();

            // Progress reports and the Completed event are raised back on the UI thread, so their
            // handlers can touch controls directly.
            FlashUpdateWorker = new BackgroundWorker();
            FlashUpdateWorker.WorkerReportsProgress = true;
            FlashUpdateWorker.WorkerSupportsCancellation = true;
            FlashUpdateWorker.DoWork += new DoWorkEventHandler(FlashUpdateWorker_DoWork);
            FlashUpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FlashUpdateWorker_Completed);
            FlashUpdateWorker.ProgressChanged += new ProgressChangedEventHandler(FlashUpdateWorker_ProgressChanged);

            m_aAllowedVIDPID[0] = new Transport_HID.VIDPIDPair(1240, 61289);
            m_aAllowedVIDPID[1] = new Transport_HID.VIDPIDPair(10810, 5);

            // 512 bytes covers the 8-byte commands until ProgramHEX swaps in its block-sized
            // buffer.
            m_abBuf = new byte[512];
            m_semaphorePADIn = new SemaphoreSlim(0);
        }

        private void InitializeComponent()
        {
            this.pImage = new System.Windows.Forms.Panel();
            this.pbProgress = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();

            this.pImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pImage.Location = new System.Drawing.Point(12, 12);
            this.pImage.Name = "pImage";
            this.pImage.Size = new System.Drawing.Size(600, 240);
            this.pImage.TabIndex = 0;
            this.pImage.MouseClick += new System.Windows.Forms.MouseEventHandler(this.pImage_MouseClick);

            this.pbProgress.Location = new System.Drawing.Point(12, 260);
            this.pbProgress.Name = "pbProgress";
            this.pbProgress.Size = new System.Drawing.Size(600, 23);
            this.pbProgress.TabIndex = 1;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Size = new System.Drawing.Size(630, 324);
            this.ClientSize = new System.Drawing.Size(624, 292);
            this.Controls.Add(this.pbProgress);
            this.Controls.Add(this.pImage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            this.Name = "Executable";
            this.Text = System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath);

            this.ResumeLayout(false);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Each image is the first embedded resource whose name contains the given text,
            // ignoring case.
            m_imgConnect = new Bitmap(FindResourceStream("connect.jpg"));
            m_imgTimer = new Bitmap(FindResourceStream("timer.jpg"));
            m_imgOK = new Bitmap(FindResourceStream("ok.jpg"));
            m_imgFail = new Bitmap(FindResourceStream("fail.jpg"));

            CommsRXWorker = new BackgroundWorker();
            CommsRXWorker.DoWork += new DoWorkEventHandler(CommsRXWorker_DoWork);
            CommsRXWorker.WorkerSupportsCancellation = true;
            // m_bPortOpen is shared with the update thread, and the receive loop only reads HID
            // while it is true. It is cleared before either worker starts.
            m_bPortOpen = false;
            // The receive worker is started first so replies can be parsed as soon as an attempt
            // opens a device. The first attempt then starts without a click.
            CommsRXWorker.RunWorkerAsync();

            StartBackgroundWorker();
        }

        /// <summary>
        /// Upper-cases both names and takes the first manifest resource whose name contains the
        /// wanted text. If nothing matches, the null name is passed straight on to
        /// GetManifestResourceStream.
        /// </summary>
        private Stream FindResourceStream(string strName)
        {
            Assembly assembly;
            string strResourceName = null;

            assembly = Assembly.GetExecutingAssembly();

            foreach (string strCurrResourceName in assembly.GetManifestResourceNames())
            {
                if (strCurrResourceName.ToUpper().Contains(strName.ToUpper()))
                {
                    strResourceName = strCurrResourceName;

                    break;
                }
            }

            return assembly.GetManifestResourceStream(strResourceName);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing during an update only asks the worker to stop. The close goes ahead from the
            // Completed handler once the worker ends.
            if (FlashUpdateWorker.IsBusy)
            {
                FlashUpdateWorker.CancelAsync();
                m_bCloseAsked = true;
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        #endregion

        #region FlashUpdateWorker management functions

        /// <summary>
        /// Clicking the image starts another attempt, but only when none is running.
        /// </summary>
        private void pImage_MouseClick(object sender, MouseEventArgs e)
        {
            if (FlashUpdateWorker.IsBusy) return;

            StartBackgroundWorker();
        }

        /// <summary>
        /// Shows the connect image and an indeterminate marquee until the worker reports its first
        /// stage.
        /// </summary>
        private void StartBackgroundWorker()
        {
            pImage.BackgroundImage = m_imgConnect;
            pbProgress.Style = ProgressBarStyle.Marquee;
            pbProgress.MarqueeAnimationSpeed = 100;

            FlashUpdateWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Negative values are stage codes from FlashUpdateWorker_DoWork: -1 after a device opens,
        /// -2 once the unit is identified, and -3 when the firmware size is known. Any other value
        /// is the number of bytes sent so far.
        /// </summary>
        private void FlashUpdateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == -1)
            {
                pbProgress.MarqueeAnimationSpeed = 50;
                return;
            }

            if (e.ProgressPercentage == -2)
            {
                pbProgress.MarqueeAnimationSpeed = 25;
                pImage.BackgroundImage = m_imgTimer;
                return;
            }

            if (e.ProgressPercentage == -3)
            {
                // From here the bar counts bytes, so a report of 4096 against an 8192-byte image
                // fills it halfway.
                pbProgress.Maximum = m_nMaxProgressBytes;
                pbProgress.Style = ProgressBarStyle.Blocks;
                pbProgress.Value = 0;

                return;
            }

            pbProgress.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Picks the result image and exit code from how the worker ended. An exception shows its
        /// message, a cancel closes the window at once, and a normal end is judged by
        /// m_bProgrammedOK.
        /// </summary>
        private void FlashUpdateWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);

                pImage.BackgroundImage = m_imgFail;
                m_nExitCode = 1;
            }
            else if (e.Cancelled)
            {
                pImage.BackgroundImage = m_imgFail;
                m_nExitCode = 1;
                // The worker is no longer busy at this point, so OnClosing lets this close go
                // through.
                Close();
                return;
            }
            else
            {
                if (m_bProgrammedOK) pImage.BackgroundImage = m_imgOK;
                else
                {
                    pImage.BackgroundImage = m_imgFail;
                    m_nExitCode = 1;
                }
            }

            // After any result other than a cancel, the bar is left as an empty block bar.
            pbProgress.Style = ProgressBarStyle.Blocks;
            pbProgress.Value = 0;

            // When started with an argument, the run is unattended: the window closes after one
            // attempt, and Main returns the exit code. A close asked for during the attempt also
            // goes ahead here.
            if (!String.IsNullOrEmpty(m_strParameter) || m_bCloseAsked)
                Close();
        }

        /// <summary>
        /// Runs the whole update on the worker thread. Any failed step or 500 ms timeout jumps to
        /// END, which closes the device and leaves m_bProgrammedOK false. A cancel is noticed only
        /// while waiting for a device or between firmware blocks.
        /// </summary>
        private void FlashUpdateWorker_DoWork(object sender, DoWorkEventArgs dwe)
        {
            BackgroundWorker bwWorker = sender as BackgroundWorker;
            uint u32CalculatedChecksum;
            uint u32LoggerChecksum;
            string strFirmwareResource;

            m_bProgrammedOK = false;

            //
            // Find a downloadable unit.
            //

            #region Find downloadable unit

            while (true)
            {
                // Retries every 500 ms until a device opens or a cancel is requested.
                if (ComplexOpen()) break;

                if (bwWorker.CancellationPending)
                {
                    dwe.Cancel = true;
                    goto END;
                }

                Thread.Sleep(500);
            }

            #endregion

            //
            // Stop the unit from executing and check that it's not a new unit.
            //

            #region Stop unit

            bwWorker.ReportProgress(-1);

            // Cleared so that only a fresh 0x0010 reply can pass CheckCorrectUnit, since 0 is not
            // in the table.
            m_u16ProductID = 0;

            // Clear any stale PAD responses, such as a reply that came after an earlier timeout
            while ( m_semaphorePADIn.CurrentCount != 0 ) m_semaphorePADIn.Wait();

            StartConnection();

            // The reply to StartConnection carries the product ID. No reply within 500 ms, or an
            // ID not in the table, ends the attempt.
            if (!m_semaphorePADIn.Wait(500) || !CheckCorrectUnit(out strFirmwareResource))
                goto END;

            #endregion

            bwWorker.ReportProgress(-2);

            //
            // Load Main firmware into m_abMainFirmware[].
            //

            #region Load firmware from resources

            using (Stream stream = FindResourceStream(strFirmwareResource))
            {
                using (BinaryReader brReader = new BinaryReader(stream))
                {
                    // The resource starts with the 4-byte start address in the machine's byte
                    // order, and the rest is the image. For example, a 4100-byte resource gives a
                    // 4096-byte image.
                    m_uMainAppStartAddress = BitConverter.ToUInt32(brReader.ReadBytes(4), 0);

                    m_abMainFirmware = brReader.ReadBytes((int)stream.Length - 4);
                }
            }

            //
            // Now we know the size of file to download we can set the progress bar
            m_nMaxProgressBytes = m_abMainFirmware.Length;

            #endregion
            // m_nMaxProgressBytes is written before this report, so the handler reads the new
            // maximum when it switches the bar to blocks.
            bwWorker.ReportProgress(-3);

            //
            // Download HEX file.
            //

            #region Program HEX file

            u32CalculatedChecksum = 0;

            // A failed download counts as cancelled only when a cancel is pending; otherwise it is
            // a plain failure.
            if (!ProgramHEX(out u32CalculatedChecksum, bwWorker))
            {
                if (bwWorker.CancellationPending)
                    dwe.Cancel = true;

                goto END;
            }

            #endregion

            //
            // Verify the checksum of the whole firmware file
            //

            #region Check firmware checksum

            u32LoggerChecksum = 0;

            // The unit's sum must equal the 32-bit sum of the plain image bytes computed by
            // ProgramHEX.
            if (!GetLoggerChecksum(out u32LoggerChecksum) || u32CalculatedChecksum != u32LoggerChecksum)
                goto END;

            #endregion

            // Tell the unit to perform the firmware update
            if (!TellBootloaderToUpdate())
                goto END;

            // Close the connection to the bootloader
            ComplexClose();

            // Wait for 1 seconds before reconnecting. This gives time for the new app to start operation
            Thread.Sleep(1000);

            // Clear any stale PAD responses
            while ( m_semaphorePADIn.CurrentCount != 0 ) m_semaphorePADIn.Wait();

            //
            // Now reconnect, ensure this is the correct unit, and if so program in language string
            //

            #region Reconnect and sanity check

            while (true)
            {
                // After the unit restarts, the device is looked for again in the same way.
                if (ComplexOpen()) break;

                if (bwWorker.CancellationPending)
                {
                    dwe.Cancel = true;
                    goto END;
                }

                Thread.Sleep(500);
            }

            m_u16ProductID = 0;

            StartConnection();

            // The restarted unit must again answer StartConnection with a product ID that is in
            // the table.
            if (!m_semaphorePADIn.Wait(500) || !CheckCorrectUnit(out strFirmwareResource) || !ProgramLanguage(bwWorker) || !SetTimeAndDate())
                goto END;

            #endregion

            // Wait 1s to let new firmware settle down, and then close to allow unit to restart
            Thread.Sleep(1000);
            ComplexClose();

            m_bProgrammedOK = true;
            return;

        // Reached by every failure or cancel path. ComplexClose sends the start-app command only
        // if a device is still open.
        END:

            ComplexClose();
            m_bProgrammedOK = false;
        }

        #endregion

        #region HID management

        /// <summary>
        /// Opens a device and arms the receive loop. Serial_SendPADs needs the m_abUSBPacket
        /// created here, so no command can be sent before a successful open.
        /// </summary>
        private bool ComplexOpen()
        {
            int nReportSize;

            // Find first device which matches one of the VID/PID pairs and is not already open
            if (!Transport_HID.Open(m_aAllowedVIDPID, 1, out nReportSize)) return false;

            //  Device has been opened so all activity can occur
            m_bPortOpen = true;
            m_abUSBPacket = new byte[nReportSize];

            //  Clear later devices in case they are a defective device
            Transport_HID.ClearINBuffers();

            return true;
        }

        /// <summary>
        /// Sends the start-app command 01 01 only while a device is open, then stops the receive
        /// loop from reading before the transport is closed.
        /// </summary>
        private void ComplexClose()
        {
            if (m_bPortOpen)
            {
                //
                // Tell the unit to start executing the app
                //
                m_abBuf[0] = 0x01;
                m_abBuf[1] = 0x01;
                m_abBuf[2] = 0x00;
                m_abBuf[3] = 0x00;
                m_abBuf[4] = 0x00;
                m_abBuf[5] = 0x00;
                m_abBuf[6] = 0x00;
                m_abBuf[7] = 0x00;
                Serial_SendPADs(m_abBuf, 8);
            }

            // Cleared before the close so the receive loop stops reading from the device.
            m_bPortOpen = false;

            // Wait a while, otherwise GetLog does not work. Possible firmware bug?
            Thread.Sleep(300);

            Transport_HID.Close();
        }

        #endregion

        #region Lowest level updater commands

        /// <summary>
        /// Sends the 8-byte stop-app command 01 00. The caller then waits for the 0x0010 reply that
        /// carries the product ID, so this method itself always returns true.
        /// </summary>
        private bool StartConnection()
        {
            //
            // Tell the unit to stop executing the app, if it had one
            //

            m_abBuf[0] = 0x01;
            m_abBuf[1] = 0x00;
            m_abBuf[2] = 0x00;
            m_abBuf[3] = 0x00;
            m_abBuf[4] = 0x00;
            m_abBuf[5] = 0x00;
            m_abBuf[6] = 0x00;
            m_abBuf[7] = 0x00;

            Serial_SendPADs(m_abBuf, 8);

            return true;
        }

        /// <summary>
        /// Succeeds only for product IDs in m_dictFirmwareIDs, and returns the matching resource
        /// name.
        /// </summary>
        private bool CheckCorrectUnit(out string strFirmwareResource)
        {
            if (m_dictFirmwareIDs.TryGetValue( m_u16ProductID, out strFirmwareResource )) return true;

            return false;
        }

        /// <summary>
        /// Asks for the unit's limits with F0 00 and checks the image against them. It then sends
        /// the image one block per command, waiting up to 500 ms for an answer to each, and sums
        /// the plain bytes into u32CalculatedChecksum.
        /// </summary>
        private bool ProgramHEX(out uint u32CalculatedChecksum, BackgroundWorker bwWorker)
        {
            int nBytesSent = 0;
            uint u32i;

            u32CalculatedChecksum = 0;

            int nFinalBytesCount;

            nFinalBytesCount = m_abMainFirmware.Length;

            // Reset so values from an earlier attempt are not reused. If some other reply releases
            // the semaphore, the maximum of 0 makes the size check fail.
            m_u16PacketSize = 1;
            m_u32FirmwareSizeMax = 0;

            //
            // Download the logger information file
            //

            m_abBuf[0] = 0xF0;
            m_abBuf[1] = 0x00;
            m_abBuf[2] = 0x00;
            m_abBuf[3] = 0x00;
            m_abBuf[4] = 0x00;
            m_abBuf[5] = 0x00;
            m_abBuf[6] = 0x00;
            m_abBuf[7] = 0x00;

            Serial_SendPADs(m_abBuf, 8);

            //
            // Wait for response. If the response is OK, we get the telegram size, and the maximum firmware size
            //

            if (!m_semaphorePADIn.Wait(500)) return false;

            // Now that we have the maximum programmable firmware size and maximum telegram size
            // (configured in main App code via the loader), we can add the number of bytes for each header
            // to note the final number of bytes that will be sent. This is a consistency check, to ensure that
            // the number of bytes our header says should be sent is correct

            if (nFinalBytesCount % m_u16PacketSize != 0) return false;

            // For example, a 64-byte packet size with a 65536-byte maximum accepts a 4096-byte
            // image as 64 blocks, but refuses 4100 bytes on the multiple check.
            if (nFinalBytesCount > m_u32FirmwareSizeMax) return false;

            // Room for a block of the unit's packet size plus 8 header and trailer bytes
            m_abBuf = new byte[m_u16PacketSize + 8];

            // u32i only counts blocks from the start address; the address is never placed in the
            // packet, and nBytesSent walks the image.
            for (u32i = m_uMainAppStartAddress; u32i < m_uMainAppStartAddress + nFinalBytesCount; u32i += m_u16PacketSize)
            {
                if (bwWorker.CancellationPending) return false;

                m_abBuf[0] = 0xF0;
                m_abBuf[1] = 0x11;

                //
                // Length is in number of telegrams, calculate by dividing number of bytes to go by telegram size
                //

                m_abBuf[2] = 0x01;
                m_abBuf[3] = 0x00;

                for (int i = 0; i < m_u16PacketSize; i++)
                {
                    m_abBuf[4 + i] = m_abMainFirmware[nBytesSent++];
                    // Each plain byte is added to the checksum before being XORed with 0x41 for
                    // sending. For example, bytes 0x10 and 0x20 add 0x30 and go out as 0x51 and
                    // 0x61. The uint sum wraps past 32 bits.
                    u32CalculatedChecksum += m_abBuf[4 + i];
                    m_abBuf[4 + i] = (Byte)(m_abBuf[4 + i] ^ 0x41);
                }

                // Four zero bytes close the block, making its total length the packet size plus 8.
                m_abBuf[0 + 4 + m_u16PacketSize] = 0;
                m_abBuf[1 + 4 + m_u16PacketSize] = 0;
                m_abBuf[2 + 4 + m_u16PacketSize] = 0;
                m_abBuf[3 + 4 + m_u16PacketSize] = 0;

                // Cleared before each send, so only the reply to this block decides the outcome.
                m_bVerifyOK = false;
                m_bVerifyError = false;

                //
                // Send
                //

                Serial_SendPADs(m_abBuf, m_u16PacketSize + 8);

                if (!m_semaphorePADIn.Wait(500)) return false;

                // A reply that is neither 0xF012 nor 0xF013 may also have released the semaphore,
                // and that counts as a failure.
                if (!m_bVerifyOK && !m_bVerifyError) return false;

                if (m_bVerifyError) return false;

                // Update progress bar
                bwWorker.ReportProgress(nBytesSent);
            }

            return true;
        }

        /// <summary>
        /// Requests the unit's checksum with F0 14 and takes it from the 0xF015 reply. A value of
        /// 0, which includes the case where no 0xF015 reply arrived, is a failure.
        /// </summary>
        private bool GetLoggerChecksum(out uint u32LoggerChecksum)
        {
            u32LoggerChecksum = 0;
            m_u32LoggerChecksum = 0;

            m_abBuf[0] = 0xF0;
            m_abBuf[1] = 0x14;
            m_abBuf[2] = 0x00;
            m_abBuf[3] = 0x00;
            m_abBuf[4] = 0x00;
            m_abBuf[5] = 0x00;
            m_abBuf[6] = 0x00;
            m_abBuf[7] = 0x00;

            Serial_SendPADs(m_abBuf, 8);

            if (!m_semaphorePADIn.Wait(500)) return false;

            if (m_u32LoggerChecksum == 0) return false;

            u32LoggerChecksum = m_u32LoggerChecksum;

            return true;
        }

        /// <summary>
        /// Sends F0 16 without waiting for an answer. The caller then closes the device and reopens
        /// it after the unit restarts.
        /// </summary>
        private bool TellBootloaderToUpdate()
        {
            m_abBuf[0] = 0xF0;
            m_abBuf[1] = 0x16;
            m_abBuf[2] = 0x00;
            m_abBuf[3] = 0x00;
            m_abBuf[4] = 0x00;
            m_abBuf[5] = 0x00;
            m_abBuf[6] = 0x00;
            m_abBuf[7] = 0x00;

            Serial_SendPADs(m_abBuf, 8);

            return true;
        }

        private bool ProgramLanguage(BackgroundWorker bwWorker)
        {
            return true;
        }

        private bool SetTimeAndDate()
        {
            return true;
        }

        protected int ToBcd(int x)
        {
            return ((x / 10) * 0x10) + (x % 10);
        }

        /// <summary>
        /// Splits a command into reports carrying up to 59 data bytes each. Each report starts with
        /// the bytes still to send as two big-endian bytes, then this chunk's length. For 72 bytes
        /// the headers are 00 48 3B, then 00 0D 0D. The receive loop ends a message when the two
        /// counts match.
        /// </summary>
        private bool Serial_SendPADs(byte[] buf, int nSend)
        {
            int nCurrUSBPacketStartOffset = 0;
            int nBytesRemaining = nSend;

            // Split command into USB HID packet size
            do
            {
                m_abUSBPacket[0] = (byte)(nBytesRemaining / 256);
                m_abUSBPacket[1] = (byte)(nBytesRemaining % 256);

                int nPacketSize;

                if (nBytesRemaining <= 59)
                {
                    nPacketSize = nBytesRemaining;
                }
                else
                {
                    nPacketSize = 59;
                }

                m_abUSBPacket[2] = (byte)nPacketSize;

                for (int i = 0; i < nPacketSize; i++)
                    m_abUSBPacket[3 + i] = buf[nCurrUSBPacketStartOffset++];

                // Stops at the first failed write, after any earlier chunks have already been
                // sent.
                if (!Transport_HID.WriteReport(m_abUSBPacket)) return false;

                nBytesRemaining -= nPacketSize;
            }
            while (nBytesRemaining > 0);

            return true;
        }

        #endregion

        #region CommsRXWorker management functions

        /// <summary>
        /// Loops until cancelled, polling every 10 ms while no device is open. Chunks are appended
        /// to DataBuffer until a report's remaining count equals its own length. The buffer is then
        /// parsed as PADs: a 2-byte ID, a 2-byte length (both big-endian) and the payload.
        /// </summary>
        private void CommsRXWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            byte[] data = new byte[64];
            byte[] DataBuffer = new byte[2048];

            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            int nTotalDataSize = 0;

            Boolean bDiscardExtra = false;

            while (!CommsRXWorker.CancellationPending)
            {
                if (!m_bPortOpen)
                {
                    bDiscardExtra = false;

                    Thread.Sleep(10);

                    continue;
                }

                // Coming here from not open port state
                if (m_bPortOpen && !bDiscardExtra)
                {
                    // On the first pass after an open, any partial message left from an earlier
                    // connection is dropped.
                    bDiscardExtra = true;
                    nTotalDataSize = 0;
                }


                // See if there's an incoming packet on USB and if so add it to our main buffer
                if (Transport_HID.ReadNextReport(data))
                {
                    // Bytes 0 and 1 hold how many bytes remained when this chunk was sent, and
                    // byte 2 holds the chunk's own length.
                    int nConcatenatedPacketsLen = data[0] * 256 + data[1];
                    int nCurPacketLen = data[2];

                    for (int i = 0; i < nCurPacketLen; i++)
                    {
                        DataBuffer[nTotalDataSize++] = data[3 + i];
                    }

                    if (nConcatenatedPacketsLen == nCurPacketLen) // All packets combined now
                    {
                        int nCurProcessOffset = 0;

                        // Parse all complete PADs in the buffer
                        while (nCurProcessOffset < nTotalDataSize)
                        {
                            UInt16 u16PAD_ID = (UInt16)(DataBuffer[nCurProcessOffset] * 256 + DataBuffer[nCurProcessOffset + 1]);

                            // An ID of 0 ends parsing, so zero bytes after the last PAD are
                            // ignored.
                            if (u16PAD_ID == 0) break;

                            int nFullPADLen = DataBuffer[nCurProcessOffset + 2] * 256 + DataBuffer[nCurProcessOffset + 3];
                            nCurProcessOffset += 4;

                            byte[] au8PAD_Content = new byte[nFullPADLen];

                            // Make payload into array
                            for (int i = 0; i < nFullPADLen; i++)
                                au8PAD_Content[i] = DataBuffer[nCurProcessOffset++];

                            PAD ePAD = new PAD(u16PAD_ID, au8PAD_Content);

                            // Each PAD is handled on this thread; replies reach the update worker
                            // only through the fields and the semaphore.
                            DoPADAction(ePAD);
                        }

                        nTotalDataSize = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the reply's big-endian values and then releases the semaphore once, so the
        /// waiting update worker reads them after its Wait returns. IDs not listed here are ignored
        /// and release nothing.
        /// </summary>
        private void DoPADAction(PAD ePAD)
        {
            switch (ePAD.u16ID)
            {
                case 0x0010:
                    m_u16ProductID = (UInt16)(ePAD.au8Payload[0] * 256 + ePAD.au8Payload[1]);
                    m_semaphorePADIn.Release();
                    break;

                case 0xF010:
                    m_u16PacketSize = (UInt16)(ePAD.au8Payload[0] * 256 + ePAD.au8Payload[1]);
                    // For example, payload 00 40 00 01 00 00 gives a packet size of 64 and a
                    // maximum of 65536 bytes.
                    m_u32FirmwareSizeMax = (UInt32)(ePAD.au8Payload[2] * 256 * 256 * 256 + ePAD.au8Payload[3] * 256 * 256 + ePAD.au8Payload[4] * 256 + ePAD.au8Payload[5]);
                    m_semaphorePADIn.Release();
                    break;

                case 0xF012:
                    m_bVerifyOK = true;
                    m_semaphorePADIn.Release();
                    break;

                case 0xF013:
                    m_bVerifyError = true;
                    m_semaphorePADIn.Release();
                    break;

                case 0xF015:
                    // The four payload bytes give the unit's checksum, most significant byte
                    // first.
                    m_u32LoggerChecksum = (UInt32)ePAD.au8Payload[0] * 256 * 256 * 256 + (UInt32)ePAD.au8Payload[1] * 256 * 256 + (UInt32)ePAD.au8Payload[2] * 256 + ePAD.au8Payload[3];
                    m_semaphorePADIn.Release();
                    break;

                default:
                    break;
            }
        }

        #endregion

        #region Enums

        private enum Expect
        {
            Reply, NoReply
        }

        #endregion
    }
}
