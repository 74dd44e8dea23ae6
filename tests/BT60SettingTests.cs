/*
 * Drives the setting program's windows end to end through a Session, and checks from the controls,
 * the adapter's log and the recorded message boxes what each button does. Connect opens the port
 * and reads the adapter into BT60Setting; Set, Mode, Exit and closing the form then send commands,
 * and each test checks which requests appear in the log and which must not. Options such as
 * --firmware 6.15, --dip4, --cable and --reject pick the adapter's behaviour; the second Session
 * argument gives the settings it starts with.
 */
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using BT60Setting;

namespace BT60SettingTests
{
    public class BT60SettingTests
    {
        const string Master = @"{""mode"": ""3"", ""remote"": ""0006660A0B0C""}";

        /// <summary>
        /// Returns the selected indices in the order baud rate, data bits, parity, stop bits;
        /// handshake is left out.
        /// </summary>
        static int[] Uart(Session s)
        {
            return new[] { s.Get<ComboBox>("Cmb_BaudRate").SelectedIndex, s.Get<ComboBox>("Cmb_DataBits").SelectedIndex, s.Get<ComboBox>("Cmb_Parity").SelectedIndex, s.Get<ComboBox>("Cmb_StopBits").SelectedIndex };
        }

        static void SetUart(Session s, int baudRate, int dataBits, int parity, int stopBits)
        {
            s.Get<ComboBox>("Cmb_BaudRate").SelectedIndex = baudRate;
            s.Get<ComboBox>("Cmb_DataBits").SelectedIndex = dataBits;
            s.Get<ComboBox>("Cmb_Parity").SelectedIndex = parity;
            s.Get<ComboBox>("Cmb_StopBits").SelectedIndex = stopBits;
        }

        [Fact]
        public void ComSetting_WithNoPort_DisablesConnect()
        {
            // Mono keeps each registry key as a folder under MONO_REGISTRY_PATH, so an empty
            // values.xml makes the SERIALCOMM key exist with no values.
            string folder = Path.Combine(Session.Registry, "LocalMachine/hardware/devicemap/serialcomm");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>\n</values>\n");
            using (ComSetting com = new ComSetting())
            {
                // Show raises Load, which finds no port, leaves the list empty and disables 接続.
                com.Show();
                Assert.Empty(com.Cmb_COMPort.Items);
                Assert.False(Session.Get<Button>(com, "Btn_Connect").Enabled);
            }
        }

        [Fact]
        public void Connect_477_ReadsSettingsIntoForm()
        {
            using (Session s = new Session("", @"{""baud"": 38400, ""bits7"": ""1"", ""parity"": ""E"", ""stop"": 256}"))
            {
                // ComSetting_Load marks a port Blue only when its value name contains "BthModem",
                // so this checks how the adapter registered the link.
                MyComboBoxItem port = (MyComboBoxItem)s.Com.Cmb_COMPort.SelectedItem;
                Assert.Equal(s.Link, port.ComNo);
                Assert.True(port.Blue);
                s.Connect();
                Assert.False(s.Com.Visible);
                // The bar stands at its maximum once the whole reading has finished.
                Assert.Equal(s.Com.Prg_Bar.Maximum, s.Com.Prg_Bar.Value);
                Assert.Equal("Ver 4.77", s.Get<Label>("Lbl_FirmVersion").Text);
                Assert.Equal("0006660A1B2C", s.Get<Label>("Lbl_BluetoothAdrs").Text);
                Assert.Equal("スレーブ", s.Get<Label>("Lbl_Mode").Text);
                // Traced from the stored settings: 38400 is index 6 in the baud list, bits7 "1"
                // picks "7" at index 1, parity "E" picks index 1, and stop 256 picks "2" at index
                // 1.
                Assert.Equal(new[] { 6, 1, 1, 1 }, Uart(s));
                Assert.True(s.Get<ComboBox>("Cmb_DataBits").Visible);
                Assert.False(s.Get<Label>("Lbl_DataBits").Visible);
                Assert.False(s.Get<TextBox>("Txt_BluetoothAdrs_Master").Visible);
                // In slave mode no remote address is kept, so the field stays empty.
                Assert.Equal("", s.Form.mBluetoothAdrs_Master);
                Assert.Empty(s.Boxes);
            }
        }

        [Fact]
        public void Connect_615_ShowsFixedDataBitsAndRemoteAddress()
        {
            using (Session s = new Session("--firmware 6.15", Master))
            {
                s.Connect();
                Assert.Equal("Ver 6.15", s.Get<Label>("Lbl_FirmVersion").Text);
                // On 6.15 the data bits are not requested, and the fixed label "8" replaces the
                // combo box.
                Assert.DoesNotContain("G7", s.Log);
                Assert.False(s.Get<ComboBox>("Cmb_DataBits").Visible);
                Assert.True(s.Get<Label>("Lbl_DataBits").Visible);
                Assert.Equal("8", s.Get<Label>("Lbl_DataBits").Text);
                Assert.Equal("マスター", s.Get<Label>("Lbl_Mode").Text);
                Assert.True(s.Get<TextBox>("Txt_BluetoothAdrs_Master").Visible);
                Assert.Equal("0006660A0B0C", s.Get<TextBox>("Txt_BluetoothAdrs_Master").Text);
            }
        }

        [Fact]
        public void Connect_StopBitsRejected_TimesOutAndShowsForm()
        {
            // A wait with no time limit is released after 70 s, so that it fails here.
            FieldInfo hEvent = typeof(BT60Setting.BT60Setting).GetField("hEvent", BindingFlags.Static | BindingFlags.NonPublic);
            // The period Timeout.Infinite makes the timer fire once, and the using disposes it so
            // it cannot set the shared static event during a later test.
            using (new System.Threading.Timer(_ => ((ManualResetEvent)hEvent.GetValue(null)).Set(), null, 70000, Timeout.Infinite))
            using (Session s = new Session("--reject GQ"))
            {
                s.Connect();
                // Reading stops at the rejected request: no GR follows, a single timeout box
                // appears, and the form is still shown.
                Assert.Equal(new[] { "REX-BT60|タイムアウトエラー(8)" }, s.Boxes);
                Assert.DoesNotContain("GR", s.Log);
                Assert.True(s.Form.Visible);
            }
        }

        [Fact]
        public void Connect_WithDipSwitch4On_ShowsMsgAfterReading()
        {
            using (Session s = new Session("--dip4"))
            {
                s.Connect();
                Assert.Equal(new[] { "Msg" }, s.Boxes);
                // The reply to the & request shows switch 4 ON, and the Msg dialog comes only
                // after reading.
                Assert.Contains("& -> 1=OFF 2=OFF 3=OFF 4=ON", s.Log);
                Assert.True(s.Form.Visible);
            }
        }

        [Fact]
        public void Set_StoresChangedUartSettings()
        {
            using (Session s = new Session(""))
            {
                s.Connect();
                Button set = s.Get<Button>("Btn_Set");
                // Set is enabled only while a value differs from what was read; choosing index 3
                // again, the value read, disables it.
                Assert.False(set.Enabled);
                s.Get<ComboBox>("Cmb_BaudRate").SelectedIndex = 4;
                Assert.True(set.Enabled);
                s.Get<ComboBox>("Cmb_BaudRate").SelectedIndex = 3;
                Assert.False(set.Enabled);

                SetUart(s, 4, 0, 1, 1);
                set.PerformClick();
                Assert.Equal(new[] { "REX-BT60|REX-BT60の設定を変更しました" }, s.Boxes);
                // All four UART settings are sent in this order, even the unchanged data bits,
                // each answered AOK; index 4 is 19200, sent as SU,19.
                Assert.Contains("change baud: 9600 -> 19200\nSU,19 -> AOK\nchange bits7: 0 -> 0\nS7,0 -> AOK\nchange parity: N -> E\nSL,E -> AOK\nchange stop: 0 -> 256\nSQ,256 -> AOK", s.Log);
                // The stored indices take the new values, so the next comparison starts from them
                // and Set is disabled again.
                Assert.Equal(new byte[] { 4, 0, 1, 1 }, new[] { s.Form.mBaudRate, s.Form.mDataBits, s.Form.mParity, s.Form.mStopBits });
                Assert.False(set.Enabled);
            }
        }

        [Fact]
        public void Set_RefusesShortAddressAnd7N1On477_SendingNothing()
        {
            using (Session s = new Session("", Master))
            {
                s.Connect();
                // Eight characters are refused before anything is sent; the address is then made
                // valid so that only the 7N1 choice (index 1 = 7 bits, no parity, 1 stop bit) is
                // left to be refused.
                s.Get<TextBox>("Txt_BluetoothAdrs_Master").Text = "0006660A";
                Session.Click(s.Form, "Btn_Set");
                s.Get<TextBox>("Txt_BluetoothAdrs_Master").Text = "0006660A0B0D";
                SetUart(s, 3, 1, 0, 0);
                Session.Click(s.Form, "Btn_Set");
                Assert.Equal(2, s.Boxes.Count);
                Assert.Equal("REX-BT60|接続先REX-BT60アドレスは12文字で指定してください", s.Boxes[0]);
                Assert.StartsWith("設定エラー|ファームウェアVer4.77では", s.Boxes[1]);
                // Nothing logged from the first & reply on holds an S, so neither refused click
                // sent a set command.
                Assert.DoesNotContain("S", s.Log.Substring(s.Log.IndexOf("& -> ")));
            }
        }

        [Fact]
        public void Set_ErrReply_ShowsErrorAndPutsAddressBack()
        {
            using (Session s = new Session("", Master))
            {
                s.Connect();
                // A non-hex address reaches the adapter, which answers ERR; error 15 is shown and
                // the text box gets back the address read before.
                s.Get<TextBox>("Txt_BluetoothAdrs_Master").Text = "ZZZZZZZZZZZZ";
                Session.Click(s.Form, "Btn_Set");
                Assert.Contains("SR,ZZZZZZZZZZZZ -> ERR", s.Log);
                Assert.Equal(new[] { "REX-BT60|受信データエラー(15)" }, s.Boxes);
                Assert.Equal("0006660A0B0C", s.Get<TextBox>("Txt_BluetoothAdrs_Master").Text);
            }
        }

        [Fact]
        public void Mode_477_OverCable_SlaveToMasterAndBack()
        {
            using (Session s = new Session("--cable"))
            {
                s.Connect();
                Session.Click(s.Form, "Btn_Mode");
                // Lets the updates queued from the receive handler reach the labels before they
                // are checked.
                s.Pump();
                // No answer is queued, so the timer answers OK and the change goes ahead.
                Assert.Equal("REX-BT60|スレーブモードからマスターモードへ変更を行います。\n継続しますか?", s.Boxes[0]);
                // Going to master sends the remote address with SR before SM,3.
                Assert.Contains("SR,012345678901 -> AOK\nchange mode: 0 -> 3\nSM,3 -> AOK", s.Log);
                Assert.Equal("マスター", s.Get<Label>("Lbl_Mode").Text);
                Assert.Equal("012345678901", s.Get<TextBox>("Txt_BluetoothAdrs_Master").Text);

                Session.Click(s.Form, "Btn_Mode");
                s.Pump();
                Assert.Contains("SM,0 -> AOK", s.Log);
                Assert.Equal("スレーブ", s.Get<Label>("Lbl_Mode").Text);
            }
        }

        [Fact]
        public void Mode_615_OverBluetooth_WarnsAndCancelSendsNothing()
        {
            using (Session s = new Session("--firmware 6.15"))
            {
                s.Connect();
                // Cancel at the warning must leave the mode untouched, so no SM is sent.
                s.Answers.Enqueue(DialogResult.Cancel);
                Session.Click(s.Form, "Btn_Mode");
                Assert.Contains("通信は切断されます", s.Boxes[0]);
                Assert.DoesNotContain("SM,", s.Log);

                // The second prompt is answered OK, and on 6.15 the mode command is followed by
                // SA.
                Session.Click(s.Form, "Btn_Mode");
                Assert.Contains("SM,6 -> AOK\nchange auth: 0 -> 0\nSA,0 -> AOK", s.Log);
            }
        }

        [Fact]
        public void Exit_Unchanged_RebootsAndClosesComSetting()
        {
            using (Session s = new Session(""))
            {
                s.Connect();
                // The port is taken before Exit, because the form is disposed afterwards.
                SerialPort port = s.Get<SerialPort>("SerialPort");
                Session.Click(s.Form, "Btn_Exit");
                Assert.Contains("R,1 -> Reboot!", s.Log);
                Assert.False(port.IsOpen);
                Assert.True(s.Com.IsDisposed);
                Assert.True(s.Form.IsDisposed);
                // With nothing changed, Exit reboots without asking.
                Assert.Empty(s.Boxes);
            }
        }

        [Fact]
        public void Exit_Changed_YesAsksOnceRebootsAndCloses()
        {
            using (Session s = new Session(""))
            {
                s.Connect();
                SerialPort port = s.Get<SerialPort>("SerialPort");
                s.Get<ComboBox>("Cmb_Parity").SelectedIndex = 2;
                // Yes at the single prompt lets Exit go on to reboot and close both windows.
                s.Answers.Enqueue(DialogResult.Yes);
                Session.Click(s.Form, "Btn_Exit");
                Assert.Single(s.Boxes);
                Assert.Contains("R,1 -> Reboot!", s.Log);
                Assert.False(port.IsOpen);
                Assert.True(s.Com.IsDisposed);
                Assert.True(s.Form.IsDisposed);
            }
        }

        [Fact]
        public void Close_Changed_AsksFirstAndNoKeepsFormOpen()
        {
            using (Session s = new Session(""))
            {
                s.Connect();
                s.Get<ComboBox>("Cmb_BaudRate").SelectedIndex = 4;
                // No cancels the close: no reboot is sent and the form stays visible.
                s.Answers.Enqueue(DialogResult.No);
                s.Form.Close();
                Assert.StartsWith("REX-BT60|通信設定が反映されていません。", s.Boxes[0]);
                Assert.DoesNotContain("R,1", s.Log);
                Assert.True(s.Form.Visible);

                s.Answers.Enqueue(DialogResult.Yes);
                s.Form.Close();
                Assert.Contains("R,1 -> Reboot!", s.Log);
                Assert.True(s.Com.IsDisposed);
            }
        }

        [Fact]
        public void Connect_PortDoesNotOpen_ShowsOpenErrorAtEachTry()
        {
            using (Session s = new Session(""))
            {
                // With the link file gone the port cannot be opened; each of the five tries shows
                // its own open error.
                File.Delete(s.Link);
                s.Connect();
                Assert.Equal(5, s.Boxes.Count);
                Assert.All(s.Boxes, box => Assert.StartsWith("オープンエラー|", box));
                Assert.True(s.Form.Visible);
                // Nothing was read, so the label keeps its designer text.
                Assert.Equal("label3", s.Get<Label>("Lbl_FirmVersion").Text);
            }
        }
    }
}
