using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

//The tests share the registry and the folders of one install
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallaVio.Tests
{
    /// <summary>
    /// One install.sh layout for the in-process tests, set up as stubs/start.sh sets up the service:
    /// its registry, stubs/bin first on PATH, windir, and ROOT as the current folder.
    /// </summary>
    static class Layout
    {
        public static readonly String Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly String Root = Install();

        private static String Install()
        {
            String root = NewRoot();
            Run(Repo + "/stubs/install.sh", root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", root + "/registry");
            Environment.SetEnvironmentVariable("PATH", Repo + "/stubs/bin:" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("windir", root + "/c:/windows");
            Directory.SetCurrentDirectory(root);
            return root;
        }

        public static String NewRoot()
        {
            return Path.Combine(Path.GetTempPath(), "aslservice-" + Guid.NewGuid().ToString("N"));
        }

        //A key under Velvito-Calmelix\CPSS, where the settings and lock tokens are
        public static String CpssKey(String name)
        {
            return "Software\\" + new csSettings().set64BitPath() + "Velvito-Calmelix\\CPSS\\" + name;
        }

        //Sets a lock token (HPAsset or ActiveCheck) in this process, where the code under test reads it
        public static void SetToken(String lockName, String timestamp, String expirationTime)
        {
            RegistryKey token = Registry.LocalMachine.OpenSubKey(CpssKey(lockName), true);
            token.SetValue("timestamp", timestamp);
            token.SetValue("expirationtime", expirationTime);
        }

        public static String Token(String lockName)
        {
            return (String)Registry.LocalMachine.OpenSubKey(CpssKey(lockName)).GetValue("timestamp");
        }

        public static String Minutes(int offset)
        {
            return DateTime.Now.AddMinutes(offset).ToString("yyyyMMddHHmm");
        }

        //The script's exit is handled on another thread under Mono, and can be handled twice:
        //wait for what it writes, then for the handler to end
        public static void WaitFor(String path)
        {
            for (int i = 0; !File.Exists(path); i++)
            {
                Assert.True(i < 200, path + " was not written");
                Thread.Sleep(100);
            }
            Thread.Sleep(1000);
        }

        //The arguments the stand-in scripts were started with, one line a start
        public static String[] StandInLog()
        {
            String log = Root + "/stand-in.log";
            return File.Exists(log) ? File.ReadAllLines(log) : new String[0];
        }

        //A run started while the token is inside its window starts its script only once the token is emptied
        public static void RunWaitsUntilTheTokenIsEmptied(String lockName, ThreadStart run)
        {
            int runs = StandInLog().Length;
            SetToken(lockName, Minutes(0), "10");
            Thread thread = new Thread(run);
            thread.Start();
            Thread.Sleep(3000);
            Assert.Equal(runs, StandInLog().Length);
            SetToken(lockName, "", "");
            Assert.True(thread.Join(30000), "the run did not go on after " + lockName + " was emptied");
            Assert.Equal(runs + 1, StandInLog().Length);
        }

        public static Process Start(String fileName, String arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            return Process.Start(info);
        }

        public static void Run(String fileName, String arguments)
        {
            Process process = Start(fileName, arguments);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        //A CIM document of the form the asset script writes, one INSTANCE a "class/property/value[/property/value]"
        public static String Cim(params String[] instances)
        {
            String xml = "";
            foreach (String instance in instances)
            {
                String[] parts = instance.Split('/');
                xml += "<INSTANCE CLASSNAME='" + parts[0] + "'>";
                for (int i = 1; i < parts.Length; i += 2)
                {
                    xml += "<PROPERTY NAME='" + parts[i] + "'><VALUE>" + parts[i + 1] + "</VALUE></PROPERTY>";
                }
                xml += "</INSTANCE>";
            }
            return "<CIM><MESSAGE><MULTIREQ><SIMPLEREQ><IMETHODCALL><IPARAMVALUE>" + xml + "</IPARAMVALUE></IMETHODCALL></SIMPLEREQ></MULTIREQ></MESSAGE></CIM>";
        }
    }
}
