namespace BT60Setting
{
    /// <summary>
    /// One port in ComSetting.Cmb_COMPort: its name, shown as the item's text, and whether the
    /// port runs over Bluetooth.
    /// </summary>
    public class MyComboBoxItem
    {
        public string ComNo;
        public bool Blue;

        public MyComboBoxItem(string comNo, bool blue)
        {
            ComNo = comNo;
            Blue = blue;
        }

        public override string ToString()
        {
            return ComNo;
        }
    }
}
