/*
 * Drives runActiveCheck in-process and checks the HealthCheckAC.xml it writes: which issues
 * survive the merge of the two result files, the health status, where definitions, scripts and
 * solutions land, and the arguments the check script gets. Before each test the constructor
 * empties both lock tokens, turns AutoDownload on and deletes earlier output, so a run neither
 * waits on a lock nor is judged by an older file.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace CallaVio.Tests
{
    public class ActiveCheckTests
    {
        private String healthCheckAC = Layout.Root + "/Log/HealthCheckAC.xml";
        private String issueResults = Layout.Root + "/AssetAgent/issueresult2.xml";
        /// <summary>
        /// windir points at Root/c:/windows, so this is the EN help folder the run fills.
        /// </summary>
        private String oemHelp = Layout.Root + "/c:/windows/Help/OEM/EN/";
        private String settingsKey = Layout.CpssKey("HealthCheck");

        public ActiveCheckTests()
        {
            Layout.SetToken("HPAsset", "", "");
            Layout.SetToken("ActiveCheck", "", "");
            Registry.LocalMachine.OpenSubKey(settingsKey, true).SetValue("AutoDownload", 1);
            File.Delete(healthCheckAC);
            File.Delete(Layout.Root + "/AssetAgent/issueresultmobile.xml");
            String definition = "<LOCALIZATION><TITLE><EN>Issue</EN></TITLE><SOLUTION>Fix</SOLUTION></LOCALIZATION>";
            // guid.zip holds definitions G1 to G6 with an EN title, GFR with only an FR title, and
            // a check.vbs script, so a test can see which issues find an EN definition and where
            // the script goes.
            Zip(Layout.Root + "/ActiveCheck/Resources/guid.zip", "G1.xml", definition, "G2.xml", definition, "G3.xml", definition,
                "G4.xml", definition, "G5.xml", definition, "G6.xml", definition,
                "GFR.xml", "<LOCALIZATION><TITLE><FR>Probleme</FR></TITLE><SOLUTION>Corriger</SOLUTION></LOCALIZATION>",
                "check.vbs", "script");
        }

        /// <summary>
        /// nameAndText holds pairs of file name then content, for example "G1.xml" followed by its
        /// definition.
        /// </summary>
        private static void Zip(String zipFile, params String[] nameAndText)
        {
            String folder = Layout.NewRoot();
            Directory.CreateDirectory(folder);
            String files = "";
            for (int i = 0; i < nameAndText.Length; i += 2)
            {
                File.WriteAllText(folder + "/" + nameAndText[i], nameAndText[i + 1]);
                files += " " + folder + "/" + nameAndText[i];
            }
            // The old archive is removed first because zip adds to an existing archive rather than
            // replacing it. The -j flag stores the entries without the temporary folder path.
            File.Delete(zipFile);
            Layout.Run("zip", "-qj " + zipFile + files);
            Directory.Delete(folder, true);
        }

        //issue results of the form the active check script writes, one ISSUE a "GUID/STATUS/SEVERITY"
        private static String Issues(params String[] issues)
        {
            String xml = "";
            foreach (String issue in issues)
            {
                String[] parts = issue.Split('/');
                xml += "<ISSUE GUID='" + parts[0] + "'><STATUS>" + parts[1] + "</STATUS><FREEINFO><SEVERITY>" + parts[2] + "</SEVERITY></FREEINFO></ISSUE>";
            }
            return "<ISSUES>" + xml + "</ISSUES>";
        }

        private XmlDocument RunActiveCheck()
        {
            new ActiveSupportLibrary().runActiveCheck();
            // The output is written after the script exits, on another thread, so the test waits
            // for the file rather than assuming it is there.
            Layout.WaitFor(healthCheckAC);
            XmlDocument written = new XmlDocument();
            written.Load(healthCheckAC);
            return written;
        }

        [Fact]
        public void RunMergesDetectedIssuesAndPlacesGuidsSolutionsAndScripts()
        {
            // Empties the EN help folder so that the only .h1s and .ret files are the ones written
            // next.
            foreach (String file in Directory.GetFiles(oemHelp))
            {
                File.Delete(file);
            }
            File.Delete(Layout.Root + "/c:/windows/help/oem/scripts/check.vbs");
            File.WriteAllText(oemHelp + "hp.npc.prjSolutions_EN.h1s", "old");
            File.WriteAllText(oemHelp + "earlier.h1s.ret", "older");
            Directory.CreateDirectory(Layout.Root + "/ActiveCheck/Resources/EN");
            Zip(Layout.Root + "/ActiveCheck/Resources/EN/hcsolutions.zip", "hp.npc.prjSolutions_EN.h1s", "new", "solution.htm", "solution");
            // Issues come from both result files: G1 and G3 are detected, G2 is not detected, and
            // GFR is detected but defined only in FR.
            File.WriteAllText(issueResults, Issues("G1/Detected/Recommended", "G2/NotDetected/Recommended", "GFR/Detected/Alert"));
            File.WriteAllText(Layout.Root + "/AssetAgent/issueresultmobile.xml", Issues("G3/Detected/Recommended"));
            RegistryKey titles = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Assistance\Client\1.0\Namespaces\OEM\EN\Titles");
            titles.DeleteValue("hp.npc.prjSolutions_EN", false);
            // LastRun is emptied so that the date check below proves this run wrote it.
            Registry.LocalMachine.OpenSubKey(settingsKey, true).SetValue("LastRun", "");

            XmlDocument written = RunActiveCheck();

            String guids = "";
            foreach (XmlNode issue in written.SelectNodes("HC_ACheck/ISSUE"))
            {
                guids += issue.Attributes["GUID"].Value + " ";
            }
            // Only detected issues with an EN definition are kept, with the main file's issues
            // ahead of the mobile file's, so G2 and GFR drop out.
            Assert.Equal("G1 G3 ", guids);
            Assert.Equal("http://localhost/", written.DocumentElement.GetAttribute("AC_Server"));
            Assert.True(File.Exists(Layout.Root + "/HealthCheck/guid/G1.xml"));
            // Script entries of guid.zip go to the help scripts folder, not among the guid
            // definitions.
            Assert.True(File.Exists(Layout.Root + "/c:/windows/help/oem/scripts/check.vbs"));
            Assert.False(File.Exists(Layout.Root + "/HealthCheck/guid/check.vbs"));
            // The existing .h1s is kept as .h1s.ret, an older .ret is deleted, and the new
            // solutions zip is unpacked in its place.
            Assert.Equal("old", File.ReadAllText(oemHelp + "hp.npc.prjSolutions_EN.h1s.ret"));
            Assert.False(File.Exists(oemHelp + "earlier.h1s.ret"));
            Assert.Equal("new", File.ReadAllText(oemHelp + "hp.npc.prjSolutions_EN.h1s"));
            Assert.True(File.Exists(oemHelp + "solution.htm"));
            Assert.Equal("", titles.GetValue("hp.npc.prjSolutions_EN"));
            // Only the date is compared, so a minute turning over during the run does not fail the
            // test.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), ((String)Registry.LocalMachine.OpenSubKey(settingsKey).GetValue("LastRun")).Substring(0, 8));
            String[] log = Layout.StandInLog();
            Assert.Equal("HPActiveCheck.js /fullcycle", log[log.Length - 1]);
        }

        [Fact]
        public void RunWithoutAutoDownloadOnlyDetects()
        {
            Registry.LocalMachine.OpenSubKey(settingsKey, true).SetValue("AutoDownload", 0);
            File.WriteAllText(issueResults, Issues());

            RunActiveCheck();

            String[] log = Layout.StandInLog();
            Assert.Equal("HPActiveCheck.js /detect", log[log.Length - 1]);
        }

        [Fact]
        public void HealthStatusFollowsTheDetectedIssues()
        {
            // Each row holds the expected status, then the issues. No detected issue gives Good,
            // and one detected Alert gives Poor. Six detected Recommended issues give Poor, while
            // two give Fair.
            String[][] cases = {
                new String[] { "Good", "G1/NotDetected/Alert" },
                new String[] { "Poor", "G1/Detected/Alert" },
                new String[] { "Poor", "G1/Detected/Recommended", "G2/Detected/Recommended", "G3/Detected/Recommended", "G4/Detected/Recommended", "G5/Detected/Recommended", "G6/Detected/Recommended" },
                new String[] { "Fair", "G1/Detected/Recommended", "G2/Detected/Recommended" } };
            foreach (String[] statusAndIssues in cases)
            {
                String[] issues = new String[statusAndIssues.Length - 1];
                Array.Copy(statusAndIssues, 1, issues, 0, issues.Length);
                // The output is deleted each round so that WaitFor waits for this round's file,
                // not the previous one.
                File.Delete(healthCheckAC);
                File.WriteAllText(issueResults, Issues(issues));

                XmlDocument written = RunActiveCheck();

                Assert.Equal(statusAndIssues[0], written.DocumentElement.GetAttribute("HealthStatus"));
            }
        }

        [Fact]
        public void AnAssetRunInsideItsWindowHoldsTheCheck()
        {
            // isSysInfoRunning is true for an HPAsset stamp of now with a 10 expiration. It is
            // false once the stamp is 60 minutes old, and false when the stamp is empty.
            Layout.SetToken("HPAsset", Layout.Minutes(0), "10");
            Assert.True(new ActiveSupportLibrary().isSysInfoRunning());
            Layout.SetToken("HPAsset", Layout.Minutes(-60), "10");
            Assert.False(new ActiveSupportLibrary().isSysInfoRunning());
            Layout.SetToken("HPAsset", "", "");
            Assert.False(new ActiveSupportLibrary().isSysInfoRunning());

            File.WriteAllText(issueResults, Issues());
            // While HPAsset is inside its window, runActiveCheck holds its script back until the
            // token is emptied.
            Layout.RunWaitsUntilTheTokenIsEmptied("HPAsset", delegate() { new ActiveSupportLibrary().runActiveCheck(); });
            Layout.WaitFor(healthCheckAC);
        }
    }
}
