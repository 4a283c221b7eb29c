using System.Windows.Forms;

namespace Dravevel.Radio.Agent
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Dashboard());
        }
    }
}
