using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BT60Setting
{
    public partial class ComSetting : Form
    {
        public ComSetting()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lists the serial ports that the drivers registered. Each value's data is a port name,
        /// and a value name holding "BthModem" marks a port that runs over Bluetooth. The line
        /// settings start as BT60Setting's Load selects them.
        /// </summary>
        private void ComSetting_Load(object sender, EventArgs e)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key != null)
            {
                foreach (string name in key.GetValueNames())
                {
                    Cmb_COMPort.Items.Add(new MyComboBoxItem((string)key.GetValue(name), name.Contains("BthModem")));
                }
                key.Close();
            }
            if (Cmb_COMPort.Items.Count > 0)
            {
                Cmb_COMPort.SelectedIndex = 0;
            }
            else
            {
                Btn_Connect.Enabled = false;
            }
            Cmb_BaudRate.SelectedIndex = 3;
            Cmb_DataBits.SelectedIndex = 0;
            Cmb_Parity.SelectedIndex = 0;
            Cmb_StopBits.SelectedIndex = 0;
            Cmb_HandShake.SelectedIndex = 0;
        }

        //-------------------
        // 接続ボタンクリック処理
        //
        private void Btn_Connect_Click(object sender, EventArgs e)
        {
            BT60Setting Dlg = new BT60Setting();
            Dlg.ComForm = this;
            Dlg.mComNo = ((MyComboBoxItem)Cmb_COMPort.SelectedItem).ComNo;
            Dlg.mBaudRate = (byte)Cmb_BaudRate.SelectedIndex;
            Dlg.mDataBits = (byte)Cmb_DataBits.SelectedIndex;
            Dlg.mParity = (byte)Cmb_Parity.SelectedIndex;
            Dlg.mStopBits = (byte)Cmb_StopBits.SelectedIndex;
            Dlg.mHandShake = (byte)Cmb_HandShake.SelectedIndex;
            // Load reads the adapter while this window's progress bar moves.
            Dlg.Show();
            this.Hide();
        }

        private delegate void SetProgCallback(ProgressBar Prg, int value);

        /// <summary>
        /// GetSetting calls this on the UI thread while that thread waits for the adapter, so the
        /// bar is repainted at once.
        /// </summary>
        public void SetProg(ProgressBar Prg, int value)
        {
            if (Prg.InvokeRequired)
            {
                SetProgCallback d = new SetProgCallback(SetProg);
                this.BeginInvoke(d, new object[] { Prg, value });
            }
            else
            {
                Prg.Value = value;
                Prg.Refresh();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
