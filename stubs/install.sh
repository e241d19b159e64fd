#!/bin/sh
# Stands in for the product's installer (Windows only, not part of this repo). Lays out the
# folders the service works in under ROOT and writes, into ROOT/registry (MONO_REGISTRY_PATH),
# the HealthCheck settings and the empty HPAsset and ActiveCheck lock tokens.
# Usage: stubs/install.sh ROOT
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
ROOT=$(cd "$1" && pwd)
cd "$ROOT"
mkdir -p HealthCheck/tools HealthCheck/guid ActiveCheck/Resources AssetAgent Log
# The tools the asset run copies into place: the script (its stand-in), and empty placeholders
# for the collector and its configuration
cp "$stubs/bin/runAssetAgent.wsf" HealthCheck/tools/
touch HealthCheck/tools/XMLConfig_SystemInfo.ini HealthCheck/tools/XMLConfig_SystemInfoFB.ini HealthCheck/tools/SIAssetExt.exe
# unzip.exe runs in HealthCheck + "tools\", a name that Mono does not map for a working folder
ln -sfn tools 'HealthCheck/tools\'
# The OEM help folders under windir (ROOT/c:/windows): solutions and scripts
mkdir -p c:/windows/Help/OEM/EN c:/windows/help/oem/scripts
ROOT="$ROOT" MONO_REGISTRY_PATH="$ROOT/registry" csharp -e '
string root = Environment.GetEnvironmentVariable("ROOT") + "/";
string cpss = "Software\\" + (IntPtr.Size == 8 ? "Wow6432Node\\" : "") + "Velvito-Calmelix\\CPSS\\";
var hc = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cpss + "HealthCheck");
hc.SetValue("HealthCheckPath", root + "HealthCheck/");
hc.SetValue("ActiveCheckPath", root + "ActiveCheck/");
hc.SetValue("AssetAgentPath", root + "AssetAgent/");
hc.SetValue("SystemInfoPath", root + "AssetAgent/");
hc.SetValue("LogPath", root + "Log/");
hc.SetValue("AslLanguage", "EN");
hc.SetValue("ACServer", "http://localhost/");
hc.SetValue("AutoDownload", 1);
hc.Close();
foreach (string lockName in new string[] { "HPAsset", "ActiveCheck" }) {
    var token = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(cpss + lockName);
    token.SetValue("timestamp", "");
    token.SetValue("expirationtime", "");
    token.Close();
}'
