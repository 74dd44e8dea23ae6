using System;
using System.Windows.Forms;

namespace BT60Setting
{
    static class Program
    {
        /// <summary>
        /// ComSetting is the main form. BT60Setting closes it on exit, and that ends the program.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ComSetting());
        }
    }
}
