/*
 * Asks the cloud for the latest hub release for the current platform. The reported version string
 * and installer link are cached in two static properties that all callers share. CheckHubUpdate
 * sends the request built by CreateConnectHubVersionParam, parses the content, updates both
 * properties and returns whether the running version is older. Both properties keep their initial
 * values until a response reaches the parsing step.
 */
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    public static class ConnectHubVersionChecker
    {
        public static string ConnectHubLatestVersion {
            get => _version;
            set {
                if (_version == value)
                {
                    return;
                }
                _version = value;
            }
        }
        static string _version = "0.0.0.0";
        public static Uri ConnectHubInstallerUrl {
            get => _connectHubInstallerUrl;
            set {
                if (_connectHubInstallerUrl == value)
                {
                    return;
                }
                _connectHubInstallerUrl = value;
            }
        }
        /// <summary>
        /// The default link depends on the OS: Windows gets the zip setup, every other platform
        /// gets the dmg installer.
        /// </summary>
        static Uri _connectHubInstallerUrl = new Uri(OperatingSystem.IsWindows() ? "https://downloadcenter.example/contents/software_parts/BrivaVo_Connect_Setup.zip" : "https://downloadcenter.example/contents/software_parts/BrivaVoConnectHub-installer.dmg");

        public static JObject CreateConnectHubVersionParam()
        {
            return new JObject()
            {
                ["endpoint"] = "connecthubs/versions/latest",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["platform"] = OperatingSystem.IsWindows() ? "windows" : "maccatalyst"
                }
            };
        }

        public static async Task<bool> CheckHubUpdate(Func<JObject, Task<JObject>> d2CInvoke, Version currentVersion)
        {
            var response = await d2CInvoke.Invoke(CreateConnectHubVersionParam());
            if (response is null || !response.HasValues)
            {
                return false;
            }
            // Only an explicit false stops here; a missing or non-boolean result still goes on to
            // parse "content".
            if (JsonParser.ToObject<bool?>(response["result"]) is bool isExecuted)
            {
                if (!isExecuted)
                {
                    return false;
                }
            }
            try
            {
                // "content" carries a JSON string, so it is parsed a second time into an object
                // with "version" and "url" entries.
                JObject latestVersionJObject = JsonParser.FromObject<JObject>(JsonParser.ToObject<string>(response["content"])) ?? new JObject();
                // The property is set before the Version constructor runs, so an unparseable
                // string is still stored even though the method then returns false.
                ConnectHubLatestVersion = JsonParser.ToObject<string>(latestVersionJObject["version"]) ?? "0.0.0.0";
                Version latestVersion = new Version(ConnectHubLatestVersion);
                ConnectHubInstallerUrl = new Uri(JsonParser.ToObject<string>(latestVersionJObject["url"]) ?? (OperatingSystem.IsWindows() ? "https://downloadcenter.example/contents/software_parts/BrivaVo_Connect_Setup.zip" : "https://downloadcenter.example/contents/software_parts/BrivaVoConnectHub-installer.dmg"));
                return currentVersion < latestVersion;
            }
            catch
            {
                // Any parse, Version or Uri failure yields false, and properties already assigned
                // above keep their new values.
                return false;
            }
        }
    }
}
