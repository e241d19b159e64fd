/*
 * Reads the Health Check settings from a key under HKEY_LOCAL_MACHINE and writes back only the
 * LastRun stamp. Each getter opens the key anew, so every call sees the current registry. Being
 * serializable, an instance returned by getXmlFields reaches a remote caller as a copy holding its
 * six public fields.
 */
using System;
using Microsoft.Win32;

namespace CallaVio
{
    /// <summary>
    /// The Health Check settings, read from the HealthCheck key on each call, and the fields that
    /// getXmlFields returns to a remote caller.
    /// </summary>
    [Serializable]
    public class csSettings
    {
        public String strSerial;
        public String strMfgSku;
        public String strStatus;
        public String strStatusDesc;
        public int iSevRec;
        public int iSevCrit;

        //A 32-bit install keeps its keys under Wow6432Node when seen from a 64-bit process
        public String set64BitPath()
        {
            // An 8-byte IntPtr means a 64-bit process, which gives
            // Software\Wow6432Node\...\HealthCheck; a 32-bit process gets an empty segment
            // instead.
            if (IntPtr.Size == 8)
            {
                return "Wow6432Node\\";
            }
            return "";
        }

        private String getSettingsKey()
        {
            return "Software\\" + set64BitPath() + "Velvito-Calmelix\\CPSS\\HealthCheck";
        }

        private Object getSetting(String strName)
        {
            // A value absent from the key comes back as null, so the string getters then return
            // null.
            return Registry.LocalMachine.OpenSubKey(getSettingsKey()).GetValue(strName);
        }

        public String getHealthCheckPath()
        {
            return (String)getSetting("HealthCheckPath");
        }

        public String getActiveCheckPath()
        {
            return (String)getSetting("ActiveCheckPath");
        }

        public String getAssetAgentPath()
        {
            return (String)getSetting("AssetAgentPath");
        }

        public String getSystemInfoPath()
        {
            return (String)getSetting("SystemInfoPath");
        }

        public String getLogPath()
        {
            return (String)getSetting("LogPath");
        }

        public String AslLanguage
        {
            get { return (String)getSetting("AslLanguage"); }
        }

        public String getACServer
        {
            get { return (String)getSetting("ACServer"); }
        }

        public bool hcAutoDownload()
        {
            // AutoDownload must be stored as a DWORD, because the unboxing cast throws for a
            // string or a missing value; only 1 counts as on.
            return (int)getSetting("AutoDownload") == 1;
        }

        public void setHealthCheckLastRun()
        {
            // The key is opened writable, and the stamp is local time to the minute in twelve
            // digits, year first.
            Registry.LocalMachine.OpenSubKey(getSettingsKey(), true).SetValue("LastRun", DateTime.Now.ToString("yyyyMMddHHmm"));
        }
    }
}
