using System;
using System.Windows.Forms;
using TaxIM.SocketTools;
using TaxIM.Tools;

namespace TaxIM
{
    public class Program
    {
        /// <summary>
        /// Reads the settings (arguments key=value stand over UniAgent.exe.config), starts the
        /// listener and the heartbeat with the main window, and stops them when it closes.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Tool.LoadSettings(args);
            Application.EnableVisualStyles();
            MainForm form = new MainForm();
            MiddleModule.MainForm = form;
            form.Load += delegate
            {
                IMUdpListener.GetInstance.serviceStart();
            };
            Application.Run(form);
            IMUdpListener.GetInstance.serviceStop();
        }
    }
}
