/*
 * Configures a Bluetooth serial module over a COM port. It opens the port with the stored line
 * settings, enters command mode, reads each setting with a text query and writes edited settings
 * back. Every exchange goes through fnc_Write on the UI thread, which stores the command code in
 * fSend, writes the bytes and blocks on the shared hEvent. SerialPort_DataReceived runs on the
 * port's event thread: it reads the reply, picks a parser by fSend, stores the outcome in fRecv
 * and sets hEvent, and it posts screen updates back with BeginInvoke. The m* fields hold the last
 * values known to be on the device, and every edit handler compares the controls against them to
 * enable or disable Btn_Set. Load must run before any exchange because it creates hEvent, and
 * ComForm must be assigned before Load.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using Microsoft.Win32;

namespace BT60Setting
{
    public partial class BT60Setting : Form
    {
        // COMＭＳＧ
        public const byte Recv_OK = 0x00;
        /// <summary>
        /// fRecv holds Recv_OK or Recv_NG. The receive handler sets it to Recv_NG before parsing
        /// each reply, so any reply that a parser does not positively accept counts as a failure in
        /// fnc_Write.
        /// </summary>
        public const byte Recv_NG = 0x01;

        /// <summary>
        /// Send_* codes name the command now waiting for a reply. Callers store one in fSend before
        /// calling fnc_Write, and SerialPort_DataReceived switches on it to choose the parser.
        /// fnc_Write also uses it to choose the wait time and puts it in its error text; for
        /// example, a parity query that times out reports (7).
        /// </summary>
        public const byte Send_CmdModeStart = 0x00;
        public const byte Send_CmdModeStop = 0x01;
        public const byte Send_GetSetting = 0x02;
        public const byte Send_GetBluetoothAdrs = 0x03;
        public const byte Send_GetMode = 0x04;
        public const byte Send_GetBaudRate = 0x05;
        public const byte Send_GetDataBits = 0x06;
        public const byte Send_GetParity = 0x07;
        public const byte Send_GetStopBits = 0x08;
        public const byte Send_GetBluetoothAdrs_Master = 0x09;

        /// <summary>
        /// All six set codes from 0x0A to 0x0F are answered by the same check: the reply must begin
        /// with AOK followed by CR LF.
        /// </summary>
        public const byte Send_SetMode = 0x0A;
        public const byte Send_SetBaudRate = 0x0B;
        public const byte Send_SetDataBits = 0x0C;
        public const byte Send_SetParity = 0x0D;
        public const byte Send_SetStopBits = 0x0E;
        public const byte Send_SetBluetoothAdrs_Master = 0x0F;
        /// <summary>
        /// For this code fnc_Write waits a short fixed time and returns true whatever the reply is.
        /// </summary>
        public const byte Send_Reboot = 0x10;
        public const byte Send_GetFirmVersion = 0x11;
        /// <summary>
        /// This is the only code for which the read loop in SerialPort_DataReceived tolerates polls
        /// that find no new bytes.
        /// </summary>
        public const byte Send_GetDIPSW = 0x12;

        /// <summary>
        /// Marks that no reply is expected. The handler drains whatever arrives and drops it
        /// without setting fRecv or hEvent.
        /// </summary>
        public const byte Send_None = 0xFF;

        /// <summary>
        /// Must be assigned by the code that creates this form. GetSetting writes to its progress
        /// bar and Btn_Mode_Click reads its selected port item, both without null checks. A null
        /// value here tells the closing handler that the shutdown work is already done.
        /// </summary>
        public ComSetting ComForm = null;

        // WaitHandle
        static ManualResetEvent hEvent = null;

        /// <summary>
        /// Written on the UI thread and read on the serial event thread. It must be set before each
        /// fnc_Write call, because the reply parser is chosen from its value when the bytes arrive.
        /// </summary>
        private byte fSend;
        /// <summary>
        /// Written by the handler before it sets hEvent, and read by fnc_Write only after its wait
        /// ends.
        /// </summary>
        private byte fRecv = 0;
        /// <summary>
        /// Starts at 477 in Load and is replaced by the version reply: 477 when the reply is
        /// exactly Ver 4.77, otherwise 615. Only 477 is ever tested. It enables the data-bits query
        /// and command, the 7-N-1 rejection and the choice of mode commands.
        /// </summary>
        private long fVersion;
        /// <summary>
        /// Becomes true after a settings write or a mode change is acknowledged.
        /// </summary>
        private bool fSetting = false;
        /// <summary>
        /// Set from the switch reply, which is the last query in GetSetting. When it is true after
        /// the port opens, Load shows the Msg dialog.
        /// </summary>
        private bool fDipSw = false;

        /// <summary>
        /// Port name assigned to SerialPort.PortName in SerialOpen.
        /// </summary>
        public string mComNo;
        /// <summary>
        /// When true, SerialOpen ignores mBaudRate and opens the port at 9600.
        /// </summary>
        public bool chkBaudRate = false;
        /// <summary>
        /// Index into Cmb_BaudRate's list, from 0 = 1200 to 9 = 230400. It is used to open the port
        /// and as the last rate known to be on the device. SetSetting updates it only after the
        /// device accepts the new rate.
        /// </summary>
        public Byte mBaudRate = 0;
        /// <summary>
        /// 0 opens the port with 8 data bits and any other value with 7. It is also the baseline
        /// index for Cmb_DataBits.
        /// </summary>
        public Byte mDataBits = 0;
        /// <summary>
        /// 0 = none, 1 = even, any other value = odd, in the same order as Cmb_Parity's items.
        /// </summary>
        public Byte mParity = 0;
        /// <summary>
        /// 0 = one stop bit, otherwise two. The stop-bits query writes it directly, unlike the
        /// other m* fields.
        /// </summary>
        public Byte mStopBits = 0;
        /// <summary>
        /// 0 = no handshake and 1 = RTS. Any other value leaves the port's current handshake
        /// setting unchanged.
        /// </summary>
        public Byte mHandShake = 0;
        /// <summary>
        /// Last known remote address. It is compared with Txt_BluetoothAdrs_Master.Text to detect
        /// unsaved edits, and it is put back into the box when an address write fails.
        /// </summary>
        public string mBluetoothAdrs_Master;

        public BT60Setting()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens the port and enters command mode, retrying only when an exception is thrown. A
        /// normal pass sets cnt to 10 and leaves the loop, whether the command-mode handshake
        /// succeeds or not. Each exception adds one to cnt, so the loop makes at most five
        /// attempts, with a one second pause and an error box between them.
        /// </summary>
        private void SerialOpen()
        {
            byte cnt = 0;
            do
            {
                try
                {
                    if (!chkBaudRate)       // BtConfig環境設定＆コマンドからのコール
                    {
                        // Maps the stored index to a rate; for example, mBaudRate 7 gives 57600.
                        // An index above 9 matches no branch and leaves BaudRate at its current
                        // value.
                        if (mBaudRate == 0)
                        {
                            SerialPort.BaudRate = 1200;
                        }
                        else if (mBaudRate == 1)
                        {
                            SerialPort.BaudRate = 2400;
                        }
                        else if (mBaudRate == 2)
                        {
                            SerialPort.BaudRate = 4800;
                        }
                        else if (mBaudRate == 3)
                        {
                            SerialPort.BaudRate = 9600;
                        }
                        else if (mBaudRate == 4)
                        {
                            SerialPort.BaudRate = 19200;
                        }
                        else if (mBaudRate == 5)
                        {
                            SerialPort.BaudRate = 28800;
                        }
                        else if (mBaudRate == 6)
                        {
                            SerialPort.BaudRate = 38400;
                        }
                        else if (mBaudRate == 7)
                        {
                            SerialPort.BaudRate = 57600;
                        }
                        else if (mBaudRate == 8)
                        {
                            SerialPort.BaudRate = 115200;
                        }
                        else if (mBaudRate == 9)
                        {
                            SerialPort.BaudRate = 230400;
                        }
                    }
                    else                    // IrDA Button
                    {
                        SerialPort.BaudRate = 9600;
                    }

                    if (mDataBits == 0)
                    {
                        SerialPort.DataBits = 8;
                    }
                    else
                    {
                        SerialPort.DataBits = 7;
                    }
                    if (mParity == 0)
                    {
                        SerialPort.Parity = Parity.None;
                    }
                    else if (mParity == 1)
                    {
                        SerialPort.Parity = Parity.Even;
                    }
                    else
                    {
                        SerialPort.Parity = Parity.Odd;
                    }
                    if (mStopBits == 0)
                    {
                        SerialPort.StopBits = StopBits.One;
                    }
                    else
                    {
                        SerialPort.StopBits = StopBits.Two;
                    }
                    if (mHandShake == 0)
                    {
                        SerialPort.Handshake = Handshake.None;
                    }
                    else if (mHandShake == 1)
                    {
                        SerialPort.Handshake = Handshake.RequestToSend;
                    }
                    // These five second limits apply to blocking Read and Write calls on the port.
                    // They do not limit the hEvent waits inside fnc_Write.
                    SerialPort.ReadTimeout = 5000;
                    SerialPort.WriteTimeout = 5000;

                    // PortName has to be assigned before Open, because changing it on an open
                    // SerialPort throws.
                    SerialPort.PortName = mComNo;
                    SerialPort.Open();
                    // Clears stale bytes so that the first reply parsed is the answer to the
                    // command-mode request.
                    SerialPort.DiscardInBuffer();
                    SerialPort.DiscardOutBuffer();

                    // The three bytes are sent with no line ending. The handler accepts the reply
                    // if CMD plus CR LF appears at the start of the buffer or later in it.
                    fSend = Send_CmdModeStart;
                    if (fnc_Write("$$$", 3))
                    {
                        System.Threading.Thread.Sleep(500);
                        // GetSetting's finally block disables Btn_Set again when it returns. After
                        // loading, the button is enabled only when an edit handler finds a
                        // difference from the m* values.
                        Btn_Set.Enabled = true;
                        // GetSetting catches its own exceptions, so a failed query never reaches
                        // the catch below and never causes another open attempt.
                        this.GetSetting();
                    }
                    else
                    {
                        Btn_Set.Enabled = false;
                    }

                    // Ends the loop on any pass that gets this far, even when the handshake failed
                    // and Btn_Set was disabled.
                    cnt = 10;
                }
                catch (System.Exception ex)
                {
                    // A try that failed after Open closes the port, so that the next try can open it.
                    if (SerialPort.IsOpen)
                    {
                        SerialPort.Close();
                    }
                    cnt++;
                    System.Threading.Thread.Sleep(1000);
                    // A box is shown for each failed attempt, so a port that never opens produces
                    // five messages before the loop gives up.
                    MessageBox.Show(ex.Message,"オープンエラー",MessageBoxButtons.OK,MessageBoxIcon.Error);
                }
            } while (cnt < 5);
        }

        /// <summary>
        /// Sets up the protocol state and the choice lists, opens the port while the form is
        /// invisible, and only then shows the form. hEvent is created here, so no fnc_Write call
        /// may happen before Load has run.
        /// </summary>
        private void BT60Setting_Load(object sender, EventArgs e)
        {

            fSend = Send_None;		// 未送信コンテンツ
            fRecv = Recv_NG;			// 受信コンテンツ
            // Assumes firmware 4.77 until the version reply says otherwise.
            fVersion = 477;
            fSetting = false;
            fDipSw = false;
            // WaitHandleをオブジェクト化
            hEvent = new System.Threading.ManualResetEvent(false);
            this.MaximizeBox = false;

            // The form stays hidden during the port exchange. The designer also starts it
            // minimized, and the last two lines of this method restore it.
            this.Visible = false;

            // The list order gives the index rule used everywhere: index 0 is slave and index 1 is
            // master, matching the values that the mode replies pass to SetCombo.
            Cmb_Mode.Items.Add("スレーブ");
            Cmb_Mode.Items.Add("マスター");
            Cmb_Mode.SelectedIndex = 0;
            // The combo is hidden. Lbl_Mode sits at almost the same position and shows the mode.
            // The combo's index only records the current mode for Btn_Mode_Click to toggle.
            Cmb_Mode.Hide();

            // Each rate's position equals the mBaudRate code that SerialOpen maps to a speed and
            // the SU command that SetSetting chooses. These three must stay in the same order.
            Cmb_BaudRate.Items.Add("1200");
            Cmb_BaudRate.Items.Add("2400");
            Cmb_BaudRate.Items.Add("4800");
            Cmb_BaudRate.Items.Add("9600");
            Cmb_BaudRate.Items.Add("19200");
            Cmb_BaudRate.Items.Add("28800");
            Cmb_BaudRate.Items.Add("38400");
            Cmb_BaudRate.Items.Add("57600");
            Cmb_BaudRate.Items.Add("115200");
            Cmb_BaudRate.Items.Add("230400");
            // Index 3 (9600) is shown until the device reports its actual rate.
            Cmb_BaudRate.SelectedIndex = 3;

            Cmb_DataBits.Items.Add("8");
            Cmb_DataBits.Items.Add("7");
            Cmb_DataBits.SelectedIndex = 0;
            // Shown by default. A version reply other than Ver 4.77 swaps this combo for
            // Lbl_DataBits, fixed at 8.
            Cmb_DataBits.Show();
            Lbl_DataBits.Hide();

            Cmb_Parity.Items.Add("なし");
            Cmb_Parity.Items.Add("偶数");
            Cmb_Parity.Items.Add("奇数");
            Cmb_Parity.SelectedIndex = 0;

            Cmb_StopBits.Items.Add("1");
            Cmb_StopBits.Items.Add("2");
            Cmb_StopBits.SelectedIndex = 0;

            // Comポートオープン
            try
            {
                // SerialOpen catches its own exceptions, so the handlers below see only what
                // escapes it and errors from the Msg dialog.
                this.SerialOpen();

                // fDipSw was filled in by the last query of GetSetting, which ran inside
                // SerialOpen.
                if (fDipSw)
                {
                    Msg Dlg = new Msg();
                    Dlg.ShowDialog();
                }
            }
            catch (System.TimeoutException exc)
            {
                Btn_Set.Enabled = false;
                MessageBox.Show(exc.Message, "タイムアウトエラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (System.Exception exc)
            {
                Btn_Set.Enabled = false;
                MessageBox.Show(exc.Message, "受信エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // The form is shown whether or not the port opened. On failure, the fields keep their
            // defaults and the designer's placeholder label text.
            this.Visible = true;
            this.WindowState = FormWindowState.Normal;

        }

        //-------------------
        // 送信関数
        //-------------------
        private bool fnc_Write(string strData, int DataLength)
        {
            // Sends one command and blocks the calling thread until the receive handler answers
            // through fRecv and hEvent. DataLength is a byte count and must not exceed the encoded
            // command; for example, GB plus CR LF is 4 bytes, and a larger count makes Write
            // throw. Returns true when the reply was accepted, and false after a timeout or a
            // rejected reply, each of which also shows a message.
            byte[] data;

            data = System.Text.Encoding.GetEncoding("shift_jis").GetBytes(strData);
            // Drops leftover bytes from an earlier exchange so they are not parsed as this
            // command's reply.
            SerialPort.DiscardInBuffer();
            SerialPort.DiscardOutBuffer();

            // 受信終了ハンドル解除
            hEvent.Reset();
            // hEvent is reset before this write rather than after it. A reply that arrives at once
            // therefore still sets the event, and the wait below sees it.
            SerialPort.Write(data, 0, DataLength);
            // The command listed here waits with no time limit. fnc_Write returns only when the
            // handler sets hEvent.
            if (fSend == Send_GetSetting)
            {
                hEvent.WaitOne();
            }
            else if (fSend == Send_Reboot)
            {
                // The reboot wait is 1 s at 1200 or 2400 baud and 2 s at other rates, followed by
                // 100 ms more. fRecv is not checked for this command.
                if (SerialPort.BaudRate == 1200 || SerialPort.BaudRate == 2400)
                {
                    hEvent.WaitOne(1000);
                    System.Threading.Thread.Sleep(100);
                }
                else
                {
                    hEvent.WaitOne(2000);
                    System.Threading.Thread.Sleep(100);
                }
                return true;
            }
            else
            {
                string strErr;
                // All other commands wait up to 50 s. On timeout, fSend is reset to Send_None so
                // a late reply is ignored by the handler.
                if (hEvent.WaitOne(50000) == false)
                {
                    strErr = string.Format("タイムアウトエラー({0:D})", fSend);
                    fSend = Send_None;
                    MessageBox.Show(strErr, "REX-BT60", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            // fRecv is read only after the handler has set hEvent, and the handler writes fRecv
            // before doing so.
            if (fRecv == Recv_NG)
            {
                string strErr;
                strErr = string.Format("受信データエラー({0:D})", fSend);
                MessageBox.Show(strErr, "REX-BT60", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            else
            {
                // Leaves a 100 ms gap before the caller can send its next command.
                System.Threading.Thread.Sleep(100);
                return true;
            }
        }

        //-------------------
        // 設定情報取得
        //
        public void GetSetting()
        {
            // Queries each setting in a fixed order and moves ComForm's progress bar 12 steps at a
            // time from 0 to 96, then to its Maximum. The version query runs first because its
            // reply sets fVersion, which decides whether the data-bits query is sent. A failed
            // query ends the sequence and leaves the bar at the last step reached.
            try
            {
                ComForm.SetProg(ComForm.Prg_Bar, 0);
                fSend = Send_GetFirmVersion;			// ファームウェアバージョン取得
                if (fnc_Write("V,\r\n", 4) == false) return;
                ComForm.SetProg(ComForm.Prg_Bar, 12);
                fSend = Send_GetBluetoothAdrs;		// Bluetoothアドレス取得
                if (fnc_Write("GB\r\n", 4) == false) return;
                ComForm.SetProg(ComForm.Prg_Bar, 24);
                fSend = Send_GetMode;					// モード取得
                if (fnc_Write("GM\r\n", 4) == false) return;
                ComForm.SetProg(ComForm.Prg_Bar, 36);
                fSend = Send_GetBaudRate;				// UART設定値取得
                if (fnc_Write("GU\r\n", 4) == false) return;
                ComForm.SetProg(ComForm.Prg_Bar, 48);
                // Firmware other than 4.77 gets no data-bits query, but the bar still moves from
                // 48 to 60.
                if (fVersion == 477)
                {
                    fSend = Send_GetDataBits;			// データビット取得
                    if (fnc_Write("G7\r\n", 4) == false) return;
                }
                ComForm.SetProg(ComForm.Prg_Bar, 60);
                fSend = Send_GetParity;				// パリティ取得
                if (fnc_Write("GL\r\n", 4) == false) return;
                ComForm.SetProg(ComForm.Prg_Bar, 72);
                fSend = Send_GetStopBits;				// ストップビット取得
                if (fnc_Write("GQ\r\n", 4) == false) return;
                ComForm.SetProg(ComForm.Prg_Bar, 84);
                fSend = Send_GetBluetoothAdrs_Master;	// 接続先BTアドレス取得
                if (fnc_Write("GR\r\n", 4) == false) return;
                ComForm.SetProg(ComForm.Prg_Bar, 96);
                // Its reply sets fDipSw, which Load reads after SerialOpen returns. Its reply is
                // also the only one the read loop waits for across pauses.
                fSend = Send_GetDIPSW;		// DIPスイッチ設定取得
                if (fnc_Write("&\r\n", 3) == false) return;
                ComForm.SetProg(ComForm.Prg_Bar, ComForm.Prg_Bar.Maximum);
            }
            catch (System.TimeoutException exc)
            {
                MessageBox.Show(exc.Message, "タイムアウトエラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (System.Exception exc)
            {
                MessageBox.Show(exc.Message, "受信エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Btn_Set.Enabled = false;
            }
        }

        //-------------------
        // 設定値反映
        //
        private void SetSetting()
        {
            // Writes the edited values in this order: baud rate, data bits (4.77 only), parity,
            // stop bits, remote address. Each accepted write copies the combo index into its m*
            // field. A rejected write puts the combo back to its m* value and returns, so later
            // fields are not sent while earlier ones stay changed on the device. With firmware
            // 4.77, the combination of 7 data bits, no parity and one stop bit is refused before
            // anything is sent.
            if (fVersion == 477
                && Cmb_DataBits.SelectedIndex == 1
                && Cmb_Parity.SelectedIndex == 0
                && Cmb_StopBits.SelectedIndex == 0)
            {
                MessageBox.Show("ファームウェアVer4.77では\n[データビット:7][パリティ:なし][ストップビット:1]\nの組み合わせはご使用いただけません。", "設定エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                bool flag = false;
                fSend = Send_SetBaudRate;								// ボーレート設定値反映
                // Each index sends a seven byte command whose argument is the first two digits of
                // the rate; for example, index 4 sends SU,19 for 19200. An index outside 0 to 9
                // sends nothing, and flag stays false.
                switch (Cmb_BaudRate.SelectedIndex)
                {
                    case 0:
                        flag = this.fnc_Write("SU,12\r\n", 7);
                        break;
                    case 1:
                        flag = this.fnc_Write("SU,24\r\n", 7);
                        break;
                    case 2:
                        flag = this.fnc_Write("SU,48\r\n", 7);
                        break;
                    case 3:
                        flag = this.fnc_Write("SU,96\r\n", 7);
                        break;
                    case 4:
                        flag = this.fnc_Write("SU,19\r\n", 7);
                        break;
                    case 5:
                        flag = this.fnc_Write("SU,28\r\n", 7);
                        break;
                    case 6:
                        flag = this.fnc_Write("SU,38\r\n", 7);
                        break;
                    case 7:
                        flag = this.fnc_Write("SU,57\r\n", 7);
                        break;
                    case 8:
                        flag = this.fnc_Write("SU,11\r\n", 7);
                        break;
                    case 9:
                        flag = this.fnc_Write("SU,23\r\n", 7);
                        break;
                }
                if (!flag)
                {
                    // Assigning the index raises Cmb_BaudRate_SelectedIndexChanged, which
                    // recalculates Btn_Set before the finally block runs.
                    Cmb_BaudRate.SelectedIndex = mBaudRate;
                    return;
                }
                mBaudRate = (byte)Cmb_BaudRate.SelectedIndex;
                if (fVersion == 477)
                {
                    flag = false;
                    fSend = Send_SetDataBits;							// データビット設定値反映
                    // Index 0 (8 bits) sends S7,0 and index 1 (7 bits) sends S7,1, both 6 bytes
                    // long.
                    switch (Cmb_DataBits.SelectedIndex)
                    {
                        case 0:
                            flag = this.fnc_Write("S7,0\r\n", 6);
                            break;
                        case 1:
                            flag = this.fnc_Write("S7,1\r\n", 6);
                            break;
                    }
                    if (!flag)
                    {
                        Cmb_DataBits.SelectedIndex = mDataBits;
                        return;
                    }
                    mDataBits = (byte)Cmb_DataBits.SelectedIndex;
                }
                flag = false;
                fSend = Send_SetParity;									// パリティ設定値反映
                // The parity letter follows the list order: N for index 0, E for 1 and O for 2.
                switch (Cmb_Parity.SelectedIndex)
                {
                    case 0:
                        flag = this.fnc_Write("SL,N\r\n", 6);
                        break;
                    case 1:
                        flag = this.fnc_Write("SL,E\r\n", 6);
                        break;
                    case 2:
                        flag = this.fnc_Write("SL,O\r\n", 6);
                        break;
                }
                if (!flag)
                {
                    Cmb_Parity.SelectedIndex = mParity;
                    return;
                }
                mParity = (byte)Cmb_Parity.SelectedIndex;
                flag = false;
                fSend = Send_SetStopBits;								// ストップビット設定値反映
                switch (Cmb_StopBits.SelectedIndex)
                {
                    case 0:
                        flag = this.fnc_Write("SQ,0\r\n", 6);
                        break;
                    case 1:
                        // This command is 8 bytes long, not 6, because its argument has three
                        // digits.
                        flag = this.fnc_Write("SQ,256\r\n", 8);
                        break;
                }
                if (!flag)
                {
                    Cmb_StopBits.SelectedIndex = mStopBits;
                    return;
                }
                mStopBits = (byte)Cmb_StopBits.SelectedIndex;
                // The address is written only in master mode and only when the box holds text
                // other than NONE SET. Btn_Set_Click has already required 12 characters in master
                // mode.
                if (Cmb_Mode.SelectedIndex == 1 && Txt_BluetoothAdrs_Master.Text.Length > 0 && Txt_BluetoothAdrs_Master.Text != "NONE SET")
                {
                    fSend = Send_SetBluetoothAdrs_Master;					// マスタRN-41アドレス設定値反映
                    // The length is 3 for the prefix, plus the address length, plus 2 for CR LF;
                    // for example, a 12-character address gives 17 bytes. This equals the encoded
                    // size only while the text uses single-byte characters.
                    if (fnc_Write("SR," + this.Txt_BluetoothAdrs_Master.Text + "\r\n", 3 + this.Txt_BluetoothAdrs_Master.TextLength + 2) == false)
                    {
                        Txt_BluetoothAdrs_Master.Text = mBluetoothAdrs_Master;
                        return;
                    }
                    mBluetoothAdrs_Master = Txt_BluetoothAdrs_Master.Text;
                }
                // Reached only when every write in the sequence was accepted.
                fSetting = true;
                MessageBox.Show("REX-BT60の設定を変更しました", "REX-BT60", MessageBoxButtons.OK);
            }
            catch (System.TimeoutException exc)
            {
                MessageBox.Show(exc.Message, "タイムアウトエラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (System.Exception exc)
            {
                MessageBox.Show(exc.Message, "受信エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // When the port is open, Btn_Set is left disabled after any attempt, and an edit
                // handler enables it again on the next change.
                if (SerialPort.IsOpen)
                {
                    Btn_Set.Enabled = false;
                }
            }
        }
        //-------------------
        // 設定ボタンクリック処理
        //
        private void Btn_Set_Click(object sender, EventArgs e)
        {
            // Both buttons are disabled while SetSetting runs, including while its message boxes
            // are processing other window events.
            Btn_Set.Enabled = false;
            Btn_Exit.Enabled = false;
            // Txt_BluetoothAdrs_Master has MaxLength 12, so a text shorter than 12 characters is
            // the only wrong length to catch here. The characters themselves are not checked.
            if (Cmb_Mode.SelectedIndex == 1 && Txt_BluetoothAdrs_Master.TextLength < 12)
            {
                MessageBox.Show("接続先REX-BT60アドレスは12文字で指定してください", "REX-BT60", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Btn_Set.Enabled = true;
                Btn_Exit.Enabled = true;
                return;
            }
            SetSetting();
            // Only Btn_Exit is restored. Btn_Set keeps whatever state SetSetting left it in.
            Btn_Exit.Enabled = true;
        }

        //-------------------
        // 終了ボタンクリック処理
        //
        private void Btn_Exit_Click(object sender, EventArgs e)
        {
            // Compares the five editable values with the last values known to be on the device.
            // When all of them match, it reboots the device and closes without asking. Otherwise
            // it asks the user, with No as the default, and does nothing if the answer is No.
            if (mBaudRate == Cmb_BaudRate.SelectedIndex 
                && mDataBits == Cmb_DataBits.SelectedIndex 
                && mParity == Cmb_Parity.SelectedIndex 
                && mStopBits == Cmb_StopBits.SelectedIndex 
                && mBluetoothAdrs_Master == Txt_BluetoothAdrs_Master.Text)
            {
                if (SerialPort.IsOpen)
                {
                    // The reboot is sent while the port is still open and before Close. fnc_Write
                    // waits 1 to 2 s for it and returns true whatever the reply.
                    fSend = Send_Reboot;				// リブート
                    fnc_Write("R,1\r\n", 5);
                    SerialPort.Close();
                }
                if (ComForm != null)
                {
                    ComForm.Close();
                }
                // ComForm is cleared before this.Close() so that BT60Setting_FormClosing returns
                // at once. If the two lines were swapped, the closing handler would ask the user a
                // second time whenever the settings differ.
                ComForm = null;
                this.Close();
                return;
            }
            if (MessageBox.Show("通信設定が反映されていません。\n(変更箇所を反映させるには[設定]をクリックしてください。)\n終了してもよろしいですか？", "REX-BT60", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                if (SerialPort.IsOpen)
                {
                    fSend = Send_Reboot;				// リブート
                    fnc_Write("R,1\r\n", 5);
                    SerialPort.Close();
                }
                if (ComForm != null)
                {
                    ComForm.Close();
                }
                ComForm = null;
                this.Close();
                return;
            }
        }

        /// <summary>
        /// SetTextCallback and the delegates below let the receive handler re-run a helper on the
        /// UI thread with the same arguments.
        /// </summary>
        private delegate void SetTextCallback(TextBox textBox, string text);

        private void SetText(TextBox textBox, string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (textBox.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                // BeginInvoke is needed here, not Invoke. While the handler runs, the UI thread is
                // usually blocked in fnc_Write waiting for hEvent, which the handler sets only
                // after this call, so a synchronous Invoke would never return. The queued update
                // is applied the next time the UI thread processes messages.
                this.BeginInvoke(d, new object[] { textBox, text });
            }
            else
            {
                textBox.Text = text;
            }
        }
        /// <summary>
        /// SetLbl, VisableText, VisableLabel and VisableCmb follow the same pattern as SetText, for
        /// label text and control visibility. Each posts to the UI thread with BeginInvoke for the
        /// same reason.
        /// </summary>
        private delegate void SetLblCallback(Label Lbl, string text);

        private void SetLbl(Label Lbl, string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (Lbl.InvokeRequired)
            {
                SetLblCallback d = new SetLblCallback(SetLbl);
                this.BeginInvoke(d, new object[] { Lbl, text });
            }
            else
            {
                Lbl.Text = text;
            }
        }

        private delegate void VisableTextCallback(TextBox textBox, bool fVisible);

        private void VisableText(TextBox textBox, bool fVisible)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (textBox.InvokeRequired)
            {
                VisableTextCallback d = new VisableTextCallback(VisableText);
                this.BeginInvoke(d, new object[] { textBox, fVisible });
            }
            else
            {
                textBox.Visible = fVisible;
            }
        }

        private delegate void VisableLabelCallback(Label LabelBox, bool fVisible);

        private void VisableLabel(Label LabelBox, bool fVisible)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (LabelBox.InvokeRequired)
            {
                VisableLabelCallback d = new VisableLabelCallback(VisableLabel);
                this.BeginInvoke(d, new object[] { LabelBox, fVisible });
            }
            else
            {
                LabelBox.Visible = fVisible;
            }
        }

        private delegate void VisableComboCallback(ComboBox CmbBox, bool fVisible);

        private void VisableCmb(ComboBox CmbBox, bool fVisible)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (CmbBox.InvokeRequired)
            {
                VisableComboCallback d = new VisableComboCallback(VisableCmb);
                this.BeginInvoke(d, new object[] { CmbBox, fVisible });
            }
            else
            {
                CmbBox.Visible = fVisible;
            }
        }
        private delegate void SetComboCallback(ComboBox CmbBox, int index);

        /// <summary>
        /// Index 255 disables the combo box and leaves its selection unchanged. The version parser
        /// uses it to lock the data bits when the firmware is not 4.77. Setting SelectedIndex
        /// raises the matching SelectedIndexChanged handler, so device replies also recalculate
        /// Btn_Set.
        /// </summary>
        private void SetCombo(ComboBox CmbBox, int index)
        {
            if (CmbBox.InvokeRequired)
            {
                SetComboCallback d = new SetComboCallback(SetCombo);
                this.BeginInvoke(d, new object[] { CmbBox, index });
            }
            else if (index == 255)
            {
                CmbBox.Enabled = false;
            }
            else
            {
                CmbBox.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Reads a reply into a 256-byte buffer, decodes it as Shift_JIS and parses it according to
        /// fSend, then reports the result through fRecv and hEvent. Most parsers set hEvent
        /// whatever they find. The status-listing parser sets it only when Rem= is present, and the
        /// Send_None and ignored-reply paths never set it. When reading or parsing throws, the
        /// catch shows a message and hEvent stays unset, so the waiting fnc_Write runs until its
        /// timeout.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] data = new byte[256];
                byte recvLen = 0;
                byte readLen = 0;
                string data2;
                String s;
                int position = 0;
                int index = 0;
                byte execute = 0;
                byte cnt = 0;

                // The switch has only a default case, so every fSend value goes through the same
                // read loop.
                switch (fSend)
                {
                    default:
                        // Each pass reads the buffered bytes, appends them at recvLen and sleeps
                        // 50 ms. For most commands the loop ends on the first pass that finds
                        // nothing new; for example, AOK plus CR LF is read in one pass and an
                        // empty pass follows 50 ms later. Send_GetDIPSW instead allows up to 20
                        // empty passes in a row, about one second of silence, and any new data
                        // resets that count.
                        do
                        {
                            readLen = (byte)SerialPort.BytesToRead;
                            SerialPort.Read(data, recvLen, readLen);
                            recvLen = (byte)(recvLen + readLen);
                            System.Threading.Thread.Sleep(50);
                            if (readLen > 0)
                            {
                                cnt = 0;      // タイムアウトカウンタクリア
                                if (fSend == Send_GetSetting)     // 接続検出コマンドのみ特別
                                {
                                    // Counts reads whose last byte is a line feed, not individual
                                    // lines. Three lines arriving in one read count once, and the
                                    // loop stops at the 11th such read.
                                    if(data[recvLen - 1] == 0x0A)
                                    {
                                        execute++;
                                    }
                                    if (execute == 11)
                                        break;
                                }
                                else if (fSend == Send_None)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                if (fSend != Send_GetDIPSW) break;
                                cnt++;
                                if (cnt == 20) break;
                            }
                        } while (true);
                        // Failure is the default, so each parser below must set Recv_OK itself.
                        fRecv = Recv_NG;
                        // Convert to Sjis
                        data2 = System.Text.Encoding.GetEncoding("shift_jis").GetString(data);

                        byte pos = 0;

                        // The whole buffer is decoded, so the zero bytes after a short ASCII reply
                        // become NUL characters. The fixed-length Substring calls from position 0
                        // therefore stay inside data2 even for a 3-byte reply. A reply of exactly
                        // a question mark plus CR LF returns here without touching fRecv or
                        // hEvent, and fnc_Write keeps waiting.
                        if (data2.Substring(0, 3) == "?\r\n" && recvLen == 3) return;
                        switch (fSend)
                        {
                            // 未送信
                            case Send_None:
                                break;
                            // CMDモード開始
                            case Send_CmdModeStart:
                                // Accepts CMD plus CR LF at the start of the buffer, or at a later
                                // position found by IndexOf, which allows other bytes in front of
                                // the answer. A match at index 0 has already been handled by the
                                // first test.
                                if (data2.Substring(0, 5) == "CMD\r\n")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                    position = data2.IndexOf("CMD");
                                    if (position > 0)
                                    {
                                        s = data2.Substring(position, data2.Length - position);
                                        if (s.Substring(0, 5) == "CMD\r\n")
                                        {
                                            fRecv = Recv_OK;
                                        }
                                    }
                                }
                                hEvent.Set();
                                break;
                            // CMDモード終了（未使用）
                            case Send_CmdModeStop:
                                // Uses the same rule as the command-mode reply, with END in place
                                // of CMD.
                                if (data2.Substring(0, 5) == "END\r\n")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                    position = data2.IndexOf("END");
                                    if (position > 0)
                                    {
                                        s = data2.Substring(position, data2.Length - position);
                                        if (s.Substring(0, 5) == "END\r\n")
                                        {
                                            fRecv = Recv_OK;
                                        }
                                    }
                                }
                                hEvent.Set();
                                break;
                            // 設定情報再取得
                            case Send_GetSetting:
                                // Parses a status listing of several lines. Each key is found with
                                // IndexOf, and its value runs from just after the key to the next
                                // CR LF; for example, Parity=Even - 7BIT gives s = Even - 7BIT,
                                // which selects parity index 1 and data bits index 1. A key at
                                // position 0 is skipped by the position > 0 tests, and a key with
                                // no CR LF after it makes Substring throw.
                                position = data2.IndexOf("BTA=");
                                if (position > 0)
                                {
                                    s = data2.Substring(position, data2.Length - position);
                                    index = s.IndexOf("\r\n");
                                    s = data2.Substring(position + 4, index - 4);
                                    SetLbl(Lbl_BluetoothAdrs, s);
                                }
                                // The key with (SW4) is tried first, and plain Baudrt= is used
                                // only when it is absent. The rate text must match exactly; for
                                // example, 19.2 selects index 4 and 115K selects index 8.
                                position = data2.IndexOf("Baudrt(SW4)=");
                                if (position > 0)
                                {
                                    s = data2.Substring(position, data2.Length - position);
                                    index = s.IndexOf("\r\n");
                                    s = data2.Substring(position + 12, index - 12);
                                    if (s == "1200")
                                    {
                                        SetCombo(Cmb_BaudRate, 0);
                                    }
                                    else if (s == "2400")
                                    {
                                        SetCombo(Cmb_BaudRate, 1);
                                    }
                                    else if (s == "4800")
                                    {
                                        SetCombo(Cmb_BaudRate, 2);
                                    }
                                    else if (s == "9600")
                                    {
                                        SetCombo(Cmb_BaudRate, 3);
                                    }
                                    else if (s == "19.2")
                                    {
                                        SetCombo(Cmb_BaudRate, 4);
                                    }
                                    else if (s == "28.8")
                                    {
                                        SetCombo(Cmb_BaudRate, 5);
                                    }
                                    else if (s == "38.4")
                                    {
                                        SetCombo(Cmb_BaudRate, 6);
                                    }
                                    else if (s == "57.6")
                                    {
                                        SetCombo(Cmb_BaudRate, 7);
                                    }
                                    else if (s == "115K")
                                    {
                                        SetCombo(Cmb_BaudRate, 8);
                                    }
                                    else if (s == "230K")
                                    {
                                        SetCombo(Cmb_BaudRate, 9);
                                    }
                                }
                                else
                                {
                                    position = data2.IndexOf("Baudrt=");
                                    if (position > 0)
                                    {
                                        s = data2.Substring(position, data2.Length - position);
                                        index = s.IndexOf("\r\n");
                                        s = data2.Substring(position + 7, index - 7);
                                        if (s == "1200")
                                        {
                                            SetCombo(Cmb_BaudRate, 0);
                                        }
                                        else if (s == "2400")
                                        {
                                            SetCombo(Cmb_BaudRate, 1);
                                        }
                                        else if (s == "4800")
                                        {
                                            SetCombo(Cmb_BaudRate, 2);
                                        }
                                        else if (s == "9600")
                                        {
                                            SetCombo(Cmb_BaudRate, 3);
                                        }
                                        else if (s == "19.2")
                                        {
                                            SetCombo(Cmb_BaudRate, 4);
                                        }
                                        else if (s == "28.8")
                                        {
                                            SetCombo(Cmb_BaudRate, 5);
                                        }
                                        else if (s == "38.4")
                                        {
                                            SetCombo(Cmb_BaudRate, 6);
                                        }
                                        else if (s == "57.6")
                                        {
                                            SetCombo(Cmb_BaudRate, 7);
                                        }
                                        else if (s == "115K")
                                        {
                                            SetCombo(Cmb_BaudRate, 8);
                                        }
                                        else if (s == "230K")
                                        {
                                            SetCombo(Cmb_BaudRate, 9);
                                        }
                                    }
                                }
                                position = data2.IndexOf("Parity=");
                                if (position > 0)
                                {
                                    s = data2.Substring(position, data2.Length - position);
                                    index = s.IndexOf("\r\n");
                                    s = data2.Substring(position + 7, index - 7);
                                    // The value for odd parity includes a trailing space in both
                                    // forms. A value that matches none of the six strings leaves
                                    // both combos unchanged.
                                    if (s == "None")
                                    {
                                        SetCombo(Cmb_Parity, 0);
                                        SetCombo(Cmb_DataBits, 0);
                                    }
                                    else if (s == "Even")
                                    {
                                        SetCombo(Cmb_Parity, 1);
                                        SetCombo(Cmb_DataBits, 0);
                                    }
                                    else if (s == "Odd ")
                                    {
                                        SetCombo(Cmb_Parity, 2);
                                        SetCombo(Cmb_DataBits, 0);
                                    }
                                    else if (s == "None - 7BIT")
                                    {
                                        SetCombo(Cmb_Parity, 0);
                                        SetCombo(Cmb_DataBits, 1);
                                    }
                                    else if (s == "Even - 7BIT")
                                    {
                                        SetCombo(Cmb_Parity, 1);
                                        SetCombo(Cmb_DataBits, 1);
                                    }
                                    else if (s == "Odd  - 7BIT")
                                    {
                                        SetCombo(Cmb_Parity, 2);
                                        SetCombo(Cmb_DataBits, 1);
                                    }
                                }
                                // The key contains two spaces before the equals sign. Slav selects
                                // slave, Auto selects master, and any other value changes nothing.
                                position = data2.IndexOf("Mode  =");
                                if (position > 0)
                                {
                                    s = data2.Substring(position, data2.Length - position);
                                    index = s.IndexOf("\r\n");
                                    s = data2.Substring(position + 7, index - 7);
                                    if (s == "Slav")
                                    {
                                        SetCombo(Cmb_Mode, 0);
                                        SetLbl(Lbl_Mode,"スレーブ");
                                    }
                                    else if (s == "Auto")
                                    {
                                        SetCombo(Cmb_Mode, 1);
                                        SetLbl(Lbl_Mode,"マスター");
                                    }
                                }
                                // Rem= is the only key that completes this exchange. Without it,
                                // fRecv stays Recv_NG and hEvent is never set, so the unlimited
                                // wait in fnc_Write goes on.
                                position = data2.IndexOf("Rem=");
                                if (position > 0)
                                {
                                    s = data2.Substring(position, data2.Length - position);
                                    index = s.IndexOf("\r\n");
                                    s = data2.Substring(position + 4, index - 4);
                                    // NONE SET is shown as an empty box and stored as an empty
                                    // string, so the change check does not see it as an edit.
                                    if (s == "NONE SET")
                                    {
                                        SetText(Txt_BluetoothAdrs_Master, "");
                                        mBluetoothAdrs_Master = "";
                                    }
                                    else
                                    {
                                        SetText(Txt_BluetoothAdrs_Master, s);
                                        mBluetoothAdrs_Master = s;
                                    }
                                    fRecv = Recv_OK;
                                    hEvent.Set();
                                }
                                break;
                            // ファームウェアバージョン取得
                            case Send_GetFirmVersion:
                                // The first eight characters are taken as the version text.
                                // Exactly Ver 4.77 keeps the data-bits combo. Anything else sets
                                // fVersion to 615, disables the combo through the 255 value, hides
                                // it and shows a fixed 8 in its place.
                                pos = 0;
                                s = data2.Substring(pos, 8);
                                SetLbl(Lbl_FirmVersion, s);
                                if (s == "Ver 4.77")
                                {
                                    fVersion = 477;
                                    VisableCmb(Cmb_DataBits, true);
                                    VisableLabel(Lbl_DataBits, false);
                                }
                                else
                                {
                                    fVersion = 615;
                                    SetCombo(Cmb_DataBits, 0xFF);
                                    VisableCmb(Cmb_DataBits, false);
                                    VisableLabel(Lbl_DataBits, true);
                                    SetLbl(Lbl_DataBits, "8");
                                }
                                fRecv = Recv_OK;
                                hEvent.Set();
                                break;
                            // Bluetoothアドレス取得
                            case Send_GetBluetoothAdrs:
                                // The address is the text before the first CR LF. The single-value
                                // queries below extract their value the same way, and a reply with
                                // no CR LF makes Substring throw.
                                pos = 0;
                                s = data2.Substring(pos, data2.Length - pos);
                                index = s.IndexOf("\r\n");
                                s = data2.Substring(pos, index);
                                SetLbl(Lbl_BluetoothAdrs, s);
                                fRecv = Recv_OK;
                                hEvent.Set();
                                break;
                            // モード取得
                            case Send_GetMode:
                                pos = 0;
                                s = data2.Substring(pos, data2.Length - pos);
                                index = s.IndexOf("\r\n");
                                s = data2.Substring(pos, index);
                                // Pair is handled the same way as Auto. Only master mode shows the
                                // remote address box and its label. An unknown reply hides them
                                // and fails the query.
                                if (s == "Slav")
                                {
                                    SetCombo(Cmb_Mode, 0);
                                    SetLbl(Lbl_Mode, "スレーブ");
                                    VisableText(Txt_BluetoothAdrs_Master, false);
                                    VisableLabel(label8, false);
                                    fRecv = Recv_OK;
                                }
                                else if (s == "Auto")
                                {
                                    SetCombo(Cmb_Mode, 1);
                                    SetLbl(Lbl_Mode, "マスター");
                                    VisableText(Txt_BluetoothAdrs_Master, true);
                                    VisableLabel(label8, true);
                                    fRecv = Recv_OK;
                                }
                                else if (s == "Pair")
                                {
                                    SetCombo(Cmb_Mode, 1);
                                    SetLbl(Lbl_Mode, "マスター");
                                    VisableText(Txt_BluetoothAdrs_Master, true);
                                    VisableLabel(label8, true);
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                    VisableText(Txt_BluetoothAdrs_Master, false);
                                    VisableLabel(label8, false);

                                }
                                hEvent.Set();
                                break;
                            // UART設定値取得
                            case Send_GetBaudRate:
                                pos = 0;
                                s = data2.Substring(pos, data2.Length - pos);
                                index = s.IndexOf("\r\n");
                                s = data2.Substring(pos, index);
                                // Success is assumed first and withdrawn in the final else. The
                                // reply (0) raw selects index 8, the same index as 115K.
                                fRecv = Recv_OK;
                                if (s == "1200")
                                {
                                    SetCombo(Cmb_BaudRate, 0);
                                }
                                else if (s == "2400")
                                {
                                    SetCombo(Cmb_BaudRate, 1);
                                }
                                else if (s == "4800")
                                {
                                    SetCombo(Cmb_BaudRate, 2);
                                }
                                else if (s == "9600")
                                {
                                    SetCombo(Cmb_BaudRate, 3);
                                }
                                else if (s == "19.2")
                                {
                                    SetCombo(Cmb_BaudRate, 4);
                                }
                                else if (s == "28.8")
                                {
                                    SetCombo(Cmb_BaudRate, 5);
                                }
                                else if (s == "38.4")
                                {
                                    SetCombo(Cmb_BaudRate, 6);
                                }
                                else if (s == "57.6")
                                {
                                    SetCombo(Cmb_BaudRate, 7);
                                }
                                else if (s == "115K")
                                {
                                    SetCombo(Cmb_BaudRate, 8);
                                }
                                else if (s == "230K")
                                {
                                    SetCombo(Cmb_BaudRate, 9);
                                }
                                else if (s == "(0) raw")
                                {
                                    SetCombo(Cmb_BaudRate, 8); // User Raw
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // データビット設定値取得
                            case Send_GetDataBits:
                                pos = 0;
                                s = data2.Substring(pos, data2.Length - pos);
                                index = s.IndexOf("\r\n");
                                s = data2.Substring(pos, index);
                                fRecv = Recv_OK;
                                // A reply of 0 selects 8 data bits (index 0), and a reply of 1
                                // selects 7 (index 1). Any other text fails the query.
                                if (s == "0")
                                {
                                    SetCombo(Cmb_DataBits, 0);
                                }
                                else if (s == "1")
                                {
                                    SetCombo(Cmb_DataBits, 1);
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // パリティ設定値取得
                            case Send_GetParity:
                                pos = 0;
                                s = data2.Substring(pos, data2.Length - pos);
                                index = s.IndexOf("\r\n");
                                s = data2.Substring(pos, index);
                                fRecv = Recv_OK;
                                // Only exact text selects a parity. The odd value must include its
                                // trailing space.
                                if (s == "None")
                                {
                                    SetCombo(Cmb_Parity, 0);
                                }
                                else if (s == "Even")
                                {
                                    SetCombo(Cmb_Parity, 1);
                                }
                                else if (s == "Odd ")
                                {
                                    SetCombo(Cmb_Parity, 2);
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // ストップビット設定値取得
                            case Send_GetStopBits:
                                // Unlike the other queries, this one also writes mStopBits. A
                                // reply of 0 gives index 0 and 100 gives index 1. Any other reply
                                // leaves mStopBits at 0 and fRecv at Recv_NG, but still sets
                                // hEvent.
                                mStopBits = 0;
                                pos = 0;
                                s = data2.Substring(pos, data2.Length - pos);
                                index = s.IndexOf("\r\n");
                                s = data2.Substring(pos, index);
                                mStopBits = 0;
                                if (s == "0")
                                {
                                    mStopBits = 0;
                                    fRecv = Recv_OK;
                                    SetCombo(Cmb_StopBits, 0);
                                }
                                else if (s == "100")
                                {
                                    mStopBits = 1;
                                    fRecv = Recv_OK;
                                    SetCombo(Cmb_StopBits, 1);
                                }
                                hEvent.Set();
                                break;
                            // 接続先Bluetoothアドレス取得
                            case Send_GetBluetoothAdrs_Master:
                                pos = 0;
                                s = data2.Substring(pos, data2.Length - pos);
                                index = s.IndexOf("\r\n");
                                s = data2.Substring(pos, index);
                                // A NOT SET reply is shown as an empty box and stored as an empty
                                // string. Any other text up to CR LF becomes both the box text and
                                // the baseline.
                                if (s == "NOT SET")
                                {
                                    SetText(Txt_BluetoothAdrs_Master, "");
                                    mBluetoothAdrs_Master = "";
                                }
                                else
                                {
                                    SetText(Txt_BluetoothAdrs_Master, s);
                                    mBluetoothAdrs_Master = s;
                                }
                                fRecv = Recv_OK;
                                hEvent.Set();
                                break;
                            // DIPスイッチ設定取得
                            case Send_GetDIPSW:
                                // Finds 4= and takes the text up to the next CR LF; for example,
                                // 4=ON gives ON. When the CR LF is missing or follows the key
                                // directly, s keeps the tail from 4= onward, matches neither ON
                                // nor OFF, and the query fails. If 4= is absent, fRecv stays
                                // Recv_NG.
                                position = data2.IndexOf("4=");
                                if (position > 0 && data2.Length > position)
                                {
                                    s = data2.Substring(position, data2.Length - position);
                                    index = s.IndexOf("\r\n");
                                    if (index > 2)
                                    {
                                        s = data2.Substring(position + 2, index - 2);
                                    }
                                    fRecv = Recv_OK;
                                    if (s == "ON")
                                    {
                                        fDipSw = true;
                                    }
                                    else if (s == "OFF")
                                    {
                                        fDipSw = false;
                                    }
                                    else
                                    {
                                        fRecv = Recv_NG;
                                    }
                                }
                                hEvent.Set();
                                break;
                            // マスター、スレーブモード設定値反映
                            case Send_SetMode:
                                // Every set command uses this check: success only when the reply
                                // starts with AOK plus CR LF.
                                if (data2.Substring(0, 5) == "AOK\r\n")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // BaudRate設定値反映
                            case Send_SetBaudRate:
                                if (data2.Substring(0, 5) == "AOK\r\n")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // DataBits設定値反映
                            case Send_SetDataBits:
                                if (data2.Substring(0, 5) == "AOK\r\n")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // Parity設定値反映
                            case Send_SetParity:
                                if (data2.Substring(0, 5) == "AOK\r\n")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // StopBits設定値反映
                            case Send_SetStopBits:
                                if (data2.Substring(0, 5) == "AOK\r\n")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // 接続先Bluetoothアドレス設定値反映
                            case Send_SetBluetoothAdrs_Master:
                                if (data2.Substring(0, 5) == "AOK\r\n")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                            // リブート
                            case Send_Reboot:
                                // Only the first six characters are compared. Any text after them
                                // does not matter.
                                if (data2.Substring(0, 6) == "Reboot")
                                {
                                    fRecv = Recv_OK;
                                }
                                else
                                {
                                    fRecv = Recv_NG;
                                }
                                hEvent.Set();
                                break;
                        }
                        break;

                }
            }

            catch (System.TimeoutException exc)
            {
                // These message boxes are shown on the serial event thread, not on the UI thread.
                MessageBox.Show(exc.Message, "タイムアウトエラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (System.Exception exc)
            {
                MessageBox.Show(exc.Message, "受信エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Keeps Lbl_Mode and the remote address controls in step with the hidden mode combo. It
        /// runs when a reply sets the mode and when Btn_Mode_Click flips the mode after a
        /// successful change.
        /// </summary>
        private void Cmb_Mode_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Cmb_Mode.SelectedIndex == 0)
            {
                SetLbl(Lbl_Mode, "スレーブ");
                VisableText(Txt_BluetoothAdrs_Master, false);
                VisableLabel(label8, false);
            }
            else
            {
                SetLbl(Lbl_Mode, "マスター");
                VisableText(Txt_BluetoothAdrs_Master, true);
                VisableLabel(label8, true);
            }
        }

        /// <summary>
        /// Toggles the device between slave and master, based on Cmb_Mode's current index, which
        /// holds the mode last read or set. Index 0 switches to master after a confirmation. Index
        /// 1 switches to slave with SM,0 and no prompt. Any failed write enables Btn_Exit again and
        /// returns without changing the combo.
        /// </summary>
        private void Btn_Mode_Click(object sender, EventArgs e)
        {
            Btn_Exit.Enabled = false;
            bool flag = false;
            try
            {
                if (Cmb_Mode.SelectedIndex == 0)
                {
                    MyComboBoxItem Item;
                    // The warning text depends on the item selected in ComForm's port list, and
                    // that item's Blue flag picks the longer message.
                    Item = (MyComboBoxItem)(ComForm.Cmb_COMPort.SelectedItem);
                    if (Item.Blue)
                    {
                        if (MessageBox.Show("スレーブモードからマスターモードへ変更を行います。\nこの設定を行うと、このREX-BT60との通信は切断されます。\n以降の設定変更作業はシリアルポートを経由して\nアクセスする必要があります。継続しますか？", "REX-BT60", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Cancel)
                        {
                            Btn_Exit.Enabled = true;
                            return;
                        }
                    }
                    else
                    {
                        if (MessageBox.Show("スレーブモードからマスターモードへ変更を行います。\n継続しますか?", "REX-BT60", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Cancel)
                        {
                            Btn_Exit.Enabled = true;
                            return;
                        }
                    }
                    if (fVersion == 477)
                    {
                        // With firmware 4.77 and an empty address box, a fixed 12-digit address is
                        // written first, so that a remote address is set before SM,3 is sent. That
                        // address also becomes the stored baseline.
                        if (Txt_BluetoothAdrs_Master.Text.Length == 0)
                        {
                            fSend = Send_SetBluetoothAdrs_Master;
                            if (fnc_Write("SR,012345678901\r\n", 3 + 12 + 2) == false)
                            {
                                Btn_Exit.Enabled = true;
                                return;
                            }
                            Txt_BluetoothAdrs_Master.Text = "012345678901";
                            mBluetoothAdrs_Master = Txt_BluetoothAdrs_Master.Text;
                        }
                        fSend = Send_SetMode;
                        if (fnc_Write("SM,3\r\n", 6) == false)
                        {
                            Btn_Exit.Enabled = true;
                            return;
                        }
                    }
                    else
                    {
                        // Other firmware gets two commands, SM,6 and then SA,0, and both replies
                        // are checked as set-command replies.
                        fSend = Send_SetMode;
                        if (fnc_Write("SM,6\r\n", 6) == false)
                        {
                            Btn_Exit.Enabled = true;
                            return;
                        }
                        fSend = Send_SetMode;
                        if (fnc_Write("SA,0\r\n", 6) == false)
                        {
                            Btn_Exit.Enabled = true;
                            return;
                        }
                    }
                }
                else
                {
                    fSend = Send_SetMode;
                    if (fnc_Write("SM,0\r\n", 6) == false)
                    {
                        Btn_Exit.Enabled = true;
                        return;
                    }
                }
                fSetting = true;
                flag = true;
                MessageBox.Show("REX-BT60のモードを変更しました", "REX-BT60", MessageBoxButtons.OK);
            }
            catch (System.TimeoutException exc)
            {
                MessageBox.Show(exc.Message, "タイムアウトエラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (System.Exception exc)
            {
                MessageBox.Show(exc.Message, "受信エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The combo is flipped only after success and only while the port is open. The change
            // raises Cmb_Mode_SelectedIndexChanged; for example, going from 0 to 1 shows the
            // master label and the remote address box.
            if (SerialPort.IsOpen)
            {
                if (flag)
                {
                    if (Cmb_Mode.SelectedIndex == 0)
                    {
                        Cmb_Mode.SelectedIndex = 1;
                    }
                    else
                    {
                        Cmb_Mode.SelectedIndex = 0;
                    }
                }
            }
            Btn_Exit.Enabled = true;
        }

        /// <summary>
        /// The four SelectedIndexChanged handlers and the text handler share one rule. They disable
        /// Btn_Set when all five values match the m* baseline, and they enable it when this
        /// control's own value differs. When this control matches but another one does not, the
        /// button keeps its current state.
        /// </summary>
        private void Cmb_BaudRate_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(mBaudRate == Cmb_BaudRate.SelectedIndex
               && mDataBits == Cmb_DataBits.SelectedIndex
               && mParity == Cmb_Parity.SelectedIndex
               && mStopBits == Cmb_StopBits.SelectedIndex
               && mBluetoothAdrs_Master == Txt_BluetoothAdrs_Master.Text)
            {
                Btn_Set.Enabled = false;
            }
            if (mBaudRate != Cmb_BaudRate.SelectedIndex)
                Btn_Set.Enabled = true;
        }

        /// <summary>
        /// Raised also by SetCombo during replies and by SetSetting when it puts a rejected value
        /// back.
        /// </summary>
        private void Cmb_DataBits_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (mBaudRate == Cmb_BaudRate.SelectedIndex
                && mDataBits == Cmb_DataBits.SelectedIndex
                && mParity == Cmb_Parity.SelectedIndex
                && mStopBits == Cmb_StopBits.SelectedIndex
                && mBluetoothAdrs_Master == Txt_BluetoothAdrs_Master.Text)
            {
                Btn_Set.Enabled = false;
            }
            if (mDataBits != Cmb_DataBits.SelectedIndex)
                Btn_Set.Enabled = true;
        }

        private void Cmb_Parity_SelectedIndexChanged(object sender, EventArgs e)
        {

            if (mBaudRate == Cmb_BaudRate.SelectedIndex
                && mDataBits == Cmb_DataBits.SelectedIndex
                && mParity == Cmb_Parity.SelectedIndex
                && mStopBits == Cmb_StopBits.SelectedIndex
                && mBluetoothAdrs_Master == Txt_BluetoothAdrs_Master.Text)
            {
                Btn_Set.Enabled = false;
            }
            if (mParity != Cmb_Parity.SelectedIndex)
                Btn_Set.Enabled = true;
        }

        private void Cmb_StopBits_SelectedIndexChanged(object sender, EventArgs e)
        {

            if (mBaudRate == Cmb_BaudRate.SelectedIndex
                && mDataBits == Cmb_DataBits.SelectedIndex
                && mParity == Cmb_Parity.SelectedIndex
                && mStopBits == Cmb_StopBits.SelectedIndex
                && mBluetoothAdrs_Master == Txt_BluetoothAdrs_Master.Text)
            {
                Btn_Set.Enabled = false;
            }
            if (mStopBits != Cmb_StopBits.SelectedIndex)
                Btn_Set.Enabled = true;
        }

        /// <summary>
        /// Unlike the combo handlers, this one always sets the button, enabling it whenever any of
        /// the five values differs.
        /// </summary>
        private void Txt_BluetoothAdrs_Master_TextChanged(object sender, EventArgs e)
        {

            if (mBaudRate == Cmb_BaudRate.SelectedIndex
                && mDataBits == Cmb_DataBits.SelectedIndex
                && mParity == Cmb_Parity.SelectedIndex
                && mStopBits == Cmb_StopBits.SelectedIndex
                && mBluetoothAdrs_Master == Txt_BluetoothAdrs_Master.Text)
            {
                Btn_Set.Enabled = false;
            }
            else
            {
                Btn_Set.Enabled = true;
            }
        }

        /// <summary>
        /// Disposes the designer's component container. SerialPort is in that container because it
        /// was created with this.components, so it is disposed along with the container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs for the title bar close as well as after Btn_Exit_Click. Btn_Exit_Click has already
        /// done the work below and set ComForm to null, so nothing is asked again then.
        /// Setting e.Cancel keeps the form open when the user declines to discard unsaved changes.
        /// </summary>
        private void BT60Setting_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (ComForm == null)
            {
                return;
            }
            // Uses the same comparison as Btn_Exit_Click. When nothing is pending, it reboots the
            // device, closes ComForm and lets the form close.
            if (mBaudRate == Cmb_BaudRate.SelectedIndex
               && mDataBits == Cmb_DataBits.SelectedIndex
               && mParity == Cmb_Parity.SelectedIndex
               && mStopBits == Cmb_StopBits.SelectedIndex
               && mBluetoothAdrs_Master == Txt_BluetoothAdrs_Master.Text)
            {
                if (SerialPort.IsOpen)
                {
                    fSend = Send_Reboot;				// リブート
                    fnc_Write("R,1\r\n", 5);
                    SerialPort.Close();
                }
                if (ComForm != null)
                {
                    ComForm.Close();
                }
                ComForm = null;
                return;
            }
            // The default button is No. Answering No reaches e.Cancel below and leaves the port
            // and ComForm as they were.
            if (MessageBox.Show("通信設定が反映されていません。\n(変更箇所を反映させるには[設定]をクリックしてください。)\n終了してもよろしいですか？", "REX-BT60", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                if (SerialPort.IsOpen)
                {
                    fSend = Send_Reboot;				// リブート
                    fnc_Write("R,1\r\n", 5);
                    SerialPort.Close();
                }
                if (ComForm != null)
                {
                    ComForm.Close();
                }
                ComForm = null;
                return;
            }
            e.Cancel = true;
        }
    }

}
