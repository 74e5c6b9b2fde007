/*
 * Keeps the local plug-in folder and decides how each requested library is fetched or
 * version-checked. Names found in the cloud's default list go through the shared container calls.
 * All other names go through the per-model calls, keyed by the version of the assembly that holds
 * PrinterModel. Both paths send their requests through one cloud invoke delegate. The default list
 * and the app list are fetched once and cached until a caller forces a refresh, and local versions
 * are read from file metadata or, for macOS app bundles, from Info.plist.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Cloud.API;
// The WPF app compiles this file too (CONNECTHUB_WPF) and has its own RebootApp.
#if CONNECTHUB_WPF
using BrivaVo.ConnectHub.WPF.Utility;
#else
using BrivaVo.ConnectHub3.Maui.Utility;
#endif
using BrivaVo.CommonUtility;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer
{
	public class DLLManagerInitializer : IDLLManagerInitializer
	{
		/// <summary>
		/// Resolved once, when the class is first used, from the container's cloud uploader; every
		/// instance and every download or version request reuses this one delegate.
		/// </summary>
		static Func<JObject, Task<JObject>> d2cInvoke = DIContainer.CloudUploaderInstance().D2CInvoke;
		 
		/// <summary>
		/// Every lookup joins this folder with the requested name, so a name may carry a subfolder
		/// but must match how the file is stored.
		/// </summary>
		readonly string _folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect/dlls");
		readonly string _container = "defaultdll2";
		/// <summary>
		/// Set once in the constructor; its first three parts form the version segment of per-model
		/// requests.
		/// </summary>
		readonly Version _commonDLLVersion;
		/// <summary>
		/// Filled lazily by GetDefaultDllVersions and kept as the cache for later calls.
		/// </summary>
		Dictionary<string, Version> defaultDllDictionary;
		List<string>? defaultAppDllList;

		public DLLManagerInitializer()
		{
			// The folder must exist before any listing or loading here, because Directory.GetFiles
			// throws on a missing folder.
			PrepareFolder();
			_commonDLLVersion = GetCommonDLLVersion();

		}

		void PrepareFolder()
		{
			if(Directory.Exists(_folderPath) == false) {
				Directory.CreateDirectory(_folderPath);
			}
		}

		/// <summary>
		/// Returns false as soon as one step fails, so a failed default download means the
		/// per-model step is never tried. Both steps receive the full name set; the flags only
		/// decide which steps run.
		/// </summary>
		public async Task<bool> DownloadDLLs(HashSet<string> dllNames)
		{
			bool b_default = false;
			bool b_series = false;

			// ディクショナリに含まれるキーを参照して、ダウンロードするDll名を仕分け。
			var defaultDllDictionary = await GetDefaultDllVersions();
			// One matching name is enough to turn a step on, so a mixed set runs both steps and an
			// empty set runs none and returns true.
			foreach(var n in dllNames) {
				if(defaultDllDictionary.ContainsKey(n)) {
					b_default = true;
				}
				else {
					b_series = true;
				}
			}

			if(b_default) {
				// 共通Dll
				var b = await DllFunctions.DownloadDefaultDlls(
					_container,
					dllNames,
					_folderPath,
					d2cInvoke
				);
				if(b == false) {
					return false;
				}
			}

			if(b_series) {
				// 機種初期化
				var postfix = OperatingSystem.IsWindows() ? "" : "-maccatalyst";
				var ver = $"{_commonDLLVersion.Major}-{_commonDLLVersion.Minor}-{_commonDLLVersion.Build}{postfix}";
				string gRPC = OperatingSystem.IsWindows() ?  "EVLEBEX.gRPC.exe" : "RDGgRPCMac.app";
				if(dllNames.Contains(gRPC)) {
					// gRPC.exeが起動中のままダウンロードすると、古いプロセスのgRPC通信がハングアップして、機種を検索できない。
					RebootApp.KillgRPCProcess();
				}
				// EVLEBEXSetup2などの、個別管理しているdllをダウンロードする。
				var b = await DllFunctions.DownloadSeriesDlls(
					dllNames,
					ver,
					_folderPath,
					d2cInvoke
				);
				if(b == false) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Uses the same split as DownloadDLLs and merges both answers into one dictionary keyed by
		/// file name.
		/// </summary>
		public async Task<Dictionary<string, Version>> GetLatestVersions(HashSet<string> dllNames)
		{
			bool b_default = false;
			bool b_series = false;

			// ディクショナリに含まれるキーを参照して、ダウンロードするDll名を仕分け。
			var defaultDllDictionary = await GetDefaultDllVersions();
			foreach (var n in dllNames) {
				if (defaultDllDictionary.ContainsKey(n)) {
					b_default = true;
				}
				else {
					b_series = true;
				}
			}

			var versions = new Dictionary<string, Version>();
			if (b_default) {
				// 共通Dll
				var ret = await DllFunctions.GetDefaultDllVersions(
					_container,
					dllNames,
                    d2cInvoke
                );

				// Add throws if the same file name comes back twice, and Version.Parse throws on a
				// version string it cannot read.
				foreach(var v in ret) {
					versions.Add(v.FileName, Version.Parse(v.Version));
				}
			}

			if (b_series) {
				// 機種初期化
				var postfix = OperatingSystem.IsWindows() ? "" : "-maccatalyst";
				var ver = $"{_commonDLLVersion.Major}-{_commonDLLVersion.Minor}-{_commonDLLVersion.Build}{postfix}";
                var ret = await DllFunctions.GetSeriesDllVersions(
					dllNames,
					ver,
                    d2cInvoke
                );

                foreach (var v in ret) {
                    versions.Add(v.FileName, Version.Parse(v.Version));
                }
            }

            return versions;
		}

		public async Task<Dictionary<string, Version>> GetDefaultDllVersions(bool force = false)
		{
			// Only the first call, or a forced one, reaches the cloud; later calls return the same
			// dictionary instance.
			if(force || defaultDllDictionary == null) {
				var dic = new Dictionary<string, Version>();
				var ret = await DllFunctions.GetDefaultDllList(
						_container,
					d2cInvoke
				);
				foreach(var p in ret) {
					dic.Add(p.FileName, Version.Parse(p.Version));
				}
				defaultDllDictionary = dic;
			}
			return defaultDllDictionary;
		}

		public async Task<List<string>> GetDefaultAppDllList(bool force = false)
		{
			// Cached the same way as the default list: null means not yet fetched.
			if(defaultAppDllList == null | force) {
				defaultAppDllList = await DllFunctions.GetDefaultAppDllList(
					d2cInvoke
				);
			}
			return defaultAppDllList;
		}

		/// <summary>
		/// Names with no matching local file are left out of the result, so a missing key means not
		/// installed. A file without a FileVersion is reported as 0.0.0.0.
		/// </summary>
		public Dictionary<string, Version> GetLocalDllVersions(HashSet<string> dllNames)
		{
			var versions = new Dictionary<string, Version>();
			// GetFiles returns full paths, so membership is tested against the folder-joined name
			// rather than the bare name.
			var localDllNames = Directory.GetFiles(_folderPath, "*.dll", SearchOption.AllDirectories).ToHashSet();
			foreach(var n in dllNames) {
				var dllPath = Path.Combine(_folderPath, n);
				if(localDllNames.Contains(dllPath)) {
					var vi = FileVersionInfo.GetVersionInfo(dllPath);
					versions.Add(
						n, 
						Version.Parse(string.IsNullOrEmpty(vi.FileVersion) ? "0.0.0.0" : vi.FileVersion)
					);
				}
			}

			// Windows also checks .exe files; other platforms check .app bundles and .dylib files
			// instead.
			if(OperatingSystem.IsWindows()) {
				var localExeNames = Directory.GetFiles(_folderPath, "*.exe", SearchOption.AllDirectories).ToHashSet();
				foreach(var n in dllNames) {
					var exePath = Path.Combine(_folderPath, n);
					if(localExeNames.Contains(exePath)) {
						var vi = FileVersionInfo.GetVersionInfo(exePath);
						versions.Add(
							n,
							Version.Parse(vi.FileVersion ?? "0.0.0.0")
						);
					}
				}
			}
			// macOSアプリの場合
			else {
				// Fileではなくフォルダー(xxx.app)なのでGetDirectoriesの引数に注意すること
				var localAppNames = Directory.GetDirectories(_folderPath, "*.app", SearchOption.AllDirectories).ToHashSet();
				foreach (var n in dllNames) {
					var appDir = Path.Combine(_folderPath, n);
					if(localAppNames.Contains(appDir)) {
						// The version is the text of the element right after the
						// CFBundleShortVersionString key, the usual key and value pairing in a
						// property list.
						var infoPlist = Path.Combine(appDir, "Contents", "Info.plist");
						Version? version = null;
						if (File.Exists(infoPlist)) {
							version = new Version(
								(XDocument.Load(infoPlist)
								.Descendants("key")
								.FirstOrDefault(e => (string)e == "CFBundleShortVersionString")
								?.NextNode as XElement)?.Value ?? string.Empty
							);
						}
						// A bundle without Info.plist is still reported, as 0.0.0.0.
						versions.Add(n, version ?? new Version("0.0.0.0"));
					}
				}

				var localDylibNames = Directory.GetFiles(_folderPath, "*.dylib", SearchOption.AllDirectories).ToHashSet();
				foreach (var n in dllNames) {
					var dllPath = Path.Combine(_folderPath, n);
					if (localDylibNames.Contains(dllPath)) {
						var vi = FileVersionInfo.GetVersionInfo(dllPath);
						versions.Add(
							n,
							Version.Parse(vi.FileVersion ?? "0.0.0.0")
						);
					}
				}
			}

			return versions;
		}

		/// <summary>
		/// Any load failure, such as a missing file or a bad image, yields null instead of an
		/// exception.
		/// </summary>
		public Assembly? GetDllAssembly(string dllName)
		{
			var dllPath = Path.Combine(_folderPath, dllName);
			try {
				return Assembly.LoadFrom(dllPath);
			}
			catch(Exception) {
				return null;
			}
		}

		static Version GetCommonDLLVersion()
		{
			return typeof(PrinterModel).Assembly.GetName().Version ?? new Version("0.0.0.0");
		}

		public Type ControlBaseType()
		{
			return typeof(CommonUtilityControl);
		}

		public IoTHubDevices GetIoTHubDevicesInstance()
		{
			return DIContainer.IoTHubDevicesInstance();
		}
	}
}
