// Does the part of the installer's host (InstallUtil or a setup program) and no more: gives
// ZalnerexInstaller a Context whose Parameters hold the arguments key=value as given, then calls
// OnBeforeInstall and OnAfterInstall as InstallUtil does.
// Example: InstallerExample.exe editb1=1 editb2=0 editb3=<the folder of UniAgent.exe>
using System.Collections;
using System.Configuration.Install;
using ZalvaTix;

public class Program : ZalnerexInstaller
{
    public static void Main(string[] args)
    {
        Program installer = new Program();
        installer.Context = new InstallContext();
        foreach (string arg in args)
        {
            installer.Context.Parameters[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
        }
        Hashtable savedState = new Hashtable();
        installer.OnBeforeInstall(savedState);
        installer.OnAfterInstall(savedState);
    }
}
