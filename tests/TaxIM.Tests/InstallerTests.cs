using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Xunit;
using ZalvaTix;

namespace TaxIM.Tests
{
    public class InstallerTests
    {
        private class Host : ZalnerexInstaller
        {
            public void RunAfterInstall(string editb1, string editb3)
            {
                Context = new InstallContext();
                Context.Parameters["editb1"] = editb1;
                Context.Parameters["editb2"] = "0";
                Context.Parameters["editb3"] = editb3;
                OnAfterInstall(new Hashtable());
            }
        }

        private static string agentFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string agent = Path.Combine(folder, "UniAgent.exe");
            File.WriteAllText(agent, "#!/bin/sh\nsleep 1\ntouch \"$(dirname \"$0\")/started\"\n");
            Process.Start("chmod", "+x " + agent).WaitForExit();
            return folder;
        }

        [Fact]
        public void AfterInstallStartsTheAgentInEditb3AndWaitsForIt()
        {
            string folder = agentFolder();
            new Host().RunAfterInstall("1", folder + "\\");
            Assert.True(File.Exists(Path.Combine(folder, "started")));
        }

        [Fact]
        public void AfterInstallStartsNothingUnlessEditb1IsOne()
        {
            string folder = agentFolder();
            new Host().RunAfterInstall("0", folder);
            Assert.False(File.Exists(Path.Combine(folder, "started")));
        }
    }
}
