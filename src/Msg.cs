using System.Windows.Forms;

namespace BT60Setting
{
    /// <summary>
    /// Shown by BT60Setting_Load when the adapter reports DIP switch 4 ON.
    /// </summary>
    public partial class Msg : Form
    {
        public Msg()
        {
            InitializeComponent();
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
