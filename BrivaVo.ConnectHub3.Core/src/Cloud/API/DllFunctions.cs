using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    /// <summary>
    /// Provides functionalities to manage and retrieve DLL versions and downloads based on container configurations.
    /// </summary>
    public static class DllFunctions
    {
        [JsonObject("GetDefaultAppDllResponse")]
        public class GetDefaultAppDllResponse
        {
            [JsonProperty("defaultApps")]
            public List<string> DefaultApps { get; set; } = new List<string>();

        }

        [JsonObject("DLLVersionResponse")]
        public class DLLVersionResponse
        {
            [JsonProperty("filename")]
            public string FileName { get; set; } = string.Empty;

            [JsonProperty("version")]
            public string Version { get; set; } = string.Empty;
        }

        [JsonObject("DLLBinaryResponse")]
        public class DLLBinaryResponse
        {
            [JsonProperty("filename")]
            public string FileName { get; set; } = string.Empty;

            [JsonProperty("binary")]
            public string Binary { get; set; } = string.Empty;
        }

        [JsonObject("DLLDownloadUrlResponse")]
        public class DLLDownloadUrlResponse
        {
            [JsonProperty("url")]
            public Uri? Url { get; set; }

            [JsonProperty("filename")]
            public string FileName { get; set; } = string.Empty;
        }

        static string GetPathInsideFolder(string basePath, string relativeName)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            string targetFull = Path.GetFullPath(Path.Combine(baseFull, relativeName));
            string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            StringComparison comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (!targetFull.StartsWith(prefix, comparison))
            {
                throw new IOException($"File name '{relativeName}' does not resolve to a location inside the destination folder.");
            }
            return targetFull;
        }

        static HashSet<string> ConvertToFormatedList(HashSet<string> filenames)
        {
            string dllfile = "[a-zA-Z0-9-.]+.dll$";
            string exefile = "[a-zA-Z0-9-.]+.exe$";
            string appdir = "[a-zA-Z0-9-.]+.app$";
            string dylibfile = "[a-zA-Z0-9-.]+.dylib$";

            HashSet<string> newnames = new HashSet<string>();

            foreach (var filename in filenames)
            {
                if (Regex.IsMatch(filename, dllfile))
                {
                    newnames.Add(filename);
                }
                if (OperatingSystem.IsWindows())
                {
                    if (Regex.IsMatch(filename, exefile))
                    {
                        newnames.Add(filename + ".zip"); // exe is not upload
                    }
                }
                else
                {
                    if (Regex.IsMatch(filename, dylibfile))
                    {
                        newnames.Add(filename); // dylib is not zipped (zip for dll is for metadata)
                    }
                    if (Regex.IsMatch(filename, appdir))
                    {
                        newnames.Add(filename + ".zip");
                    }
                }
            }

            return newnames;
        }

        /// <summary>
        /// Retrieves the version of DLLs for a specific series container based on the provided filenames.
        /// </summary>
        /// <param name="filenames">A set of filenames for which the DLL versions are requested. Each filename should be unique.</param>
        /// <param name="container">The specific series container from which to fetch the DLL versions. This parameter identifies the context in which the DLLs are maintained.</param>
        /// <param name="d2cInvoke">A function that takes a JObject as input and returns a Task containing a JObject. This function is used to execute a method-specific operation based on the JObject's content, which includes the necessary parameters for making the request.</param>
        /// <returns>A Task that represents the asynchronous operation. The task result contains a list of DLLVersionResponse objects, each representing the version of a DLL corresponding to the filenames provided. If the operation is not successful, an empty list is returned.</returns>
        public static async Task<List<DLLVersionResponse>> GetSeriesDllVersions(HashSet<string> filenames, string container, Func<JObject, Task<JObject>>? d2cInvoke)
        {
            var dllNamesStr = string.Join(",", ConvertToFormatedList(filenames));

            JObject paramJson = new JObject()
            {
                ["endpoint"] = $"dlls/series/{container}/file/version",
                ["method"] = "Get",
                ["param"] = new JObject() { ["filenames"] = dllNamesStr },
            };

            var result = await (d2cInvoke?.Invoke(paramJson) ?? Task.Run(() => { return new JObject(); }));

            if (result is null || !result.HasValues)
            {
                return new List<DLLVersionResponse>();
            }

            if (result.ContainsKey("result"))
            {
                if (JsonParser.ToObject<bool?>(result["result"]) is bool result_result) // if plugin call returns incorrect type (not a bool), it will be automatically false
                {
                    if (!result_result) // plugin call failed
                    {
                        return new List<DLLVersionResponse>();
                    }
                    if (result.ContainsKey("content"))
                    {
                        var resultContentStr = JsonParser.ToObject<string>(result["content"]);
                        if (resultContentStr is not null)
                        {
                            var versionList = JsonParser.DeserializeObject<List<DLLVersionResponse>>(resultContentStr) ?? new List<DLLVersionResponse>();
                            foreach (var dllVersionRes in versionList)
                            {
                                if (Regex.IsMatch(dllVersionRes.FileName, "[a-zA-Z0-9-.]+.zip$"))
                                {
                                    dllVersionRes.FileName = dllVersionRes.FileName.Replace(".zip", ""); // remove zip extension from fileName to be appended in application checklist
                                }
                            }
                            return versionList;
                        }
                    }
                }
            }

            return new List<DLLVersionResponse>();
        }

        /// <summary>
        /// Downloads series DLLs to the specified path.
        /// </summary>
        /// <param name="filenames">A set of filenames to download.</param>
        /// <param name="container">The container path for the series DLLs.</param>
        /// <param name="path">The destination path for downloaded files.</param>
        /// <param name="d2cInvoke">Function to invoke device-to-cloud communication.</param>
        /// <returns>True if the download list was retrieved and processed, otherwise false.</returns>
        public static async Task<bool> DownloadSeriesDlls(HashSet<string> filenames, string container, string path, Func<JObject, Task<JObject>>? d2cInvoke)
        {
            var dllNamesStr = string.Join(",", ConvertToFormatedList(filenames));
            JObject paramJson = new JObject()
            {
                ["endpoint"] = $"dlls/series/{container}/file/url",
                ["method"] = "Get",
                ["param"] = new JObject() { ["filenames"] = dllNamesStr },
            };

            var result = await (d2cInvoke?.Invoke(paramJson) ?? Task.Run(() => { return new JObject(); }));

            if (result is null || !result.HasValues)
            {
                return false;
            }

            if (result.ContainsKey("result"))
            {
                if (JsonParser.ToObject<bool?>(result["result"]) is bool result_result)
                {
                    if (!result_result)
                    {
                        return false;
                    }
                    if (result.ContainsKey("content"))
                    {
                        var resultContent = JsonParser.ToObject<string>(result["content"]);
                        if (resultContent is not null)
                        {
                            var dllUrlResList = JsonParser.DeserializeObject<List<DLLDownloadUrlResponse>>(resultContent) ?? new List<DLLDownloadUrlResponse>();
                            foreach (var dllUrlRes in dllUrlResList)
                            {
                                try
                                {
                                    string dllFilePath = GetPathInsideFolder(path, dllUrlRes.FileName);
                                    if (Regex.IsMatch(dllUrlRes.FileName, "[a-zA-Z0-9-.]+.zip$") && File.Exists(dllFilePath))
                                    {
                                        File.Delete(dllFilePath);
                                    }
                                    // Save dll
                                    using var client = new HttpClient() { Timeout = new TimeSpan(0, 10, 0) }; // for specific one file timeout of 600 seconds a client is required
                                    var dllBytes = await client.GetByteArrayAsync(dllUrlRes.Url);
                                    await File.WriteAllBytesAsync(dllFilePath, dllBytes);

                                    if (Regex.IsMatch(dllUrlRes.FileName, "[a-zA-Z0-9-.]+.zip$"))
                                    {
                                        // remove target directory
                                        string unzipDir = GetPathInsideFolder(path, dllUrlRes.FileName.Replace(".zip", ""));
                                        if (Directory.Exists(unzipDir))
                                        {
                                            Directory.Delete(unzipDir, true);
                                        }
                                        // Save zipped dll
                                        ZipFile.ExtractToDirectory(dllFilePath, path, true);
                                    }
                                }
                                catch
                                {
                                    Utility.Log.logger.Info($"Failed to download {dllUrlRes.FileName}.");
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Retrieves the version information for default DLLs in a specified container.
        /// </summary>
        /// <param name="containerName">The name of the container to query for DLL versions.</param>
        /// <param name="filenames">A set of filenames to check for versions within the specified container.</param>
        /// <param name="d2cInvoke">A function that takes a JObject as input and returns a Task containing a JObject. This function is used to execute the C2D (Cloud to Device) invocation.</param>
        /// <returns>A task representing the asynchronous operation. The task result contains a list of DLLVersionResponse objects, each representing the version of a DLL found within the specified container. If the operation fails or no matching DLLs are found, the list will be empty.</returns>
        public static async Task<List<DLLVersionResponse>> GetDefaultDllVersions(string containerName, HashSet<string> filenames, Func<JObject, Task<JObject>>? d2cInvoke)
        {
            var dllNamesStr = string.Join(",", ConvertToFormatedList(filenames));

            JObject paramJson = new JObject()
            {
                ["endpoint"] = $"dlls/default/{containerName}/file/version",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["filenames"] = dllNamesStr
                }
            };

            var result = await (d2cInvoke?.Invoke(paramJson) ?? Task.Run(() => { return new JObject(); }));
            if (result is null || !result.HasValues)
            {
                return new List<DLLVersionResponse>();
            }
            if (result.ContainsKey("result"))
            {
                if (JsonParser.ToObject<bool?>(result["result"]) is bool result_result) // if plugin call returns incorrect type (not a bool), it will be automatically false
                {
                    if (!result_result) // plugin call failed
                    {
                        return new List<DLLVersionResponse>();
                    }
                    if (result.ContainsKey("content"))
                    {
                        var resultContentStr = JsonParser.ToObject<string>(result["content"]);
                        if (resultContentStr is not null)
                        {
                            var versionList = JsonParser.DeserializeObject<List<DLLVersionResponse>>(resultContentStr) ?? new List<DLLVersionResponse>();
                            foreach (var dllVersionRes in versionList)
                            {
                                if (Regex.IsMatch(dllVersionRes.FileName, "[a-zA-Z0-9-.]+.zip$"))
                                {
                                    dllVersionRes.FileName = dllVersionRes.FileName.Replace(".zip", ""); // remove zip extension from fileName to be appended in application checklist
                                }
                            }
                            return versionList;
                        }
                    }
                }
            }
            return new List<DLLVersionResponse>();
        }

        /// <summary>
        /// Downloads default DLLs to the specified path.
        /// </summary>
        /// <param name="containerName">The name of the container holding the DLLs.</param>
        /// <param name="filenames">A set of filenames to download.</param>
        /// <param name="path">The destination path for downloaded files.</param>
        /// <param name="d2cInvoke">Function to invoke device-to-cloud communication.</param>
        /// <returns>True if all files are downloaded successfully, otherwise false.</returns>
        /// <exception cref="Exception">Throws an exception if there are issues downloading the files.</exception>
        public static async Task<bool> DownloadDefaultDlls(string containerName, HashSet<string> filenames, string path, Func<JObject, Task<JObject>>? d2cInvoke)
        {
            var dllNamesStr = string.Join(",", ConvertToFormatedList(filenames));

            JObject paramJson = new JObject()
            {
                ["endpoint"] = $"dlls/default/{containerName}/file/binary",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["filenames"] = dllNamesStr
                }
            };

            var result = await (d2cInvoke?.Invoke(paramJson) ?? Task.Run(() => { return new JObject(); }));

            if (result is null || !result.HasValues)
            {
                return false;
            }

            if (result.ContainsKey("result"))
            {
                if (JsonParser.ToObject<bool?>(result["result"]) is bool result_result) // if plugin call returns incorrect type (not a bool), it will be automatically false
                {
                    if (!result_result) // plugin call failed
                    {
                        return false;
                    }
                    if (result.ContainsKey("content"))
                    {
                        var resultContent = JsonParser.ToObject<string>(result["content"]);
                        if (resultContent is not null)
                        {
                            var dllBinaryResList = JsonParser.DeserializeObject<List<DLLBinaryResponse>>(resultContent) ?? new List<DLLBinaryResponse>();
                            foreach (var dllBinaryRes in dllBinaryResList)
                            {
                                string dllFilePath = GetPathInsideFolder(path, dllBinaryRes.FileName);
                                byte[] binaries = Convert.FromBase64String(dllBinaryRes.Binary);
                                if (Regex.IsMatch(dllBinaryRes.FileName, "[a-zA-Z0-9-.]+.zip$") && File.Exists(dllFilePath))
                                {
                                    File.Delete(dllFilePath);
                                }
                                // Save dll
                                using (var fs = new FileStream(dllFilePath, FileMode.Create, FileAccess.Write))
                                {
                                    fs.Write(binaries, 0, binaries.Length);
                                }
                                if (Regex.IsMatch(dllBinaryRes.FileName, "[a-zA-Z0-9-.]+.zip$"))
                                {
                                    // remove target directory
                                    string unzipDir = GetPathInsideFolder(path, dllBinaryRes.FileName.Replace(".zip", ""));
                                    if (Directory.Exists(unzipDir))
                                    {
                                        Directory.Delete(unzipDir, true);
                                    }
                                    // Save zipped dll
                                    ZipFile.ExtractToDirectory(dllFilePath, path, true);
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static async Task<List<DLLVersionResponse>> GetDefaultDllList(string containerName, Func<JObject, Task<JObject>>? d2cInvoke)
        {
            JObject paramJson = new JObject()
            {
                ["endpoint"] = $"dlls/default/{containerName}/file/list",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                }
            };

            var result = await (d2cInvoke?.Invoke(paramJson) ?? Task.Run(() => { return new JObject(); }));

            if (result is null || !result.HasValues)
            {
                return new List<DLLVersionResponse>();
            }

            if (result.ContainsKey("result"))
            {
                if (JsonParser.ToObject<bool?>(result["result"]) is bool result_result) // if plugin call returns incorrect type (not a bool), it will be automatically false
                {
                    if (!result_result) // plugin call failed
                    {
                        return new List<DLLVersionResponse>();
                    }
                    if (result.ContainsKey("content"))
                    {
                        var resultContentStr = JsonParser.ToObject<string>(result["content"]);
                        if (resultContentStr is not null)
                        {
                            var versionList = JsonParser.DeserializeObject<List<DLLVersionResponse>>(resultContentStr) ?? new List<DLLVersionResponse>();
                            foreach (var dllVersionRes in versionList)
                            {
                                if (Regex.IsMatch(dllVersionRes.FileName, "[a-zA-Z0-9-.]+.zip$"))
                                {
                                    dllVersionRes.FileName = dllVersionRes.FileName.Replace(".zip", ""); // remove zip extension from fileName to be appended in application checklist
                                }
                            }
                            return versionList;
                        }
                    }
                }
            }
            return new List<DLLVersionResponse>();
        }

        public static async Task<List<string>?> GetDefaultAppDllList(Func<JObject, Task<JObject>>? d2cInvoke)
        {
            JObject param = new JObject()
            {
                ["endpoint"] = "dll/defaultapp",
                ["method"] = "Get",
                ["param"] = new JObject() { ["platform"] = OperatingSystem.IsWindows() ? "windows" : "maccatalyst" }
            };
            var response = await (d2cInvoke?.Invoke(param) ?? Task.Run(() => { return new JObject(); }));
            if (response is null || !response.HasValues)
            {
                return null;
            }

            bool isResult = false;
            if (response.ContainsKey("result"))
            {
                if (JsonParser.ToObject<bool?>(response["result"]) is bool result_result) // if plugin call returns incorrect type (not a bool), it will be automatically false
                {
                    isResult = result_result;
                }
            }
            if (!isResult)
            {
                return null;
            }
            GetDefaultAppDllResponse? defaultAppResponse = null;
            if (response.ContainsKey("content"))
            {
                var content = JsonParser.ToObject<string?>(response["content"]);
                if (content != null)
                {
                    defaultAppResponse = JsonParser.DeserializeObject<GetDefaultAppDllResponse?>(content);
                }
            }
            return defaultAppResponse?.DefaultApps;
        }
    }
}
