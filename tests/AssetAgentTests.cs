/*
 * Runs runAssetAgent in-process, full and limited, and checks the HealthCheckAA.xml built from
 * inventory.xml. It also checks the files the run puts in place, the arguments the asset script
 * gets, and when a run waits on a lock token. The constructor rewrites the inventory, deletes
 * earlier output and empties both tokens, so each test starts unlocked.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace CallaVio.Tests
{
    public class AssetAgentTests
    {
        private String assetAgent = Layout.Root + "/AssetAgent/";
        private String healthCheckAA = Layout.Root + "/Log/HealthCheckAA.xml";

        /// <summary>
        /// Of these four instances, a full run keeps only Win32_ComputerSystemProduct and
        /// Win32_OperatingSystem under HC_Asset.
        /// </summary>
        private String inventory = Layout.Cim(
            "Win32_ComputerSystemProduct/IdentifyingNumber/CZC0003/Vendor/Velvito",
            "Win32_ComputerSystem/Model/Pro 1234 AB1#XYZ",
            "Win32_OperatingSystem/Caption/Windows 7",
            "Win32_BIOS/Version/1.0");

        public AssetAgentTests()
        {
            File.WriteAllText(Layout.Root + "/inventory.xml", inventory);
            File.Delete(healthCheckAA);
            File.Delete(assetAgent + "SystemInfoSI.xml");
            Layout.SetToken("HPAsset", "", "");
            Layout.SetToken("ActiveCheck", "", "");
        }

        [Fact]
        public void FullRunWritesTheFilteredAssetsAndSystemInfoSI()
        {
            // These two files are deleted so that finding them afterwards shows the run installed
            // them. The existing XMLConfig_SystemInfo.ini must stay as it was.
            File.Delete(Layout.Root + "/ActiveCheck/runAssetAgent.wsf");
            File.Delete(assetAgent + "XMLConfig_SystemInfoFB.ini");
            File.WriteAllText(assetAgent + "XMLConfig_SystemInfo.ini", "installed before");

            new ActiveSupportLibrary().runAssetAgent(false);

            Layout.WaitFor(healthCheckAA);
            XmlDocument expected = new XmlDocument();
            expected.LoadXml(inventory);
            String instances = "";
            foreach (XmlNode node in expected.SelectNodes("//INSTANCE[@CLASSNAME='Win32_ComputerSystemProduct' or @CLASSNAME='Win32_OperatingSystem']"))
            {
                instances += node.OuterXml;
            }
            XmlDocument written = new XmlDocument();
            written.Load(healthCheckAA);
            // The comparison is on text, so the kept instances must appear unchanged and in
            // inventory order.
            Assert.Equal(instances, written.SelectSingleNode("HealthCheck/HC_Asset").InnerXml);
            Assert.True(File.Exists(assetAgent + "SystemInfoSI.xml"));
            Assert.True(File.Exists(Layout.Root + "/ActiveCheck/runAssetAgent.wsf"));
            Assert.True(File.Exists(assetAgent + "XMLConfig_SystemInfoFB.ini"));
            Assert.Equal("installed before", File.ReadAllText(assetAgent + "XMLConfig_SystemInfo.ini"));
            // The HPAsset token is empty again once the run is over.
            Assert.Equal("", Layout.Token("HPAsset"));
            String[] log = Layout.StandInLog();
            // The log line is trimmed so spacing around the arguments does not matter; a full run
            // passes no argument, and a limited run passes /limited.
            Assert.Equal("runAssetAgent.wsf", log[log.Length - 1].Trim());
        }

        [Fact]
        public void LimitedRunPassesLimitedAndWritesNoSystemInfoSI()
        {
            new ActiveSupportLibrary().runAssetAgent(true);

            Layout.WaitFor(healthCheckAA);
            String[] log = Layout.StandInLog();
            Assert.Equal("runAssetAgent.wsf /limited", log[log.Length - 1].Trim());
            Assert.False(File.Exists(assetAgent + "SystemInfoSI.xml"));
        }

        [Fact]
        public void RunWaitsOnlyForALockInsideItsWindow()
        {
            // Either token inside its window holds the run back until it is emptied.
            Layout.RunWaitsUntilTheTokenIsEmptied("HPAsset", delegate() { new ActiveSupportLibrary().runAssetAgent(true); });
            Layout.RunWaitsUntilTheTokenIsEmptied("ActiveCheck", delegate() { new ActiveSupportLibrary().runAssetAgent(true); });

            int runs = Layout.StandInLog().Length;
            // A stamp 60 minutes old with a 10 window, an unparsable stamp and a missing timestamp
            // value each let the run start at once, adding one log line each.
            Layout.SetToken("HPAsset", Layout.Minutes(-60), "10");
            new ActiveSupportLibrary().runAssetAgent(true);
            Assert.Equal(runs + 1, Layout.StandInLog().Length);

            Layout.SetToken("ActiveCheck", "not a stamp", "10");
            new ActiveSupportLibrary().runAssetAgent(true);
            Assert.Equal(runs + 2, Layout.StandInLog().Length);

            Registry.LocalMachine.OpenSubKey(Layout.CpssKey("ActiveCheck"), true).DeleteValue("timestamp");
            new ActiveSupportLibrary().runAssetAgent(true);
            Assert.Equal(runs + 3, Layout.StandInLog().Length);
        }

        [Fact]
        public void RunWithoutAUsableInventoryWritesNoHealthCheckAA()
        {
            //The old output is removed before the script starts, so it is not taken for this run's
            File.Delete(Layout.Root + "/inventory.xml");
            File.WriteAllText(assetAgent + "SystemInfoAA.xml", inventory);
            new ActiveSupportLibrary().runAssetAgent(false);
            Assert.False(File.Exists(assetAgent + "SystemInfoAA.xml"));

            // An inventory with no IdentifyingNumber and an empty Model yields no
            // HealthCheckAA.xml. SystemInfoSI.xml is still written, so that is the file the test
            // waits for.
            File.WriteAllText(Layout.Root + "/inventory.xml", Layout.Cim("Win32_ComputerSystemProduct/Vendor/Velvito", "Win32_ComputerSystem/Model/"));
            new ActiveSupportLibrary().runAssetAgent(false);
            Layout.WaitFor(assetAgent + "SystemInfoSI.xml");
            Assert.False(File.Exists(healthCheckAA));
        }
    }
}
