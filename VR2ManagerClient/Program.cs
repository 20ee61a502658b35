using System;
using System.Windows.Forms;

namespace VR2ManagerClient
{
    static class Program
    {
        /// <summary>VR2ManagerClient.exe [SIP port]: the SIP phone engine listens on 5060 unless a port is given.</summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new Form1(args.Length > 0 ? Convert.ToInt32(args[0]) : 5060));
        }
    }
}
