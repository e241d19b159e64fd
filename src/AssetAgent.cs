using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Xml.XPath;
using System.Globalization;


namespace CallaVio
{
	/// <summary>
	/// Runs the asset collection script once any active health check has cleared. A
	/// timestamp/expiration pair under the HPAsset key keeps two runs from overlapping.
	/// </summary>
	class AssetAgent
	{  
        private String strNodes = "";
        private String strStatus = "Ok";
        private String strStatusDesc = "";
        private String strXml = "";
        private Process batchProcess; 
        private String strSerial = "";
        private String strMfgSku = "";
        private String strCustomer = "";
        private bool bLimitedResults;
        private csSettings HCSettings = new csSettings();
        private int fileExcCount;

		/// <summary>
		/// When isLimited is true the script gets "/limited" and the SystemInfoSI.xml copy is
		/// skipped.
		/// </summary>
		internal void runAssetAgent(bool isLimited)
		{  
			try
			{   
                bLimitedResults = isLimited;

				// Each wait goes round this loop again, with no upper bound, so it does not deepen
				// the stack however long the health check stays active.
				bool bWait;
				do
				{
					bWait = false;
				
					if (isHealthCheckRunning())
					{   
						Thread.Sleep(10000);
						bWait = true;
					
					}
					else
					{   
						//The service isnt running here, continue with the Asset Agent
					
						//Write tokens for expiration and timestamp
						CultureInfo culture = new CultureInfo("en-US");
                        DateTime oTimeNow = DateTime.Now;
                        String strExpirationTime = "10";
						// This must stay in yyyyMMddHHmm form, because the reader slices it at offsets
						// 0, 4, 6, 8 and 10. Any other layout would throw, or would parse to the wrong
						// minute.
						String strTimestamp = oTimeNow.ToString("yyyyMMddHHmm");                                                    
					
						//Create registry tokens to avoid multiple SA running
                        if (Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset").GetValue("timestamp") != null && Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset").GetValue("expirationtime") != null)
						{   
                            Object oExp = Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset").GetValue("expirationtime");
                            Object oStamp = Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset").GetValue("timestamp");
							// Empty tokens mean the previous run released the lock, so this run
							// proceeds at once.
							if (oStamp.ToString().Length > 0 && oExp.ToString().Length > 0)
							{   
							
								//First get the value
								String strTimestampExp = oStamp.ToString();
							
								//Then format it
								strTimestampExp = strTimestampExp.Substring(0, 4) + "/" + strTimestampExp.Substring(4, 2) + "/" + strTimestampExp.Substring(6, 2) + " " + strTimestampExp.Substring(8, 2) + ":" + strTimestampExp.Substring(10, 2);
							
								//Parse it, then add the expiration time
								DateTime datePrior = Convert.ToDateTime(strTimestampExp, culture);
                                // The stored stamp plus the expiration minutes gives the end of the
                                // lock window. A stamp of 12:00 with an expiration of 10 lets a new
                                // run start only after 12:10. Until then this instance keeps waiting.
                                DateTime dateLater = datePrior.AddMinutes(Convert.ToDouble(oExp));

                                if (oTimeNow > dateLater)
								{   
									//Its time to run the AA
									//Set the timestamp, delete contents when the AA is done
                                    Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("timestamp", strTimestamp);
                                    Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("expirationtime", strExpirationTime);

								
									//Run the AA method here
									executeAssetAgent();
									//End
								}
								else
								{   
									//Wait before checking again for running HC or expiration
								
									Thread.Sleep(10000);
									//Start over
									bWait = true;
									//End
								}
							}
							else
							{  
							
								//Set the timestamp, delete contents when the AA is done
                                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("timestamp", strTimestamp);
                                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("expirationtime", strExpirationTime);
							
								//Run the AA method here
								executeAssetAgent();
								 //End
							}
						}
						else
						{  
							//Set the timestamp, delete contents when the AA is done
                            Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("timestamp", strTimestamp);
                            Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("expirationtime", strExpirationTime);
						
							//Run the AA method here
							executeAssetAgent();
							//End
						}
					}
				} while (bWait);
			}
			catch (Exception e)
			{   
                // Any failure clears both tokens to empty. Empty values take the branch that runs
                // immediately, so one failed run does not lock out later runs.
                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("timestamp", "");
                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("expirationtime", "");
			} 
		}
		
		/// <summary>
		/// Returns true only while the ActiveCheck key has a non-empty timestamp that is still
		/// inside its window. A missing key means no check is running.
		/// </summary>
		private Boolean isHealthCheckRunning()
		{   
			//Determine if a health check is currently running
            RegistryKey HCRegistry = Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\ActiveCheck");
			
			
			if (HCRegistry != null )
			{   
                String strTimestampExp = (String)HCRegistry.GetValue("timestamp", "");
				
				//Get the value of the token and check the expiration window
				if (strTimestampExp.Length > 0 && ActiveCheckSemaphor())
				{   
						//Yes there is an active check running
						return true;
				}
				else
				{   
						//Ok no health check running
						return false;
				} 
			}
			else
			{   
					//Ok no health check running
					return false;
			}
		}
		
		/// <summary>
		/// Returns true while the current time is at or before the token's timestamp plus its
		/// expiration minutes.
		/// </summary>
		private Boolean ActiveCheckSemaphor()
		{   
			bool bActiveHC;
			DateTime datePrior;
			String strTimestampExp;
			
			try
			{   
				//Determine if we are still in the expiration window
				CultureInfo culture = new CultureInfo("en-US");
                DateTime oTimeNow = DateTime.Now;
                Object oExp = Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\ActiveCheck").GetValue("expirationtime");
                Object oStamp = Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\ActiveCheck").GetValue("timestamp");
				
                strTimestampExp = oStamp.ToString();
				
				//Then format it
				strTimestampExp = strTimestampExp.Substring(0, 4) + "/" + strTimestampExp.Substring(4, 2) + "/" + strTimestampExp.Substring(6, 2) + " " + strTimestampExp.Substring(8, 2) + ":" + strTimestampExp.Substring(10, 2);
				
				//Parse it, then add the expiration time
				datePrior = Convert.ToDateTime(strTimestampExp, culture);
                DateTime dateLater = datePrior.AddMinutes(Convert.ToDouble(oExp));
				
				if (oTimeNow > dateLater)
				{   
					//Its time to continue on, token expired
					bActiveHC = false;
				}
				else
				{   
					//We need to wait till this health check is finished...still inside the expiration window
					bActiveHC = true;
				} 
			}
			catch
			{   
				// A missing or unparsable ActiveCheck token counts as not running, so a broken
				// token never blocks the asset run.
				bActiveHC = false;
			}
			
			return bActiveHC;
		}
		
		/// <summary>
		/// Reads the serial and model from hpasset.xml. A missing node makes InnerText throw on
		/// null, so the caller must handle that exception.
		/// </summary>
		internal csSettings getXmlFields()
		{   
			bool bOldEPC = false;

            //Read the serial number and model from the asset xml file
            XmlDocument docSsInfoXml = new XmlDocument();
            docSsInfoXml.Load(HCSettings.getAssetAgentPath() + "hpasset.xml");

            //Ok we have an xml file, read the fields
            strSerial = docSsInfoXml.SelectSingleNode("CIM/MESSAGE/MULTIREQ/SIMPLEREQ/IMETHODCALL/IPARAMVALUE/INSTANCE[@CLASSNAME='Win32_ComputerSystemProduct']/PROPERTY[@NAME='IdentifyingNumber']/VALUE").InnerText;
            strMfgSku = docSsInfoXml.SelectSingleNode("CIM/MESSAGE/MULTIREQ/SIMPLEREQ/IMETHODCALL/IPARAMVALUE/INSTANCE[@CLASSNAME='Win32_ComputerSystem']/PROPERTY[@NAME='Model']/VALUE").InnerText;
			
			// A model with text in parentheses is reduced to that text, as "Model (ABC123)"
			// becomes "ABC123". A '(' at position 0 is ignored because the test is > 0.
			if (strMfgSku.IndexOf("(",0) > 0)
			{   
				int start = strMfgSku.IndexOf("(",0) + 1;
				strMfgSku = strMfgSku.Substring(start, strMfgSku.IndexOf(")",0) - start);
				bOldEPC = true;
				
			}
			
			// The '#' trimming is skipped when the parentheses form already matched.
			if (strMfgSku.IndexOf("#", 0) > 0 && !bOldEPC)
			{   
				int i = strMfgSku.IndexOf("#");
				int start = strMfgSku.LastIndexOf(" ",i) + 1;
                // This keeps the word that holds '#' plus the three characters after it. For "Pro
                // 1234 AB1#XYZ", '#' is at 12 and the word starts at 9, so the length is 12 - 9 +
                // 4 = 7, giving "AB1#XYZ". Fewer than three characters after '#' makes Substring
                // throw.
                int len = strMfgSku.IndexOf("#", 0) - start + 4;
				strMfgSku = strMfgSku.Substring(start, len);
			}
			
			csSettings csSettings = new csSettings();
			csSettings.strMfgSku = strMfgSku;
			csSettings.strSerial = strSerial;
			csSettings.strStatus = strStatus;
			csSettings.strStatusDesc = strStatusDesc;
			
			
            return csSettings;
		}

        /// <summary>
        /// Places any missing tool files, clears the old output, then launches the script and waits
        /// for it.
        /// </summary>
        internal void executeAssetAgent()
        {
            try
            {
                try
                {
                    //copy runAssetAgent.wsf if necessary
                    if (!File.Exists(HCSettings.getActiveCheckPath() + "runAssetAgent.wsf"))
                    {
                        // The existing copy is never overwritten. A failed copy is ignored, and
                        // the run goes on with whatever is already in place.
                        File.Copy(HCSettings.getHealthCheckPath() + "tools\\runAssetAgent.wsf", HCSettings.getActiveCheckPath() + "runAssetAgent.wsf");

                    }
                }
                catch
                {
                }

                try
                {
                    //copy XMLConfig_SystemInfo.ini if necessary
                    if (!File.Exists(HCSettings.getAssetAgentPath() + "XMLConfig_SystemInfo.ini"))
                    {
                        File.Copy(HCSettings.getHealthCheckPath() + "tools\\XMLConfig_SystemInfo.ini", HCSettings.getAssetAgentPath() + "XMLConfig_SystemInfo.ini");

                    }
                }
                catch
                {
                }

                try
                {
                    //copy XMLConfig_SystemInfoFB.ini if necessary
                    if (!File.Exists(HCSettings.getAssetAgentPath() + "XMLConfig_SystemInfoFB.ini"))
                    {
                        File.Copy(HCSettings.getHealthCheckPath() + "tools\\XMLConfig_SystemInfoFB.ini", HCSettings.getAssetAgentPath() + "XMLConfig_SystemInfoFB.ini");

                    }
                }
                catch
                {
                }

                try
                {
                    //copy SIAssetExt.exe if necessary
                    if (!File.Exists(HCSettings.getAssetAgentPath() + "SIAssetExt.exe"))
                    {
                        File.Copy(HCSettings.getHealthCheckPath() + "tools\\SIAssetExt.exe", HCSettings.getAssetAgentPath() + "SIAssetExt.exe");

                    }
                }
                catch
                {
                }

                //Check to see that the file exist, if the file exist delete it, then rewrite it
                if (File.Exists(HCSettings.getSystemInfoPath() + "SystemInfoAA.xml"))
                {
                    try
                    {
                        // The old output is removed first, so a stale file cannot be taken for
                        // this run's result.
                        File.Delete(HCSettings.getSystemInfoPath() + "SystemInfoAA.xml");
                    }
                    catch (IOException)
                    {
                        //Do loop again
                        if (fileExcCount > 3)
                            return;
                        fileExcCount = fileExcCount + 1;
                        Thread.Sleep(3000);
                        executeAssetAgent();
                        return;
                    }
                }

                ProcessStartInfo info = new ProcessStartInfo();
                if (bLimitedResults)
                {
                    info.Arguments = "/limited";
                }

                // The .wsf file is opened through its shell association. The bare name resolves
                // against the working directory set below.
                info.FileName = "runAssetAgent.wsf";
                info.WorkingDirectory = HCSettings.getActiveCheckPath();

                //Spawn another process which will launch the cscript
                batchProcess = new Process();
                batchProcess.StartInfo = info;

                //Add the exit event handler
                batchProcess.EnableRaisingEvents = true;
                batchProcess.Exited += new System.EventHandler(AAProcessExited);

                batchProcess.Start();

                // This blocks the caller until the script ends, so runAssetAgent does not return
                // while collection is still in progress.
                batchProcess.WaitForExit();
   
            }
            catch (Exception e)
            {
                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("timestamp", "");
                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("expirationtime", "");
            }
        }

        /// <summary>
        /// Runs when the script exits. It releases the HPAsset lock and, for full runs only, copies
        /// SystemInfoAA.xml to SystemInfoSI.xml, then writes HealthCheckAA.xml through filterXml.
        /// Loading and saving through XmlDocument means a malformed file throws and no copy is
        /// written. Every error here is swallowed.
        /// </summary>
        private void AAProcessExited(Object source, EventArgs e)
        {
            try
            {
                batchProcess.Close(); 
                batchProcess.Dispose();

                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("timestamp", "");
                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("expirationtime", "");

                if (!bLimitedResults)
                {
                    String temp = File.ReadAllText(HCSettings.getSystemInfoPath() + "SystemInfoAA.xml");

                    XmlDocument doc = new XmlDocument();
                    // Parsing before saving keeps a non-XML file from being copied as
                    // SystemInfoSI.xml.
                    doc.LoadXml(temp);
                    doc.Save(HCSettings.getSystemInfoPath() + "SystemInfoSI.xml");
                }

                filterXml();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps only the ComputerSystemProduct and OperatingSystem instances and writes them to
        /// HealthCheckAA.xml, but only when the model parses to a non-empty value. Otherwise the
        /// status fields record the failure.
        /// </summary>
        private void filterXml()
        {
            Boolean blnIsGood = false;
            // Closing the process inside the exit handler lets Mono raise Exited a second time,
            // so the handler can run twice for one run: each call starts afresh.
            strNodes = "";

            try
            {
                // The lock is released before parsing, so a parse failure below still leaves the
                // next run free to start.
                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("timestamp", "");
                Registry.LocalMachine.OpenSubKey("Software\\" + HCSettings.set64BitPath() + "Velvito-Calmelix\\CPSS\\HPAsset", true).SetValue("expirationtime", "");

                XmlDocument docSsInfoXmlSa = new XmlDocument();
                docSsInfoXmlSa.Load(HCSettings.getAssetAgentPath() + "SystemInfoAA.xml");
				
				strMfgSku = docSsInfoXmlSa.SelectSingleNode("CIM/MESSAGE/MULTIREQ/SIMPLEREQ/IMETHODCALL/IPARAMVALUE/INSTANCE[@CLASSNAME='Win32_ComputerSystem']/PROPERTY[@NAME='Model']/VALUE").InnerText;              

                //Now get the portion I want
                XmlNodeList xnList;

                //Get the manufacturer
                string strManufacturer = docSsInfoXmlSa.SelectSingleNode("CIM/MESSAGE/MULTIREQ/SIMPLEREQ/IMETHODCALL/IPARAMVALUE/INSTANCE[@CLASSNAME='Win32_ComputerSystemProduct']/PROPERTY[@NAME='Vendor']/VALUE").InnerText;
				
				if (strManufacturer == null)
				{   
					//This is an invalid output HPAssetAdvisory had trouble gathering asset 
					blnIsGood = false;
				}
				else
				{    
                    string strXPath = "[@CLASSNAME='Win32_ComputerSystemProduct' or @CLASSNAME='Win32_OperatingSystem']";
						
						xnList = docSsInfoXmlSa.SelectNodes("CIM/MESSAGE/MULTIREQ/SIMPLEREQ/IMETHODCALL/IPARAMVALUE/INSTANCE" + strXPath);
						
						
						if (strMfgSku != null)
						{    
							//Check for paranthesis and compensate the 8500/9100 older products
								bool bOldEPC = false;
								if (strMfgSku.IndexOf("(",0) > 0)
								{   
									int start = strMfgSku.IndexOf("(",0) + 1;
									strMfgSku = strMfgSku.Substring(start, strMfgSku.IndexOf(")",0) - start);
									bOldEPC = true;
									
								}
								
								if (strMfgSku.IndexOf("#", 0) > 0 && !bOldEPC)
								{   
									int i = strMfgSku.IndexOf("#");
									int start = strMfgSku.LastIndexOf(" ",i) + 1;
                                    int len = strMfgSku.IndexOf("#", 0) - start + 4;
									strMfgSku = strMfgSku.Substring(start, len);
								}
								
								if (strMfgSku.Length > 0)
								{  
									//Only append to the strXml and generate an xml here
									int icount = xnList.Count;
									for(int i = 0; i < icount; i++)
									{   
										strNodes = strNodes + xnList.Item(i).OuterXml;
									}
									
									strNodes = "<HC_Asset>" + strNodes + "</HC_Asset>";
									blnIsGood = true;
									
								}
								else
								{   
									//This is an invalid output HPAssetAdvisory had trouble gathering asset                                
									
									strNodes = "<HC_Asset></HC_Asset>";
									strStatus = "Fail";
									strStatusDesc = "Error ocurred on the client.  The product Id could not be parsed.";
									blnIsGood = false;
								}
					}
					else
					{   
						//This is an invalid output HPAssetAdvisory had trouble gathering asset
						
						strNodes = "<HC_Asset></HC_Asset>";
						strStatus = "Fail";
						strStatusDesc = "Error ocurred on the client.  The product Id could not be parsed.";
						blnIsGood = false;
					}
				}	
            }
            catch (Exception e)
            {   
                //Because this assumes everything ok, change the string.
                //All error returns are 'Fail' or return nothing.
                strNodes = "<HC_Asset>" + e.Message + "</HC_Asset>";
                // Every error path sets strStatus to "Fail". The exception message is also
                // embedded in strNodes.
                strStatus = "Fail";
                strStatusDesc = "Error ocurred on the client.  Client connected but XML was missing or malformed. Eror: " + e.Message;                               
            }
            
            if (blnIsGood)
            {
                XmlDocument docOut = new XmlDocument();
                docOut.LoadXml("<?xml version='1.0'?><HealthCheck>" + strNodes + "</HealthCheck>");

                //Write an output xml file to the log folder
                docOut.Save(HCSettings.getLogPath() + "HealthCheckAA.xml");
            }                        
        }
    }
}
