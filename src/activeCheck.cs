using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using System.Xml;

namespace CallaVio
{
    class activeCheck
    {
        private  csSettings HCSettings = new csSettings();

        //Launches the Active Check script from the Active Check directory
        //and waits for it to finish.
        private void launchActiveCheck()
        {
            ProcessStartInfo startInfo = null;
            Process  myACProcess = null;

            try
            {
                startInfo = new ProcessStartInfo();               
                // With the default UseShellExecute, the script runs through its file association
                // and is looked up in WorkingDirectory.
                startInfo.FileName = "HPActiveCheck.js";
                startInfo.WorkingDirectory = HCSettings.getActiveCheckPath();
                if (HCSettings.hcAutoDownload())
                {
                    startInfo.Arguments = "/fullcycle";
                }
                else
                {
                    startInfo.Arguments = "/detect";
                }
                myACProcess = new Process();
                myACProcess.StartInfo = startInfo;
                // Exited is raised only when EnableRaisingEvents is set; the handler does the
                // post-processing.
                myACProcess.EnableRaisingEvents = true;
                myACProcess.Exited += new EventHandler(ACProcessExited);
                myACProcess.Start();
                myACProcess.WaitForExit();
            }
            catch(Exception ex)
            {
                // The exception reaches runActiveCheck, whose catch skips this run.
                throw(ex);
            }
        }

        //delegate to merge Health Check results, move the scripts and guid folders to the appropriate directory
        public void ACProcessExited(object source, System.EventArgs e)
        {
            // Order matters: scripts are moved out of the guid folder only after unzipGuids fills
            // it, and mergeXml runs last because bIncludedLanguage reads the freshly unzipped guid
            // files. An exception from any step skips all later steps.
            try
            {
                //set the health status of the current language to Installed (causes the ASL to load Health Check)
                setH1SKey();
                //unzip guid files
                unzipGuids();
                //unzip solutions files
                unzipSolutions();
                //move scripts
                moveScriptFiles();
                //merge HC results into a single file
                mergeXml();
            }
            catch
            {
                //ignore exceptions since this may not occur in every instance
            }
        }

        //This method sets the key to trick the ASL CSS to load Health Check
        //Set the guid language key from Not Installed to Installed
        private void setH1SKey()
        {

            string strAslLanguage = "";
            try
            {
                strAslLanguage = HCSettings.AslLanguage;
                RegistryKey parentKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Assistance\Client\1.0\Namespaces\OEM\" + strAslLanguage + @"\Titles");
                parentKey.SetValue("hp.npc.prjSolutions_" + strAslLanguage, "");

            }
            catch
            {
                //unable to set key so fail silently
            }
           
        }
        #region SolutionsParser
        //Creates the the health check data log
        //Appends the detected issues of the Asset Agent result files to the Health Check data log
        private void mergeXml()
        {
            XmlDocument sysXmlDoc = new XmlDocument();
            XmlDocument mobileXmlDoc = new XmlDocument();
            XmlDocument xmlAc = new XmlDocument();

            bool writeResults = false;
            string issueNodes = "";

            //set this date for all xml child docs
            string strNow = DateTime.Now.ToString();

            try
            {
                //Attempt to gather results from all AA guids
                issueNodes = getObjectNodes("issueresult2.xml",sysXmlDoc);
                issueNodes += getObjectNodes("issueresultmobile.xml", mobileXmlDoc);

                
                //if this is successful initialize the master xml file and append all issues
                string strACxml = "<?xml version='1.0'?>";
                // HealthStatus is read only after both getObjectNodes calls have updated the
                // counters. The node text is inserted as raw XML, so if the combined text is not
                // well-formed, LoadXml throws and the catch branch is used.
                strACxml = strACxml + "<HC_ACheck AC_Server='" + HCSettings.getACServer +  "' Generated='" + strNow + "' HealthStatus='"+getHealthStatus() + "'>" + issueNodes + @"</HC_ACheck>";
                xmlAc.LoadXml(strACxml);
                writeResults = true;

                
            }
            catch(Exception ex)
            {
                //otherwise initialize the master xml file and write the error as the issue node
                string strACxml = "<?xml version='1.0'?>";
                // Server name and message are escaped so this fallback parses. It carries no
                // HealthStatus attribute, and if LoadXml still throws, nothing is saved.
                strACxml = strACxml + "<HC_ACheck AC_Server='" + System.Security.SecurityElement.Escape(HCSettings.getACServer) + "' Generated='" + strNow + "'><issue>" + System.Security.SecurityElement.Escape(ex.Message)  +@"</issue></HC_ACheck>";
                xmlAc.LoadXml(strACxml);
                writeResults = true;
                
            }
            if (writeResults)
            {
                // The path getters must end with a backslash, because file names are appended to
                // them directly.
                xmlAc.Save(HCSettings.getLogPath() + "HealthCheckAC.xml");
                HCSettings.setHealthCheckLastRun();
            }

        }
        #endregion


        //retrieve objects nodes from xml.  make sure to exclude languages not supported
        private string getObjectNodes(string strFileName, XmlDocument xdoc)
        {
            try
            {


                string strXml = "";
                if (File.Exists(HCSettings.getAssetAgentPath() + strFileName))
                {
                    xdoc.Load(HCSettings.getAssetAgentPath() + strFileName);

                    if (xdoc.HasChildNodes)
                    {
                        XmlNodeList nodeList = xdoc.DocumentElement.ChildNodes;
                        int iNodeListCount = nodeList.Count;
                        for (int x = 0; x < iNodeListCount; x++)
                        {
                            // A child without STATUS or GUID throws, and the catch returns an
                            // empty string, so that file contributes nothing, not even nodes
                            // collected before it, and its counts are never computed.
                            if (nodeList[x].SelectSingleNode("STATUS").InnerText == "Detected")
                            {
                                string strGuid = nodeList[x].Attributes["GUID"].Value;
                                if (bIncludedLanguage(strGuid))
                                {
                                    strXml = strXml + nodeList.Item(x).OuterXml;
                                }
                            }

                        }
                        // Counts come only from ISSUE children, while the string above takes every
                        // child element that passes the checks.
                        computeHealthCheckStatus(xdoc);
                    }
                }
                return strXml;
            }
            catch
            {

                return "";
            }
        }

        //This method determines if the language is supported using the language key <LOCALIZED_RESOURCES>
        //This method also fails gracefully if the guid is not found or poorly formed.
        private bool bIncludedLanguage(string strGuid)
        {
            XmlDocument xdoc = new XmlDocument();
            try
            {
                // A missing, unreadable or incomplete guid file drops the issue from both the
                // output and the counts.
                if (File.Exists(HCSettings.getHealthCheckPath() + @"guid\" + strGuid + ".xml"))
                {
                    xdoc.Load(HCSettings.getHealthCheckPath() + @"guid\" + strGuid + ".xml");
                    // Both a title element named after the current language and a SOLUTION node
                    // must exist for the issue to be kept.
                    XmlNode title = xdoc.SelectSingleNode("LOCALIZATION/TITLE/" + HCSettings.AslLanguage);
                    XmlNode solution = xdoc.SelectSingleNode("LOCALIZATION/SOLUTION");
                    if (title != null && solution != null)
                    {
                        return true;
                    }
					else
					{
						return false;
					}
                    
                }
                else
                {
                    //guid file not found
                    return false;
                }
            }
            catch
            {
                //exception occurred
                return false;
            }
        }

        private void computeHealthCheckStatus(XmlDocument xmlAc)
        {
            try
            {
                XmlNodeList nl = xmlAc.DocumentElement.SelectNodes("ISSUE");
                int nlCount = nl.Count;
                for (int x = 0; x < nlCount; x++)
                {
                    if (bIncludedLanguage(nl[x].Attributes["GUID"].Value))
                    {
                        if (nl[x].SelectSingleNode("STATUS").InnerText == "Detected")
                        {

                            //detected item found - increment counter
                            if (nl[x].SelectSingleNode("FREEINFO/SEVERITY") != null && nl[x].SelectSingleNode("FREEINFO/SEVERITY").InnerText != "Alert")
                            {
                                HCSettings.iSevRec = HCSettings.iSevRec + 1;
                            }
                            else
                            {
                                HCSettings.iSevCrit = HCSettings.iSevCrit + 1;
                            }

                        }
                    }
                }
            }
            catch
            {
                //not able to determine set invalid flag to alert message only
                HCSettings.iSevCrit = -5;
            }
        }

        private string getHealthStatus()
        {
            string strHealthStatus = "Invalid";
            // Checked in order: crit 0 and rec 3 gives Fair, rec 6 gives Poor, both 0 gives Good.
            // With crit -5 and rec 7 the first branch wins and the result is Poor.
            if (HCSettings.iSevCrit > 0 || HCSettings.iSevRec > 5)
            {
                strHealthStatus = "Poor";
            }
            else if (HCSettings.iSevRec == 0 && HCSettings.iSevCrit == 0)
            {
                strHealthStatus = "Good";
            }
            else if (HCSettings.iSevCrit < 0)
            {
                strHealthStatus = "Invalid";
            }
            else
            {
                strHealthStatus = "Fair";
            }
            return strHealthStatus;
        }





        #region folderMgmt

        //move script files to the destination folder
        private void moveScriptFiles()
        {
            string strPath = HCSettings.getHealthCheckPath();

            try
            {
                DirectoryInfo dir = new DirectoryInfo(strPath + @"guid\");
                System.IO.FileSystemInfo[] info = dir.GetFileSystemInfos();
                for (int x = 0; x < info.Length; x++)
                {
                    // Extension is an empty string, not null, for names without a dot, so such
                    // files are moved as well.
                    if (info[x].Extension != null)
                    {
                        // XML files stay because bIncludedLanguage reads them from this folder,
                        // delGuids.bat stays because unzipGuids runs it from here on the next
                        // cycle, and subdirectories are left alone.
                        if (info[x].Extension.ToLower() != ".xml" && info[x].Name != "delGuids.bat" && (info[x].Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                        {
                            try
                            {
                                if (!File.Exists(Environment.GetEnvironmentVariable("windir") + @"\help\oem\scripts\" + info[x].Name))
                                {
                                    File.Move(info[x].FullName, Environment.GetEnvironmentVariable("windir") + @"\help\oem\scripts\" + info[x].Name);
                                }
                                else
                                {
                                    // File.Move fails when the target exists, so an existing
                                    // script is deleted first; the per-file catch lets one failure
                                    // leave the other files to be moved.
                                    File.Delete(Environment.GetEnvironmentVariable("windir") + @"\help\oem\scripts\" + info[x].Name);
                                    File.Move(info[x].FullName, Environment.GetEnvironmentVariable("windir") + @"\help\oem\scripts\" + info[x].Name);
                                }

                            }
                            catch
                            {
                                //suppress script errors; user is not allowed permission to this area
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
                //there no correct behavior.  scripts will merely be moved next time HC is run.
            }
        }

        //unzip core guid files to guid dir in Active Check Install Dir
        private void unzipGuids()
        {
            try
            {

                string healthCheckPath = HCSettings.getHealthCheckPath();
                ProcessStartInfo delStartInfo;
                Process delProcess;
                try
                {
                    delStartInfo = new ProcessStartInfo();
                    delStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    delStartInfo.WorkingDirectory = healthCheckPath + @"guid";
                    delStartInfo.FileName = "delGuids.bat";
                    delProcess = new Process();
                    delProcess.StartInfo = delStartInfo;
                    delProcess.Start();
                    delProcess.WaitForExit();
                }
                catch (Exception delex)
                {
                    // A failure of delGuids.bat is recorded, overwriting ex.txt, and extraction
                    // still goes ahead.
                    File.WriteAllText(healthCheckPath + @"ex.txt", delex.Message);
                }

                string activeCheckPath = HCSettings.getActiveCheckPath();              
                string toolsPath = healthCheckPath + @"tools\";
                string fileUnzip = "\"" + activeCheckPath + @"Resources\guid.zip" + "\"";
                string fileDestination = "\"" + healthCheckPath + @"\guid" + "\"";
                // -o overwrites without prompting and -qq suppresses output. Both paths are quoted
                // so spaces survive. The unzip exit code is not read, so a failed extraction goes
                // unnoticed here.
                string arguments = "-o -qq " + fileUnzip + " -d " + fileDestination;

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                startInfo.Arguments = arguments;
                startInfo.WorkingDirectory =toolsPath;
                startInfo.FileName = "unzip.exe";
                Process myProcess = new Process();
                myProcess.StartInfo = startInfo;
                myProcess.Start();
                myProcess.WaitForExit();
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

        //remove previous solutions file
        private void deleteSolutionFiles()
        {
            try
            {
                string strAslLanguage = HCSettings.AslLanguage;
                DirectoryInfo path = new DirectoryInfo(Environment.GetEnvironmentVariable("windir") + @"\Help\OEM\" + strAslLanguage);
                try
                {
                    // Old .ret files are deleted first because File.Move below fails when the
                    // target name already exists.
                    foreach (FileSystemInfo fi in path.GetFileSystemInfos("*h1s.ret"))
                    {
                        File.Delete(fi.FullName);
                    }
                }
                catch
                {
                }

                // Current solution files are renamed to .ret, not deleted, before new ones are
                // extracted. A missing language folder throws here, and the outer catch ends the
                // method.
                foreach (FileSystemInfo f in path.GetFileSystemInfos("*prjSolutions_" + strAslLanguage + ".h1s"))
                {
                    File.Move(f.FullName, Environment.GetEnvironmentVariable("windir") + @"\Help\OEM\" + strAslLanguage + @"\" + f.Name + ".ret");
                }

            }
            catch
            {
                //suppress error as it will pertain to missing dirs.  
            }
        }

        //unzip solution files to the OEM help directory of the current language
        private void unzipSolutions()
        {

            try
            {

                string strHealthCheckPath = HCSettings.getHealthCheckPath();
                string strActiveCheckPath = HCSettings.getActiveCheckPath();

                // Old solution files are renamed only when a zip exists for the current language;
                // otherwise they stay untouched.
                if (File.Exists(strActiveCheckPath + @"Resources\" + HCSettings.AslLanguage + @"\hcsolutions.zip"))
                {
                    deleteSolutionFiles();
                    

                    string toolsPath = strHealthCheckPath + @"tools\";
                    string fileUnzip = "\"" + strActiveCheckPath + @"Resources\" + HCSettings.AslLanguage + @"\hcsolutions.zip" + "\"";
                    string fileDestination = "\"" + Environment.GetEnvironmentVariable("windir") + @"\Help\OEM\" + HCSettings.AslLanguage + "\"";
                    string arguments = "-o -qq " + fileUnzip + " -d " + fileDestination;

                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    startInfo.Arguments = arguments;
                    startInfo.WorkingDirectory = toolsPath;
                    startInfo.FileName = "unzip.exe";
                    Process myProcess = new Process();
                    myProcess.StartInfo = startInfo;
                    myProcess.Start();
                    myProcess.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }
        #endregion

        /// <summary>
        /// Blocks the caller through every wait and the whole script run.
        /// </summary>
        internal void runActiveCheck()
        {
            try
            {
                //Each wait goes round this loop again, so a long wait does not deepen the stack
                bool bWait;
                // Polls every 10 seconds while either lock holds. There is no limit on waiting;
                // the loop ends only when a lock has expired or is absent.
                do
                {
                    bWait = false;
                    if (isSysInfoRunning())
                    {
                        Thread.Sleep(10000);
                        bWait = true;
                    }
                    else
                    {
                        // A fixed culture makes the rebuilt stamp parse the same on any system
                        // locale.
                        CultureInfo enUSCulture = new CultureInfo("en-US");
                        DateTime startTime = DateTime.Now;
                        // A missing ActiveCheck key makes OpenSubKey return null and the run is
                        // skipped through the outer catch. A key lacking either value launches at
                        // once.
                        if (Registry.LocalMachine.OpenSubKey(@"Software\" + HCSettings.set64BitPath() + @"Velvito-Calmelix\CPSS\ActiveCheck").GetValue("timestamp") != null && Registry.LocalMachine.OpenSubKey(@"Software\" + HCSettings.set64BitPath() + @"Velvito-Calmelix\CPSS\ActiveCheck").GetValue("expirationtime") != null)
                        {

                            Object oExp = Registry.LocalMachine.OpenSubKey(@"Software\" + HCSettings.set64BitPath() + @"Velvito-Calmelix\CPSS\ActiveCheck").GetValue("expirationtime");
                            Object ostampAC = Registry.LocalMachine.OpenSubKey(@"Software\" + HCSettings.set64BitPath() + @"Velvito-Calmelix\CPSS\ActiveCheck").GetValue("timestamp");
                            if (ostampAC.ToString().Length > 0 && oExp.ToString().Length > 0)
                            {
                                string strTime = ostampAC.ToString();
                                // The first 12 characters are read as year(4), month(2), day(2),
                                // hour(2) and minute(2). A shorter stamp throws and skips the run.
                                strTime = strTime.Substring(0, 4) + @"/" + strTime.Substring(4, 2) + @"/" + strTime.Substring(6, 2) + @" " + strTime.Substring(8, 2) + ":" + strTime.Substring(10, 2);
                                DateTime tstampAC = System.Convert.ToDateTime(strTime, enUSCulture);
                                // expirationtime is in minutes: 30 means the lock lasts until 30
                                // minutes after the stamp.
                                DateTime texpAC = tstampAC.AddMinutes(System.Convert.ToDouble(oExp));


                                //if the Active Check lock has expired, scan.
                                if (startTime > texpAC)
                                {
                                    launchActiveCheck();
                                }
                                else
                                {
                                    Thread.Sleep(10000);
                                    bWait = true;
                                }
                            }
                            else
                            {
                                launchActiveCheck();
                            }
                        }
                        else
                        {
                            launchActiveCheck();
                        }
                    }
                } while (bWait);
            }
            catch
            {
                //unable to read the registry or run the check; skip this run
            }
        }
        //Check if the Sysinfo agent is running.  This locks out Health Check until sysinfo is done.
        internal bool isSysInfoRunning()
        {
            RegistryKey oSem = Registry.LocalMachine.OpenSubKey(@"Software\" + HCSettings.set64BitPath() + @"Velvito-Calmelix\CPSS\HPAsset");
            if (oSem != null)
            {
                // The cast throws if the value is stored as a non-string type; with no try here,
                // the exception reaches runActiveCheck, which then skips the run.
                string strTime = (string)oSem.GetValue("timestamp", "");
                if (strTime.Length > 0)
                {
                    if (AssetAgentSemaphor())
                    {
                        return (true);
                    }
                    else
                    {
                        return (false);
                    }
                }
                else
                {
                    return (false);
                }
            }
            else
            {
                return (false);
            }
        }
        #region assetAgentRegistry
        //Check the Asset Agent registry to see if it is running and the process is open.
        //This avoids HC writing junk data to the InstMap file and gives a cooling off period 
        //for whatever AA was doing to complete.
        private bool AssetAgentSemaphor()
        {
            try
            {
                CultureInfo enUSCulture = new CultureInfo("en-US");
                DateTime startTime = DateTime.Now;

                // Any read or parse failure returns false, so the agent counts as not running and
                // the check proceeds, unlike runActiveCheck, where errors skip the run.
                Object oExp = Registry.LocalMachine.OpenSubKey(@"Software\" + HCSettings.set64BitPath() + @"Velvito-Calmelix\CPSS\HPAsset").GetValue("expirationtime");
                Object ostampsAA = Registry.LocalMachine.OpenSubKey(@"Software\" + HCSettings.set64BitPath() + @"Velvito-Calmelix\CPSS\HPAsset").GetValue("timestamp");
                string strTime = ostampsAA.ToString();
                strTime = strTime.Substring(0, 4) + @"/" + strTime.Substring(4, 2) + @"/" + strTime.Substring(6, 2) + @" " + strTime.Substring(8, 2) + ":" + strTime.Substring(10, 2);
                DateTime tstampAA = System.Convert.ToDateTime(strTime, enUSCulture);
                DateTime texpAA = tstampAA.AddMinutes(System.Convert.ToDouble(oExp));

                if (startTime > texpAA)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        #endregion

    }
}
