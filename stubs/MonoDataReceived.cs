// Stand-ins for two things that Mono lacks, used under Mono only:
// - Mono's System.dll never raises SerialPort.DataReceived, so the form's receive handler would
//   never run. A background thread raises the event through SerialPort's own non-public
//   OnDataReceived whenever the open port has bytes waiting, so that the handler the Designer
//   attached is what runs.
// - Once the exit paths have closed ComSetting (the main form) and set ComForm to null, a second
//   question in FormClosing would take the quit that closing it posted and return at once under
//   Mono, so the form would stay open and the program never end; Windows re-posts that quit.
//   FormClosing is not raised again then: the port and ComSetting are already closed.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace BT60Setting
{
    public partial class BT60Setting
    {
        protected override void OnLoad(EventArgs e)
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                Thread thread = new Thread(RaiseDataReceived);
                thread.IsBackground = true;
                thread.Start();
            }
            base.OnLoad(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (Type.GetType("Mono.Runtime") != null && ComForm == null)
            {
                return;
            }
            base.OnFormClosing(e);
        }

        private void RaiseDataReceived()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", flags, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
            object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), flags, null, new object[] { SerialData.Chars }, null);
            while (!IsDisposed)
            {
                try
                {
                    if (SerialPort.IsOpen && SerialPort.BytesToRead > 0)
                    {
                        raise.Invoke(SerialPort, new object[] { args });
                    }
                }
                catch (InvalidOperationException)
                {
                    // The port was closed under this thread.
                }
                Thread.Sleep(10);
            }
        }
    }
}
