using System;
using System.Windows.Forms;

namespace Kingdee.Beldelix.AutomaticUpdate.Package
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LiveUpdate());
        }
    }
}
