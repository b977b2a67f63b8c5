/*
 * A custom install step, picked up by the install framework through RunInstaller(true). Before
 * files are installed it shows an informational message box. After installation it reads three
 * context parameters: one flag can launch an executable from a chosen folder and wait for it, and
 * another can open a guide page.
 */
namespace ZalvaTix
{
    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows.Forms;
	
    [RunInstaller(true)]
    public class ZalnerexInstaller : Installer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
		
        /// <summary>
        /// Releases the designer container only on an explicit dispose, then lets the base
        /// installer release its own resources.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
		
        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
		
        public ZalnerexInstaller()
        {
            //This call is required by the Designer.
            InitializeComponent();
            // Subscribing here in the constructor ensures the notice appears before any files are
            // installed.
            this.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.ZalnerexInstaller_BeforeInstall);
        }

        private void ZalnerexInstaller_BeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            System.Windows.Forms.MessageBox.Show("安装过程中可能会注册控件和修改系统注册表，若有杀毒软件或其它安全产品发出提示时，请您选择“设置信任”，或选择“允许操作”、“解除阻止”等类似操作以允许安装程序继续运行。",
                "友情提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            // Each flag counts as set only when its parameter is exactly the string "1"; any other
            // value skips that step.
            if (Context.Parameters["editb1"].Equals("1"))
            {
                // TrimEnd removes a trailing backslash, so both "C:\App\" and "C:\App" give
                // "C:\App\UniAgent.exe".
                Process process = Process.Start(Context.Parameters["editb3"].TrimEnd('\\') + "\\UniAgent.exe");
                // This blocks until the launched program exits, so the guide-page step and the end
                // of installation wait for it.
                process.WaitForExit();
            }
            if (Context.Parameters["editb2"].Equals("1"))
            {
                // On .NET Framework, Process.Start uses shell execution by default, so the URL
                // opens in the default browser.
                Process.Start("http://www.serviceportal.example/publish/static/guide/page.htm");
            }
        }
    }
}
