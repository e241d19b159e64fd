using System;
using System.Diagnostics;
using System.IO;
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

        //A CIM document of the form the asset script writes, one INSTANCE a "class/property/value"
        public static String Cim(params String[] instances)
        {
            String xml = "";
            foreach (String instance in instances)
            {
                String[] parts = instance.Split('/');
                xml += "<INSTANCE CLASSNAME='" + parts[0] + "'><PROPERTY NAME='" + parts[1] + "'><VALUE>" + parts[2] + "</VALUE></PROPERTY></INSTANCE>";
            }
            return "<CIM><MESSAGE><MULTIREQ><SIMPLEREQ><IMETHODCALL><IPARAMVALUE>" + xml + "</IPARAMVALUE></IMETHODCALL></SIMPLEREQ></MULTIREQ></MESSAGE></CIM>";
        }
    }
}
