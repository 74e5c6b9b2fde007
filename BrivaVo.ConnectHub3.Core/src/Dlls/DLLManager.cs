/*
 * Keeps plug-in libraries in step with the server, builds module instances from them, and lets
 * cloud requests and printer searches reach module code through reflection. Every version check
 * compares the server's Version for each library name against the local one and fetches a library
 * when it is missing locally or the server's is higher. Version lookup, downloading and assembly
 * loading are all done by the injected initializer. UpdateDlls records each requested name in
 * processDllList, and CheckSeriesDllUpdate later reuses that set. Only modules cached by
 * CreateDefaultModuleControl can be reached through SubModuleInvoke.
 */
using Newtonsoft.Json;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;
using System.Net;
using System.Reflection;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Core.Dlls
{
    public class DLLManager
    {
        /// <summary>
        /// Filled by SyncDefaultAppDlls after a successful update with the local versions of the
        /// default app libraries; each successful sync replaces the whole dictionary rather than
        /// merging into it.
        /// </summary>
        public Dictionary<string, Version> defaultAppModuleVersions = new Dictionary<string, Version>();
        /// <summary>
        /// Collects every non-empty name ever passed to UpdateDlls; CheckSeriesDllUpdate removes
        /// default and empty names from this same set in place.
        /// </summary>
        public HashSet<string> processDllList = new HashSet<string>();
        private readonly IDLLManagerInitializer _initializer;
        /// <summary>
        /// Cache of one module instance per library name, filled only by
        /// CreateDefaultModuleControl; SubModuleInvoke looks modules up only here.
        /// </summary>
        private Dictionary<string, object> _defaultModuleList = new Dictionary<string, object>();
        /// <summary>
        /// Holds every instance made by either create method, including uncached sub-modules, so it
        /// can hold several instances built from the same library.
        /// </summary>
        public List<object> moduleList = new List<object>();
        public DLLManager( IDLLManagerInitializer initializer)
        {
            _initializer = initializer;
        }

        /// <summary>
        /// The whole set goes to the initializer in one call, and its bool is taken as the success
        /// of the entire batch.
        /// </summary>
        private async Task<bool> Download( HashSet<string> filenameList)
        {
            return await _initializer.DownloadDLLs(filenameList);
        }

        /// <summary>
        /// Returns false when the server reports no default libraries, true when nothing is
        /// outdated, and otherwise the download result. Example: server {A: 1.2, B: 2.0} and local
        /// {A: 1.2} gives a download set of {B}, because A is equal and not higher.
        /// </summary>
        public async Task<bool> SyncDefaultDlls( )
        {
            var latestVersions = await _initializer.GetDefaultDllVersions();
            if( latestVersions.Count == 0)
            {
                return false;
            }

            var localVersions = _initializer.GetLocalDllVersions( latestVersions.Keys.ToHashSet());
            var needToDownload = new HashSet<string>();

            foreach( var latestInfo in latestVersions)
            {
                // Version's > compares each component as a number, so 1.10 counts as newer than
                // 1.9. A local copy that is newer than the server's is left alone.
                if( localVersions.ContainsKey( latestInfo.Key) == false || latestInfo.Value > localVersions[ latestInfo.Key])
                {
                    // A library with no local version is logged with an empty string before the
                    // arrow.
                    Log.logger.Info($"Need to update {latestInfo.Key}. Version : {( localVersions.ContainsKey( latestInfo.Key) == false ? string.Empty : (object)localVersions[ latestInfo.Key])} -> {latestInfo.Value}");
                    needToDownload.Add( latestInfo.Key);
                }
            }

            if( needToDownload.Count == 0)
            {
                return true;
            }

            Log.logger.Info( "Start to syncronize.");

            if( await Download( needToDownload) == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null list, a failed update or any exception all give false. Versions are read back
        /// from local files only after UpdateDlls succeeds, so defaultAppModuleVersions keeps its
        /// previous content on failure.
        /// </summary>
        public async Task<bool> SyncDefaultAppDlls()
        {
            try
            {
                var defaultAppModules = await _initializer.GetDefaultAppDllList();
                if (defaultAppModules == null)
                {
                    // 最新データがみつからない場合は同期無し
                    return false;
                }

                // UpdateDlls also adds these names to processDllList, so they take part in later
                // series checks unless they are also default libraries.
                if (await UpdateDlls(defaultAppModules.ToHashSet()) == false)
                {
                    return false;
                }

                this.defaultAppModuleVersions = this._initializer.GetLocalDllVersions(defaultAppModules.ToHashSet());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same test as SyncDefaultDlls but downloads nothing and stops at the first
        /// outdated library. An empty server list returns false, which is the same answer as "no
        /// update".
        /// </summary>
        public async Task<bool> CheckDefaultDllUpdate( )
        {
            var latestVersions = await _initializer.GetDefaultDllVersions();
            if( latestVersions.Count == 0)
            {
                return false;
            }

            var localVersions = _initializer.GetLocalDllVersions( latestVersions.Keys.ToHashSet());
            foreach( var latestInfo in latestVersions)
            {
                if( localVersions.ContainsKey( latestInfo.Key) == false || latestInfo.Value > localVersions[ latestInfo.Key])
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// seriesDllList is the same set object as processDllList, so the RemoveWhere below changes
        /// the shared set for good. The default list is requested with false here, unlike in the
        /// other default checks.
        /// </summary>
        public async Task<bool> CheckSeriesDllUpdate()
        {
            var seriesDllList = this.processDllList;
            var defaultDllList = await _initializer.GetDefaultDllVersions(false);

            // Example: processDllList {A, X, ""} with default keys {A} becomes {X}, so only X is
            // asked about on the server.
            seriesDllList.RemoveWhere(x => defaultDllList.Keys.ToList().Contains( x ) || string.IsNullOrEmpty( x ));
            // No series libraries left after filtering means there is nothing to check, so the
            // answer is false.
            if (seriesDllList == null || seriesDllList.Count == 0)
            {
                return false;
            }

            // An empty server answer is treated as "no update", not as an error.
            var latestVersions = await _initializer.GetLatestVersions(seriesDllList);
            if (latestVersions.Count == 0)
            {
                return false;
            }

            var localVersions = _initializer.GetLocalDllVersions(latestVersions.Keys.ToHashSet());
            foreach (var latestInfo in latestVersions)
            {
                if (localVersions.ContainsKey(latestInfo.Key) == false || latestInfo.Value > localVersions[latestInfo.Key])
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Names are recorded in processDllList before any lookup, so they stay registered even
        /// when the version query or the download fails. An empty server answer returns true,
        /// unlike SyncDefaultDlls. Requested names that the server does not return are never
        /// downloaded.
        /// </summary>
        public async Task<bool> UpdateDlls( HashSet<string> dllNames)
        {
            foreach( var dllName in dllNames)
            {
                if( this.processDllList.Contains( dllName ) == false && string.IsNullOrEmpty( dllName ) == false)
                    this.processDllList.Add( dllName);   
            }

            // Only names in the server's answer are compared and downloaded.
            var latestVersions = await _initializer.GetLatestVersions( dllNames);
            if( latestVersions.Count == 0)
            {
                return true;
            }

            var localVersions = _initializer.GetLocalDllVersions( latestVersions.Keys.ToHashSet());
            var needToDownload = new HashSet<string>();

            foreach( var latestInfo in latestVersions)
            {
                if( localVersions.ContainsKey( latestInfo.Key) == false || latestInfo.Value > localVersions[ latestInfo.Key])
                {
                    needToDownload.Add( latestInfo.Key);
                }
            }

            if( needToDownload.Count == 0)
            {
                return true;
            }

            return await Download( needToDownload);
        }

        /// <summary>
        /// Passes the request straight to the initializer, which decides how the assembly is found
        /// and loaded.
        /// </summary>
        public Assembly? GetDllAssembly( string dllName)
        {
            return this._initializer.GetDllAssembly( dllName);
        }

        /// <summary>
        /// A cache hit returns the existing instance without wiring it again. When no control can
        /// be built, null is returned and nothing is cached, so a later call tries again. A new
        /// instance is cached before its cloud hooks are wired.
        /// </summary>
        public async Task<object?> CreateDefaultModuleControl( string dllName, object?[]? constructor)
        {
            if( this._defaultModuleList.ContainsKey( dllName))
            {
                return this._defaultModuleList[ dllName];
            }

            var module = await CreateControl( dllName, constructor);

            if (module == null)
            {
                return null;
            }

            this.moduleList.Add(module);
            this._defaultModuleList.Add( dllName, module);

            // A module takes part in device-twin reporting only by declaring a public method with
            // this exact name. That method receives a delegate to UpdateReportedPropertiesAsync on
            // the IoT hub device instance. A module without the method is still cached and
            // returned.
            var updateMethod = module?.GetType().GetMethod("GetUpdateDeviceTwinMethod");
            if (updateMethod != null)
            {
                updateMethod.Invoke(module, new object[] { new Func<Dictionary<string, object>, Task<bool>>(this._initializer.GetIoTHubDevicesInstance().UpdateReportedPropertiesAsync) });

            }

            // In the same way, a public GetDirectMethodRegisterMethod receives a delegate that
            // lets the module register its own direct-method callbacks with the hub.
            var directMethod = module?.GetType().GetMethod("GetDirectMethodRegisterMethod");
            if (directMethod != null)
            {
                directMethod.Invoke(module, new object[] { new Func<string, MethodCallback, object, Task<bool>>(this._initializer.GetIoTHubDevicesInstance().RegisterDirectMethod) });

            }

            // Read back from the cache, so this is always the instance stored above.
            return this._defaultModuleList[ dllName];
        }

        /// <summary>
        /// Every call builds and wires a fresh instance with no caching. Sub-modules are tracked
        /// only in moduleList and can't be reached through SubModuleInvoke.
        /// </summary>
        public async Task<object?> CreateSubModuleControl(string dllName, object?[]? constructor)
        {
            var module = await CreateControl( dllName, constructor);

            if (module == null)
            {
                return null;
            }

            this.moduleList.Add(module);

            var updateMethod = module?.GetType().GetMethod("GetUpdateDeviceTwinMethod");
            if (updateMethod != null)
            {
                updateMethod.Invoke(module, new object[] { new Func<Dictionary<string, object>, Task<bool>>(this._initializer.GetIoTHubDevicesInstance().UpdateReportedPropertiesAsync) });

            }

            var directMethod = module?.GetType().GetMethod("GetDirectMethodRegisterMethod");
            if (directMethod != null)
            {
                directMethod.Invoke(module, new object[] { new Func<string, MethodCallback, object, Task<bool>>(this._initializer.GetIoTHubDevicesInstance().RegisterDirectMethod) });

            }

            return module;
        }

        /// <summary>
        /// Takes the first type in the assembly that is sealed, not abstract, and derives from the
        /// initializer's control base type, and whose constructor accepts the given arguments.
        /// Static classes are marked both abstract and sealed, so the flag test skips them.
        /// Activator picks the constructor overload by matching the argument array. A type whose
        /// construction throws is skipped and the scan moves on. The work is synchronous and the
        /// Task is already complete when returned.
        /// </summary>
        private Task<object?> CreateControl( string dllName, object?[]? constructor)
        {
            var targetDll = this._initializer.GetDllAssembly( dllName);
            if( targetDll != null)
            {
                foreach( var type in targetDll.GetTypes())
                {
                    var attributes = type.Attributes;
                    if( attributes.HasFlag( TypeAttributes.Abstract) == false && attributes.HasFlag( TypeAttributes.Sealed))
                    {
                        Type? currentType = type;
                        // Walks up the class chain only. Interfaces never appear as BaseType, so
                        // implementing an interface doesn't count as a match.
                        while( currentType != null)
                        {
                            if( currentType == this._initializer.ControlBaseType())
                            {
                                break;
                            }
                            currentType = currentType.BaseType;
                        }
            
                        // After the loop, currentType is either the base type, when a match was
                        // found, or null, when the chain ran out.
                        if( currentType == this._initializer.ControlBaseType())
                        {
                            try
                            {
                                var c = Activator.CreateInstance( type, constructor);
                                if( c != null)
                                {
                                    return Task.FromResult( c);
                                }
                            }
                            catch
                            {
                                continue;
                            }
                        }
                    }
                }
            }

            return Task.FromResult<object?>( null);
        }


        /// <summary>
        /// Expects {"dll": name, "function": method name, "argument": token}. It returns {"result":
        /// true, "body": return value} or {"result": false, "body": {"reason": message}}. Missing
        /// fields, an unknown module, a rejected method or an exception thrown by the module all
        /// end in the failure shape.
        /// </summary>
        public async Task<JObject> SubModuleInvoke(JObject request)
        {
            try
            {
                var dllName = request["dll"]?.ToString() ?? string.Empty;
                if( string.IsNullOrEmpty( dllName) == true)
                {
                    throw new ArgumentException();
                }
                // function名を取得します.
                var function = request["function"]?.ToString() ?? string.Empty;

                if( string.IsNullOrEmpty( function) == true)
                {
                    throw new ArgumentException();
                }

                // モジュール(dll)に処理を渡します.
                if( this._defaultModuleList.ContainsKey( dllName) == false)
                {
                    throw new InvalidOperationException();
                }

                var module = this._defaultModuleList[ dllName];
                // GetMethod finds public methods only and matches the name case-sensitively. An
                // overloaded name throws AmbiguousMatchException, which becomes a failure reply.
                var moduleFunction = module?.GetType().GetMethod( function);
                if( moduleFunction == null || IsModuleFunction( moduleFunction) == false)
                {
                    throw new ArgumentException();
                }

                var argument = request["argument"];
                if( argument == null)
                {
                    argument = new JObject();
                }

                var result = new JObject();
                result[ "result"] = true;
                // The module receives the request's argument token, an empty object when there is
                // none. A return value that is not a JToken becomes a null body, while result still
                // stays true.
                result[ "body"] = moduleFunction.Invoke( module, new object[] { argument}) as JToken;

                return result;
            }
            catch( Exception ex)
            {
                return new JObject() { [ "result"] = false, [ "body"] = new JObject() { [ "reason"] = ex.Message} };
            }
        }

        /// <summary>
        /// Exposes a method only if it is not an accessor or operator (special name), not an open
        /// generic, and not declared on object. It must also take exactly one parameter that a
        /// JToken can be assigned to. For example, Run(JObject) and Run(JToken) pass, while
        /// Run(string), Run(JToken, int) and ToString() are rejected.
        /// </summary>
        private static bool IsModuleFunction( MethodInfo method)
        {
            if( method.IsSpecialName || method.IsGenericMethodDefinition || method.DeclaringType == typeof( object))
            {
                return false;
            }

            var parameters = method.GetParameters();
            return parameters.Length == 1 && typeof( JToken).IsAssignableFrom( parameters[ 0].ParameterType);
        }


        /// <summary>
        /// Asks EVLEBEXPrinterSearch.dll to probe one address through its static
        /// SearchPrinterInfoWithTLS. A missing library, type, member or property value, or any
        /// exception, is logged and returns {"result": false}.
        /// </summary>
        public Task<JObject> EVLEBEXSearch(IPAddress ipAddress)
        {

            try
            {
                var targetDll = this._initializer.GetDllAssembly("EVLEBEXPrinterSearch.dll") ?? throw new NotImplementedException("target: EVLEBEXPrinterSearch.dll");

                var searcherType = targetDll?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher") ?? throw new NotImplementedException("target: PrinterSearcher");
                var printerInfoType = targetDll?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo") ?? throw new NotImplementedException("target: PrinterInfo");

                // The second slot starts as null. Reflection writes the method's out/ref value
                // back into this array after the call, which is why the printer info is read from
                // Args[1] below.
                var Args = new object[] { ipAddress, null! };
                var isExistResult = (searcherType?.InvokeMember("SearchPrinterInfoWithTLS", BindingFlags.InvokeMethod, null!, null!, Args) ?? throw new NotImplementedException("target: SearchPrinterInfoWithTLS"));

                bool isExistPrinter = false;
                // A return value that is not a bool counts as "no printer found".
                if (isExistResult is bool) isExistPrinter = (bool)isExistResult;
                if (isExistPrinter)
                {
                    var isTLSObject = printerInfoType?.InvokeMember("IsTLS", BindingFlags.GetProperty, null!, Args[1], null) ?? throw new NotImplementedException("target: IsTLS");
                    // A non-bool IsTLS value is read as false.
                    bool isTLS = isTLSObject is bool ? Convert.ToBoolean(isTLSObject) : false;

                    // Each string property must be non-null. A single null throws, and the whole
                    // search then reports false.
                    var jobj = JsonParser.FromObject<JObject>(new EthernetSearchPrinterResult
                    {
                        Result = true,
                        Machineid = (printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null!, Args[1], null) as string) ?? throw new NotImplementedException("GetProperty: Machineid"),
                        Version = (printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null!, Args[1], null) as string) ?? throw new NotImplementedException("GetProperty: Version"),
                        Dllname = (printerInfoType?.InvokeMember("DllName", BindingFlags.GetProperty, null!, Args[1], null) as string) ?? throw new NotImplementedException("GetProperty: DllName"),
                        IPAddress = ipAddress.ToString(),
                        IsTLS = isTLS,
                        Issuer = (printerInfoType?.InvokeMember("Issuer", BindingFlags.GetProperty, null!, Args[1], null) as string) ?? throw new NotImplementedException("GetProperty: Issuer"),
                        Subject = (printerInfoType?.InvokeMember("Subject", BindingFlags.GetProperty, null!, Args[1], null) as string) ?? throw new NotImplementedException("GetProperty: Subject"),
                        CertHash = (printerInfoType?.InvokeMember("CertHash", BindingFlags.GetProperty, null!, Args[1], null) as string) ?? throw new NotImplementedException("GetProperty: CertHash"),
                    });
                    if (jobj == null)
                    {
                        throw new InvalidCastException("failed to convert to JObject");
                    }

                    return Task.FromResult(jobj);
                }
                else
                {
                    return Task.FromResult(new JObject()
                    {
                        ["result"] = false
                    });
                }
            }
            catch( Exception ex)
            {
                Log.logger.Info($"SearchPrinterException: {ex.Message}");
                return Task.FromResult(new JObject()
                {
                    ["result"] = false
                });

            }
        }

        /// <summary>
        /// Lower-case JSON names shared by both Ethernet searches. IsTLS defaults to false.
        /// </summary>
        private class EthernetSearchPrinterResult
        {
            [JsonProperty("result")]
            public bool Result;
            [JsonProperty("machineid")]
            public string Machineid;
            [JsonProperty("version")]
            public string Version;
            [JsonProperty("dllname")]
            public string Dllname;
            [JsonProperty("ipaddress")]
            public string IPAddress;
            [JsonProperty("istls")]
            public bool IsTLS = false;
            [JsonProperty("issuer")]
            public string Issuer;
            [JsonProperty("subject")]
            public string Subject;
            [JsonProperty("certhash")]
            public string CertHash;
        }

        /// <summary>
        /// Runs the library's static SearchPrinter, which must return exactly
        /// Task&lt;List&lt;object&gt;&gt; for the cast to succeed. Entries with an empty Machineid
        /// are skipped. Any other bad entry aborts the whole search, so an empty array can mean
        /// either that no printers were found or that the search failed.
        /// </summary>
        public async Task<JArray> EVLEBEXSearchBymDNS()
        {
            try
            {
                var targetDll = this._initializer.GetDllAssembly("EVLEBEXPrinterSearch.dll") ?? throw new NotImplementedException("target: EVLEBEXPrinterSearch.dll");

                var searcherType = targetDll?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher") ?? throw new NotImplementedException("target: PrinterSearcher");
                var printerInfoType = targetDll?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo") ?? throw new NotImplementedException("target: PrinterInfo");

                var result = (searcherType?.InvokeMember("SearchPrinter", BindingFlags.InvokeMethod, null!, null!, null) as Task<List<object>>) ?? throw new NotImplementedException("target: SearchPrinter");

                // Awaiting gives the list, which is then read only as a sequence of items.
                var castedResult = await result as IEnumerable<object>;
                if (castedResult == null)
                {
                    throw new InvalidCastException("Failed to cast");
                }

                var jarrResult = new JArray();
                foreach (object item in castedResult)
                {
                    // The check is on the exact type, so a subclass of PrinterInfo is rejected and
                    // ends the search.
                    if (item.GetType() != printerInfoType)
                    {
                        throw new InvalidCastException();
                    }
            
                    var machineid = (printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null!, item, null) as string) ?? throw new NotImplementedException($"failed to get Machineid (object: {item})");
                    // A printer without a machine id is left out without raising an error.
                    if (string.IsNullOrEmpty(machineid) == false)
                    {
                        var version = (printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null!, item, null) as string) ?? throw new NotImplementedException($"failed to get version (machineid: {machineid})");
                        var address = (printerInfoType.InvokeMember("Address", BindingFlags.GetProperty, null!, item, null) as IPAddress) ?? throw new NotImplementedException($"failed to get Address (machineid: {machineid})");
                        var dllName = (printerInfoType.InvokeMember("DllName", BindingFlags.GetProperty, null!, item, null) as string) ?? throw new NotImplementedException($"failed to get DllName (machineid: {machineid})");
                        var isTLSObject = printerInfoType?.InvokeMember("IsTLS", BindingFlags.GetProperty, null!, item, null) ?? throw new NotImplementedException("target: IsTLS");
                        bool isTLS = isTLSObject is bool ? Convert.ToBoolean(isTLSObject) : false;
                        var issuer = (printerInfoType?.InvokeMember("Issuer", BindingFlags.GetProperty, null!, item, null) as string) ?? throw new NotImplementedException("GetProperty: Issuer");
                        var subject = (printerInfoType?.InvokeMember("Subject", BindingFlags.GetProperty, null!, item, null) as string) ?? throw new NotImplementedException("GetProperty: Subject");
                        var certHash = (printerInfoType?.InvokeMember("CertHash", BindingFlags.GetProperty, null!, item, null) as string) ?? throw new NotImplementedException("GetProperty: CertHash");
                        // If conversion returns null, a {"result": false} entry is added in its
                        // place, so the array still has one element for each printer kept.
                        jarrResult.Add(JsonParser.FromObject<JObject>(new EthernetSearchPrinterResult
                        {
                            Result = true,
                            Machineid = machineid,
                            Version = version,
                            Dllname = dllName,
                            IPAddress = address.ToString(),
                            IsTLS = isTLS,
                            Issuer = issuer,
                            Subject = subject,
                            CertHash = certHash,
                        }) ?? new JObject() { ["result"] = false });
                    }
                }

                return jarrResult;
            }
            catch( Exception ex)
            {
                Log.logger.Info( $"SearchPrinterException: " + ex.Message);
                return new JArray();
            }
        }


        /// <summary>
        /// Uses plain public fields. On every failure path the four strings are null and result is
        /// false.
        /// </summary>
        public class USBSearchPrinterResult
        {
            public bool result;
            public string machineid;
            public string version;
            public string dllname;
            public string symbolicname;
        }


        /// <summary>
        /// A missing library, a result of the wrong type, a null result or any exception all give
        /// the same all-null output with result false. SearchPrinterInfo must return exactly
        /// Task&lt;object?&gt; for the cast to succeed.
        /// </summary>
        public async Task<USBSearchPrinterResult> USBSearchPrinterByDriverName( string driverName)
        {
            USBSearchPrinterResult output = new USBSearchPrinterResult();

            try
            {

                var targetDll = this._initializer.GetDllAssembly("USBPrinterSearch.dll");
                if (targetDll != null) 
                { 
                    var SearcherType = targetDll?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher") ?? throw new NotImplementedException();
                    var printerInfoType = targetDll?.GetType("BrivaVo.USBPrinterSearch.PrinterInfo") ?? throw new NotImplementedException();

                    if (printerInfoType == null || SearcherType == null)
                    {
                        output.machineid = null;
                        output.version = null;
                        output.dllname = null;
                        output.symbolicname = null;
                        output.result = false;

                        return output;
                    }

                    var result = await ((SearcherType?.InvokeMember("SearchPrinterInfo", BindingFlags.InvokeMethod, null!, null!, new object[] { driverName }) as Task<object?>) ?? throw new NotImplementedException());
                    // A null result throws at GetType here, and the catch below turns it into the
                    // failure output.
                    if (result.GetType() == printerInfoType)
                    {
                        output.machineid = (printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null!, result, null) as string) ?? throw new NotImplementedException();
                        output.version = (printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null!, result, null) as string) ?? throw new NotImplementedException();
                        output.dllname = (printerInfoType.InvokeMember("DllName", BindingFlags.GetProperty, null!, result, null) as string) ?? throw new NotImplementedException();
                        output.symbolicname = (printerInfoType.InvokeMember("SymbolicName", BindingFlags.GetProperty, null!, result, null) as string) ?? throw new NotImplementedException();
                        // Success requires a non-empty machine id, even when every other property
                        // was read.
                        output.result =  string.IsNullOrEmpty( output.machineid) ? false : true;

                        return output;
                    }
                }

            }
            catch
            {
            }

            // Common failure path for the missing library, a result of another type and any caught
            // exception.
            output.machineid = null;
            output.version = null;
            output.dllname = null;
            output.symbolicname = null;
            output.result = false;

            return output;
        }

        /// <summary>
        /// Unlike the other searches, this throws NotImplementedException when the library, the
        /// searcher type or a non-null result is missing. A result that is not a List&lt;string&gt;
        /// gives an empty list. Exceptions thrown inside GetDriverList reach the caller wrapped in
        /// TargetInvocationException.
        /// </summary>
        public List<string> USBDriverList(  )
        {
            var targetSearchDll = GetDllAssembly( "USBPrinterSearch.dll");
            // An empty argument array matches a parameterless static GetDriverList.
            var driverList = targetSearchDll?.GetType( "BrivaVo.USBPrinterSearch.USBPrinterSearcher")?.InvokeMember( "GetDriverList", BindingFlags.InvokeMethod, null!, null!, new object[] {});
            if( driverList == null)
            {
                throw new NotImplementedException();
            }

            var parsedList = driverList as List<string>;
            if( parsedList == null)
            {
                return new List<string>();
            }

            return parsedList;
        }
    }
}
