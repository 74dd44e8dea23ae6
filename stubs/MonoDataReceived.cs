// Stand-in for what Mono's System.dll lacks: it never raises SerialPort.DataReceived, so the
// form's receive handler would never run. Under Mono only, a background thread raises the event
// through SerialPort's own non-public OnDataReceived whenever the open port has bytes waiting, so
// that the handler the Designer attached is what runs.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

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
