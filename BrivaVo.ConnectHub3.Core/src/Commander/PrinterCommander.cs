/*
 * Keeps an in-memory dictionary of printer models, keyed by machine id, in step with the rows of a
 * local resource table. Each model is created by loading a plug-in assembly and constructing the
 * first suitable sealed type in it. Initialize must run first: it reconciles the table's columns,
 * reads every row and builds the models through AddPrinterModels, AddPrinterModel and
 * CreatePrinterModel. Each model's PropertyChanged event is handled by Printer_PropertyChanged,
 * which writes changes to the connection setting, address and nickname back to the table. A
 * Connect request is checked against the cloud through MachineInfo before it is applied, and
 * replacing MyRestrictedCerts diffs the new list against the previous one to flip each affected
 * model's BRestricted flag.
 */
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Reflection;

namespace BrivaVo.ConnectHub3.Core.Commander
{
    /// <summary>
    /// Printer commander class
    /// </summary>
    public class PrinterCommander : NotificationObject
    {
        /// <summary>
        /// Column titles of the registered table. The same strings define the columns, serve as
        /// lookup keys when rows are read and serve as match conditions on updates. Renaming one
        /// leaves the old column in place, and Initialize then queues that old title for removal.
        /// </summary>
        private const string REGISTERED_TABLE_NAME = "RegisteredTable";
        private const string MACHINEID_COLUMN = "Machineid";
        private const string VERSION_COLUMN = "Version";
        private const string IPADDRESS_COLUMN = "IPAddress";
        private const string NICKNAME_COLUMN = "Nickname";
        private const string ORDERNUMBER_COLUMN = "OrderNumber";
        private const string CONNECTION_COLUMN = "ConnectionSetting";
        private const string DLLNAME_COLUMN = "DllName";
        private const string TLSCERTHASH_COLUMN = "TLSCertHash";

        /// <summary>
        /// Live printer models keyed by machine id. An id appears at most once, because
        /// AddPrinterModels and RegisterPrinter skip ids already present, and entries are removed
        /// only in UnRegisterPrinter.
        /// </summary>
        public ObservableDictionary<string, PrinterModel> PrinterList { get; private set; } =
            new ObservableDictionary<string, PrinterModel>();

        #region Printers Restriction management
        /// <summary>
        /// The list last applied by UpdatePrinterModelRestricted, which the next replacement is
        /// diffed against. After each update it points to the same instance as _myRestrictedCerts.
        /// </summary>
        private List<MachineCertInfo> _myOldRestrictedCerts = new List<MachineCertInfo>();
        /// <summary>
        /// Current restricted certificate entries, matched to models by Machineid. The list is
        /// always replaced through MyRestrictedCerts so that the diff runs.
        /// </summary>
        private List<MachineCertInfo> _myRestrictedCerts = new List<MachineCertInfo>();
        #endregion

        private readonly ILocalResourceAccessor _accessor;
        /// <summary>
        /// Print manager dll initializer
        /// </summary>
        private readonly IPrinterCommanderInitializer _initializer;

        /// <summary>
        /// Cloud API Invoker
        /// </summary>
        private readonly Func<JObject, Task<JObject>> d2cInvoker;

        /// <summary>
        /// Downloads or refreshes plug-in assemblies by name. It is used for the bulk updates in
        /// AddPrinterModels and for the per-model downloads in CreatePrinterModel.
        /// </summary>
        private readonly DLLManager dllManager;
        private readonly Func<JObject, Task<bool>> notificationInvoker;
        /// <summary>
        /// Type from the searcher assembly, resolved in Initialize and kept for later calls. It
        /// stays null when that assembly or type is absent, and missing DLL names are then not
        /// filled in.
        /// </summary>
        private Type? searcherType;

        /// <summary>
        /// Constructor
        /// </summary>
        public PrinterCommander(ILocalResourceAccessor accessor, IPrinterCommanderInitializer initializer)
        {
            // The invoker functions and the DLL manager are fetched from the initializer once and
            // stored for the life of this instance.
            _initializer = initializer;
            _accessor = accessor;
            d2cInvoker = _initializer.GetD2CInvokeFunction();
            dllManager = _initializer.GetDllManagerInstance();
            notificationInvoker = _initializer.GetNotificationInvokeFunction();
        }

        #region Printers Restriction management

        /// <summary>
        /// Assigning a different list instance raises the change notification and then re-applies
        /// the restriction flags. The check compares references, so changing the current list in
        /// place and assigning it back does nothing; this is why callers always build a new list.
        /// </summary>
        public List<MachineCertInfo> MyRestrictedCerts
        {
            get => _myRestrictedCerts;
            set
            {
                if (_myRestrictedCerts != value)
                {
                    _myRestrictedCerts = value;
                    RaisePropertyChanged();
                    UpdatePrinterModelRestricted();
                }
            }
        }

        /// <summary>
        /// Update printermodel Rstricted from MyRestrictedCerts
        /// </summary>
        private void UpdatePrinterModelRestricted()
        {
            // Diffs the new list against the previous one by machine id. Example: previous {A, B},
            // new {B, C}. B is found and dropped from the previous list, C is new and gets
            // BRestricted true, and the leftover A gets false. An id that stays in the list causes
            // no call, even if its other fields changed.
            foreach (var currItem in _myRestrictedCerts)
            {
                var p = _myOldRestrictedCerts.FirstOrDefault(item => item.Machineid == currItem.Machineid);
                if (p != null)
                {
                    // Removing matches leaves only the ids that dropped out of the list. This
                    // changes the previous list instance, which the setter has already replaced.
                    _myOldRestrictedCerts.Remove(p);
                }
                else // Not contain machindid in myOldrestricted/True
                {
                    UpdateBRestricted(currItem.Machineid, true);
                }
            }
            foreach (var item in _myOldRestrictedCerts)
            {
                UpdateBRestricted(item.Machineid, false);
            }

            // Makes the current list the baseline for the next diff; from here on both fields
            // share one instance.
            _myOldRestrictedCerts = _myRestrictedCerts;
        }

        /// <summary>
        /// Update printer's restricted status
        /// </summary>
        /// <param name="machineid"></param>
        /// <param name="BRestricted"></param>
        /// <returns>Return false if machineid is not in PrinterList or printermodel don't have BRestriced property</returns>
        private bool UpdateBRestricted(string machineid, bool BRestricted)
        {
            if (!PrinterList.ContainsKey(machineid)) return false;
            PrinterModel? p = PrinterList[machineid];
            Type t = p.GetType();
            Type? b = t;
            // Walks the inheritance chain by simple type name. Only models that derive from a type
            // named EthernetModel are touched; any other model returns false without a change.
            while (b != null && b.Name != "EthernetModel")
            {
                b = b.BaseType;
            }
            if (b == null) return false;
            // The property is looked up on the concrete type, including non-public members, and is
            // set only when it has a setter. The method returns true even when no such property
            // exists.
            PropertyInfo? pi = t.GetProperty("BRestricted", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (pi != null)
            {
                if (pi.CanWrite) pi.SetValue(p, BRestricted);
            }
            return true;
        }
        #endregion
        public async Task<bool> Initialize()
        {
            // The searcher assembly is requested from the DLL manager on every call, but the type
            // is stored only the first time it is found.
            var searcherAssembly = dllManager.GetDllAssembly("EVLEBEXPrinterSearch.dll");
            if (searcherType == null)
            {
                searcherType = searcherAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher");
            }

            // columnsData holds the machine id column and registerData holds the other columns.
            // They are passed separately to Initialize and are routed into different lists when
            // the columns are reconciled. readOpt is never filled and is passed empty to ReadData.
            ResourceList columnsData = new ResourceList();
            ResourceList registerData = new ResourceList();
            ResourceList readOpt = new ResourceList();
            columnsData.Data.Add(new()
            {
                Title = MACHINEID_COLUMN,
                DataType = "TEXT",
                Data = string.Empty
            });
            registerData.Data.Add(new()
            {
                Title = VERSION_COLUMN,
                DataType = "TEXT",
                Data = string.Empty
            });
            registerData.Data.Add(new()
            {
                Title = IPADDRESS_COLUMN,
                DataType = "TEXT",
                Data = string.Empty
            });
            registerData.Data.Add(new()
            {
                Title = NICKNAME_COLUMN,
                DataType = "TEXT",
                Data = string.Empty
            });
            registerData.Data.Add(new()
            {
                Title = ORDERNUMBER_COLUMN,
                DataType = "INTEGER",
            });
            registerData.Data.Add(new()
            {
                Title = CONNECTION_COLUMN,
                DataType = "INTEGER",
            });
            registerData.Data.Add(new()
            {
                Title = DLLNAME_COLUMN,
                DataType = "TEXT",
                Data = string.Empty
            });
            registerData.Data.Add(new()
            {
                Title = TLSCERTHASH_COLUMN,
                DataType = "TEXT",
                Data = string.Empty
            });

            // A false result from Initialize starts a reconciliation of the existing columns with
            // the wanted ones. An exception is thrown if the update fails, so this method never
            // goes on with an unreconciled table.
            if (!await _accessor.Initialize(REGISTERED_TABLE_NAME, columnsData, registerData))
            {
                List<string> updateResource = new List<string>();

                var beforeResource = await _accessor.GetResourceTitle(REGISTERED_TABLE_NAME);
                ResourceList addRes = new(), updateRes = new(), remRes = new();
                // A missing machine id column goes to addRes; a title that is already present is
                // recorded as kept.
                foreach (var item in columnsData.Data)
                {
                    var existing = beforeResource.Data.Find(x => x.Title == item.Title);
                    string title = existing?.Title ?? string.Empty;
                    // next titles are already registered
                    if (!string.IsNullOrEmpty(title))
                    {
                        updateResource.Add(title);
                    }
                    else
                    {
                        addRes.Data.Add(item);
                    }
                }

                // Missing non-key columns go to updateRes, not addRes. The two lists are passed in
                // different argument positions to UpdateResource.
                foreach (var item in registerData.Data)
                {
                    var existing = beforeResource.Data.Find(x => x.Title == item.Title);
                    string title = existing?.Title ?? string.Empty;
                    // next titles are already registered
                    if (!string.IsNullOrEmpty(title))
                    {
                        updateResource.Add(title);
                    }
                    else
                    {
                        updateRes.Data.Add(item);
                    }
                }

                // Any existing column whose title is in neither wanted list is queued for removal.
                // Example: a table with Machineid, IPAddress and an old column Foo gives remRes
                // {Foo} and an empty addRes. updateRes then holds Version, Nickname, OrderNumber,
                // ConnectionSetting, DllName and TLSCertHash.
                foreach (var item in beforeResource.Data)
                {
                    if (!updateResource.Contains(item.Title))
                    {
                        remRes.Data.Add(item);
                    }
                }

                // Update Resource
                if (!await _accessor.UpdateResource(REGISTERED_TABLE_NAME, remRes, addRes, updateRes))
                    throw new Exception("RegisteredTable Update failed");
            }

            // Update Printer list from DB
            var updatedPrinterList = new List<PrinterDataModel>();
            // Every row that is read becomes a PrinterDataModel, and any missing cell reads as an
            // empty string.
            var tableData = await _accessor.ReadData(REGISTERED_TABLE_NAME, readOpt);
            foreach (var item in tableData)
            {
                var p = new PrinterDataModel
                {
                    MachineID = item.Data.Find(x => x.Title == MACHINEID_COLUMN)?.Data?.ToString() ?? string.Empty,
                    Port = item.Data.Find(x => x.Title == IPADDRESS_COLUMN)?.Data?.ToString() ?? string.Empty,
                    Version = item.Data.Find(x => x.Title == VERSION_COLUMN)?.Data?.ToString() ?? string.Empty,
                    Connection = item.Data.Find(x => x.Title == CONNECTION_COLUMN)?.Data?.ToString() ?? string.Empty,
                    DLLName = item.Data.Find(x => x.Title == DLLNAME_COLUMN)?.Data?.ToString() ?? string.Empty,
                    Nickname = item.Data.Find(x => x.Title == NICKNAME_COLUMN)?.Data?.ToString() ?? string.Empty,
                    CertHash = item.Data.Find(x => x.Title == TLSCERTHASH_COLUMN)?.Data?.ToString() ?? string.Empty,
                };
                if (string.IsNullOrEmpty(p.Port)) p.Port = string.Empty;
                // Rows without these values get version "1.0" and connection "0". The later
                // Enum.TryParse therefore always sees a numeric string for them.
                if (string.IsNullOrEmpty(p.Version)) p.Version = "1.0";
                if (string.IsNullOrEmpty(p.Connection)) p.Connection = "0";
                updatedPrinterList.Add(p);
            }

            // The result reflects the DLL updates in AddPrinterModels, not whether every row
            // produced a model.
            return await AddPrinterModels(updatedPrinterList);
        }

        /// <summary>
        /// Register printer
        /// </summary>
        /// <param name="machineid"></param>
        /// <param name="version"></param>
        /// <param name="port"></param>
        /// <param name="dllname"></param>
        /// <param name="certHash">SHA1 Hash of machine's TLS cert</param>
        /// <returns></returns>
        public async Task<bool> RegisterPrinter(string machineid, string version, object port,
            string dllname, string certHash = "")
        {
            // An empty machine id is rejected before anything is written.
            if (string.IsNullOrEmpty(machineid)) return false;

            // Nickname, OrderNumber and ConnectionSetting are not part of this row. The connection
            // setting is written at the end, once the model exists.
            ResourceList registerData = new()
            {
                Data =
                {
                    new()
                    {
                        Title = MACHINEID_COLUMN,
                        DataType = "TEXT",
                        Data = machineid
                    },
                    new()
                    {
                        Title = VERSION_COLUMN,
                        DataType = "TEXT",
                        Data = version
                    },
                    new()
                    {
                        Title = IPADDRESS_COLUMN,
                        DataType = "TEXT",
                        Data = port.ToString()
                    },
                    new()
                    {
                        Title = DLLNAME_COLUMN,
                        DataType = "TEXT",
                        Data = dllname
                    },
                    new()
                    {
                        Title = TLSCERTHASH_COLUMN,
                        DataType = "TEXT",
                        Data = certHash
                    }
                }
            };

            // An id that is already listed counts as success and writes nothing, so repeated calls
            // do not create a second row.
            if (PrinterList.ContainsKey(machineid)) return true;
            // The row is created before the model. AddPrinterModel runs with bDownloadDll true, so
            // CreatePrinterModel fetches the named DLL and the model's extra DLLs first.
            if (await _accessor.CreateData(REGISTERED_TABLE_NAME, registerData))
            {
                if (await AddPrinterModel(machineid, version, port, dllname, true))
                {
                    // Stores the model's starting connection setting, which the row created above
                    // lacks.
                    await UpdatePrinterConnectionSettings(machineid, PrinterList[machineid].ConnectionSettings);
                    return true;
                }
                // No model: the row goes again, so that a retry can register the machine.
                await _accessor.DeleteData(REGISTERED_TABLE_NAME, new ResourceList { Data = { registerData.Data[0] } });
            }

            return false;
        }

        /// <summary>
        /// Unregister printer
        /// </summary>
        /// <param name="machineid"></param>
        /// <returns></returns>
        public async Task<bool> UnRegisterPrinter(string machineid)
        {
            if (string.IsNullOrEmpty(machineid))
            {
                return false;
            }

            ResourceList data = new()
            {
                Data =
                {
                    new()
                    {
                        Title = MACHINEID_COLUMN,
                        DataType = "TEXT",
                        Data = machineid
                    }
                }
            };
            // Deletes the rows that match the machine id. Only on success is the model dropped
            // from PrinterList and its company id revoked through the cloud invoker.
            if (await _accessor.DeleteData(REGISTERED_TABLE_NAME, data))
            {
                // Its restriction entry goes too, before the model: the setter's diff looks it up.
                MyRestrictedCerts = MyRestrictedCerts.Where(cert => cert.Machineid != machineid).ToList();
                PrinterList.Remove(machineid);
                var result = await MachineInfo.RevokeCompanyID(machineid, d2cInvoker);
                // False here means the revoke failed after the local row and the list entry were
                // already removed; nothing is restored.
                if (!result)
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Connect Printer to cloud
        /// </summary>
        /// <param name="model"></param>
        /// <param name="connectionSetting"></param>
        /// <param name="register"></param>
        /// <param name="force"></param>
        /// <returns></returns>
        public async Task RequestChangePrinterConnectSetting(PrinterModel model,
            PrinterConnectSettingsEnum connectionSetting, bool register = false, bool force = false)
        {
            // Only a Connect request consults the cloud; any other setting is applied at once in
            // the else branch.
            if (connectionSetting == PrinterConnectSettingsEnum.Connect)
            {
                // A model already set to Connect2Die is left unchanged by a Connect request.
                if (model.ConnectionSettings == PrinterConnectSettingsEnum.Connect2Die) return;
                // The check runs on the thread pool, and the returned task completes once the new
                // setting is assigned. Printer_PropertyChanged, subscribed in AddPrinterModel,
                // then persists the value when the model raises its change event.
                await Task.Run(async () => {
                    var machineStatus = -1;
                    // CheckMachineStatus is tried up to three times while it returns -1. retry
                    // goes 2, 1, 0, and the third failure ends the loop because 0 > 0 is false.
                    int retry = 2;
                    // Get Machine Info from Cloud
                    do
                    {
                        machineStatus = await MachineInfo.CheckMachineStatus(model.MachineID, d2cInvoker);
                        if (machineStatus != -1) break;
                    } while (retry-- > 0);
                    // Switch result of machine info
                    switch (machineStatus)
                    {
                        // Machine Info exists
                        case 0:
                            // Status 0 means the cloud already holds this machine's info, so
                            // Connect is accepted without an upload.
                            model.ConnectionSettings = PrinterConnectSettingsEnum.Connect;
                            break;
                        // First connect machine info does not exist
                        case 1 when register && await MachineInfo.UploadMachineInfo(model, d2cInvoker):
                            // Status 1 means the cloud has no machine info. The when clause
                            // short-circuits, so UploadMachineInfo runs only when register is
                            // true, and only a successful upload gives Connect. Every other
                            // status-1 path falls to the plain case below and becomes DisConnect.
                            model.ConnectionSettings = PrinterConnectSettingsEnum.Connect;
                            break;
                        case 1:
                            model.ConnectionSettings = PrinterConnectSettingsEnum.DisConnect;
                            break;
                        // Connection information is incompatible
                        case 2 when register && force && await MachineInfo.UploadMachineInfo(model, d2cInvoker):
                            // Status 2, incompatible info, uploads only when both register and
                            // force are set. ChangeAllPrinterConnectSetting and the restore in
                            // AddPrinterModels pass neither, so they never upload.
                            model.ConnectionSettings = PrinterConnectSettingsEnum.Connect;
                            break;
                        case 2:
                            model.ConnectionSettings = PrinterConnectSettingsEnum.DisConnect;
                            break;
                        default:
                            // -1 after every retry, or any unexpected code, leaves the model
                            // disconnected.
                            model.ConnectionSettings = PrinterConnectSettingsEnum.DisConnect;
                            break;
                    }
                });
            }
            else
            {
                model.ConnectionSettings = connectionSetting;
            }
        }

        /// <summary>
        /// Starts a request for every model whose setting equals prev and does not wait for them;
        /// errors in those tasks are not observed here. A Connect request runs the cloud check with
        /// register false, so a machine without cloud info ends up DisConnect.
        /// </summary>
        public void ChangeAllPrinterConnectSetting(PrinterConnectSettingsEnum prev, PrinterConnectSettingsEnum next)
        {
            foreach (var item in PrinterList.Values)
            {
                if (item.ConnectionSettings == prev)
                {
                    _ = RequestChangePrinterConnectSetting(item, next);
                }
            }
        }

        /// <summary>
        /// Rewrites the whole row with the new hash. On success it removes the machine's restricted
        /// entry through a new list, so the setter clears BRestricted on that model.
        /// </summary>
        public async Task<bool> UpdatePrinterCertHashAsync(string machineid, string newCertHash)
        {
            // Returns false when no row has that machine id.
            var registered = (await GetRegisteredTable(machineid)).FirstOrDefault();
            if (registered is null) return false;
            registered.CertHash = newCertHash;
            var res = await UpdateRegisteredTable(registered);
            if (res)
            {
                // Removes this machine's entry from MyRestrictedCerts when there is one.
                MachineCertInfo? fItem = MyRestrictedCerts.FirstOrDefault(cert => cert.Machineid == machineid);
                if (fItem is null) return res;
                List<MachineCertInfo> copyMyRestrictedCerts = new();
                copyMyRestrictedCerts.AddRange(MyRestrictedCerts);
                copyMyRestrictedCerts.Remove(fItem);
                MyRestrictedCerts = copyMyRestrictedCerts;
            }
            return res;
        }

        /// <summary>
        /// Restrict machine communication and need to notify to user
        /// </summary>
        public void RestrictCommunication(string machineid)
        {
            // Machine ids that are not in the restricted list are ignored.
            var item = MyRestrictedCerts.FirstOrDefault(cert => cert.Machineid == machineid);
            if (item is not null)
            {
                // the same collection cannot remove item when trying to set
                List<MachineCertInfo> copyMyRestrictedCerts = new();
                copyMyRestrictedCerts.AddRange(MyRestrictedCerts);
                copyMyRestrictedCerts.Remove(item);
                // The entry is swapped for a copy with NeedToCheck false. Because the machine id
                // stays in the list, the diff in UpdatePrinterModelRestricted makes no BRestricted
                // call for it.
                copyMyRestrictedCerts.Add(new MachineCertInfo()
                {
                    Machineid = item.Machineid,
                    Subject = item.Subject,
                    Issuer = item.Issuer,
                    CertHash = item.CertHash,
                    NeedToCheck = false,
                });
                MyRestrictedCerts = copyMyRestrictedCerts;
            }
        }

        /// <summary>
        /// Reads the rows whose machine id column equals the argument and maps them the way
        /// Initialize does, but without its version and connection defaults.
        /// </summary>
        private async Task<List<PrinterDataModel>> GetRegisteredTable(string machineid)
        {
            ResourceList readOpt = new();
            readOpt.Data.Add(new()
            {
                Title = MACHINEID_COLUMN,
                DataType = "TEXT",
                Data = machineid
            });

            return (await _accessor.ReadData(REGISTERED_TABLE_NAME, readOpt))
                .Select(readData =>
                new PrinterDataModel
                {
                    MachineID = readData.Data.Find(x => x.Title == MACHINEID_COLUMN)?.Data?.ToString() ?? string.Empty,
                    Port = readData.Data.Find(x => x.Title == IPADDRESS_COLUMN)?.Data?.ToString() ?? string.Empty,
                    Version = readData.Data.Find(x => x.Title == VERSION_COLUMN)?.Data?.ToString() ?? string.Empty,
                    Connection = readData.Data.Find(x => x.Title == CONNECTION_COLUMN)?.Data?.ToString() ?? string.Empty,
                    DLLName = readData.Data.Find(x => x.Title == DLLNAME_COLUMN)?.Data?.ToString() ?? string.Empty,
                    Nickname = readData.Data.Find(x => x.Title == NICKNAME_COLUMN)?.Data?.ToString() ?? string.Empty,
                    CertHash = readData.Data.Find(x => x.Title == TLSCERTHASH_COLUMN)?.Data?.ToString() ?? string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Writes every column except the machine id, which serves as the match condition.
        /// Connection is sent as its string value under the INTEGER type.
        /// </summary>
        private async Task<bool> UpdateRegisteredTable(PrinterDataModel model)
        {
            ResourceList condition = new();
            condition.Data.Add(new()
            {
                Title = MACHINEID_COLUMN,
                DataType = "TEXT",
                Data = model.MachineID
            });

            ResourceList data = new();
            data.Data.Add(new()
            {
                Title = IPADDRESS_COLUMN,
                DataType = "TEXT",
                Data = model.Port
            });

            data.Data.Add(new()
            {
                Title = VERSION_COLUMN,
                DataType = "TEXT",
                Data = model.Version
            });

            data.Data.Add(new()
            {
                Title = CONNECTION_COLUMN,
                DataType = "INTEGER",
                Data = model.Connection
            });

            data.Data.Add(new()
            {
                Title = DLLNAME_COLUMN,
                DataType = "TEXT",
                Data = model.DLLName
            });

            data.Data.Add(new()
            {
                Title = NICKNAME_COLUMN,
                DataType = "TEXT",
                Data = model.Nickname
            });

            data.Data.Add(new()
            {
                Title = TLSCERTHASH_COLUMN,
                DataType = "TEXT",
                Data = model.CertHash
            });

            return await _accessor.UpdateData(REGISTERED_TABLE_NAME, condition, data);
        }

        /// <summary>
        /// Add List of PrinterModel
        /// </summary>
        /// <param name="printers"></param>
        /// <returns></returns>
        private async Task<bool> AddPrinterModels(List<PrinterDataModel> printers)
        {
            // Add Printer to Printerlist
            var addPrinters = new List<PrinterDataModel>();
            // Only ids that are non-empty and not yet in PrinterList go on, so a second Initialize
            // call skips printers already loaded.
            foreach (var printer in printers)
            {
                if (string.IsNullOrEmpty(printer.MachineID)) continue;
                if (PrinterList.ContainsKey(printer.MachineID)) continue;

                // A missing DLL name is derived from the machine id by the searcher type's
                // ConvertMachineidToDLLname. A null target in InvokeMember makes this a static
                // call. Any exception or empty result leaves the name empty.
                if (string.IsNullOrEmpty(printer.DLLName) && searcherType != null)
                {
                    try
                    {
                        var convertedDLLString = searcherType.InvokeMember("ConvertMachineidToDLLname",
                            BindingFlags.InvokeMethod, null, null, [printer.MachineID]);
                        if (convertedDLLString is string dllname && !string.IsNullOrEmpty(dllname))
                        {
                            printer.DLLName = dllname;
                        }
                    }
                    catch
                    {
                        // Parse Error
                    }
                }

                // The possibly resolved DLL name is written back together with the version and
                // address, so the next start reads it from the table. The result of this write is
                // ignored.
                addPrinters.Add(printer);
                ResourceList condition = new();
                ResourceList data = new();
                condition.Data.Add(new()
                {
                    Title = MACHINEID_COLUMN,
                    DataType = "TEXT",
                    Data = printer.MachineID
                });
                data.Data.Add(new()
                {
                    Title = VERSION_COLUMN,
                    DataType = "TEXT",
                    Data = printer.Version
                });
                data.Data.Add(new()
                {
                    Title = IPADDRESS_COLUMN,
                    DataType = "TEXT",
                    Data = printer.Port
                });
                data.Data.Add(new()
                {
                    Title = DLLNAME_COLUMN,
                    DataType = "TEXT",
                    Data = printer.DLLName
                });

                await _accessor.UpdateData(REGISTERED_TABLE_NAME, condition, data);
            }

            // With nothing new there is nothing to download, and this is reported as success.
            if (addPrinters.Count == 0) return true;
            // Update all DLL
            var DllList = new HashSet<string>(["ALL.dll"]);
            foreach (var printer in addPrinters)
            {
                DllList.Add(printer.DLLName);
            }

            // res records this first bulk update; models are still created below even when it
            // fails.
            bool res = await dllManager.UpdateDlls(DllList);
            List<Task> machineInfoCheckTasks = [];
            foreach (var printer in addPrinters)
            {
                // bDownloadDll stays false here because the bulk update above has already fetched
                // these DLLs.
                if (await AddPrinterModel(printer.MachineID, printer.Version,
                        printer.Port, printer.DLLName))
                {
                    if (!string.IsNullOrEmpty(printer.Nickname))
                        PrinterList[printer.MachineID].Nickname = printer.Nickname;
                    // Connection is the only method that has to be done asynchronously to AddPrinterModel
                    // restore printer's connection setting
                    if (Enum.TryParse(printer.Connection, out PrinterConnectSettingsEnum connection))
                    {
                        // Stored settings are normalised before they are requested again. Connect,
                        // DisConnect, ConnectList, Connect2Die and DisConnect2Die all become a
                        // Connect request, which re-runs the cloud check. ConnectNoDirect and any
                        // other value are applied as stored. A numeric string such as "0" parses
                        // to the member with that value and follows that member's case.
                        PrinterConnectSettingsEnum connectionSetting = default;
                        var printermodel = PrinterList[printer.MachineID];
                        switch (connection)
                        {
                            case PrinterConnectSettingsEnum.Connect:
                            case PrinterConnectSettingsEnum.DisConnect:
                            case PrinterConnectSettingsEnum.ConnectList:
                            case PrinterConnectSettingsEnum.Connect2Die:
                            case PrinterConnectSettingsEnum.DisConnect2Die:
                                connectionSetting = PrinterConnectSettingsEnum.Connect;
                                break;
                            case PrinterConnectSettingsEnum.ConnectNoDirect:
                                connectionSetting = PrinterConnectSettingsEnum.ConnectNoDirect;
                                break;
                            default:
                                connectionSetting = connection;
                                break;
                        }
                        // The tasks are collected and awaited at the end, so the cloud checks run
                        // while the DLL list update below proceeds.
                        machineInfoCheckTasks.Add(RequestChangePrinterConnectSetting(PrinterList[printer.MachineID],
                            connectionSetting));
                    }
                }
            }
            // Update DLL List from Printers
            var dllList = new HashSet<string>();
            // Gathers the extra DLLs that every listed model asks for, not only the new ones.
            foreach (var printer in PrinterList)
            {
                foreach (var dllname in printer.Value.DownloadDllList)
                {
                    dllList.Add(dllname);
                }
            }
            // The second update runs only if the first succeeded, and the method returns its
            // outcome. Failure to create a single model does not change the result.
            if (res)
                res = await dllManager.UpdateDlls(dllList);

            // Waiting here means Initialize returns only after every restored connection setting
            // has been resolved.
            await Task.WhenAll(machineInfoCheckTasks);
            return res;
        }

        /// <summary>
        /// Add printer model to the printer list
        /// </summary>
        /// <param name="machineid"></param>
        /// <param name="version"></param>
        /// <param name="port"></param>
        /// <param name="dll"></param>
        /// <param name="bDownloadDll"></param>
        /// <returns></returns>
        private async Task<bool> AddPrinterModel(string machineid, string version, object port, string dll, bool bDownloadDll = false)
        {
            if (string.IsNullOrEmpty(machineid)) return false;

            // The named DLL is tried first, and a null model falls through to ALL.dll. A model
            // that rejects its port returns false without trying the fallback.
            if (!string.IsNullOrEmpty(dll))
            {
                var printer = await CreatePrinterModel(machineid, version, dll, bDownloadDll);

                if (printer != null)
                {
                    if (!printer.SetPort(port.ParsePort()))
                    {
                        return false;
                    }

                    // Subscribing before the model is added lets later changes to its setting,
                    // address and nickname be persisted. Callers check ContainsKey before reaching
                    // this Add.
                    printer.PropertyChanged += Printer_PropertyChanged;
                    PrinterList.Add(machineid, printer);
                    return true;
                }
            }

            var dPrinter = await CreatePrinterModel(machineid, version, "ALL.dll", bDownloadDll);
            if (dPrinter != null)
            {
                if (!dPrinter.SetPort(port.ParsePort()))
                {
                    return false;
                }

                dPrinter.PropertyChanged += Printer_PropertyChanged;
                PrinterList.Add(machineid, dPrinter);
                return true;
            }

            // Logged only when both attempts produced no model. The machineid part of the
            // condition always holds at this point.
            if (!string.IsNullOrEmpty(machineid) && !string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(dll))
                Log.logger.Error($"Failed to register printer. Machineid : {machineid}, Version : {version}, DLL : {dll}");
            return false;
        }

        /// <summary>
        /// Create Printer Model from <paramref name="dllname"/>
        /// </summary>
        /// <param name="machineid"></param>
        /// <param name="version"></param>
        /// <param name="dllname"></param>
        /// <param name="bDownloadDll"></param>
        /// <returns></returns>
        private async Task<PrinterModel?> CreatePrinterModel(string machineid, string version, string dllname, bool bDownloadDll)
        {
            // Without an enqueue function for the machine, no model can be built.
            Func<SocketCommand, bool>? enqueueFunc = _initializer.GetEnqueueFunction(machineid);
            if (enqueueFunc == null) return null;

            if (bDownloadDll)
            {
                var dlls = new HashSet<string> { dllname };
                // With bDownloadDll the named DLL is fetched first, and a failed download ends the
                // attempt with null.
                if (await dllManager.UpdateDlls(dlls) == false) return null;
            }

            var path = Path.Combine(_initializer.DllFolderPath(), dllname);

            try
            {
                // Loads from the plug-in folder. A failure in LoadFrom or GetTypes lands in the
                // outer catch and yields null.
                var asm = Assembly.LoadFrom(path);
                foreach (var type in asm.GetTypes())
                {
                    // Only sealed, non-abstract classes are candidates.
                    if ((type.Attributes & TypeAttributes.Abstract) != 0 ||
                        (type.Attributes & TypeAttributes.Sealed) == 0)
                        continue;

                    // Climbs to the class whose direct base is NotificationObject and requires
                    // that class to be PrinterModel. For a chain C : B : PrinterModel :
                    // NotificationObject, the walk stops at PrinterModel and the type passes. A
                    // chain that never reaches NotificationObject ends at null and is skipped.
                    Type? baseType = type;
                    while (baseType != null && baseType.BaseType != typeof(NotificationObject))
                    {
                        baseType = baseType.BaseType;
                    }
                    if (baseType != typeof(PrinterModel))
                        continue;

                    var modelD2CInvoker = _initializer.GetModelD2CInvokeFunction(machineid);
                    var modelNotificationInvoker = _initializer.GetModelNotificationInvokeFunction(machineid);
                    var subModuleInvoker = _initializer.GetSubModuleInvokeFunction();
                    // If any invoker is missing, the whole search stops with null, not just this
                    // type.
                    if (modelD2CInvoker == null || modelNotificationInvoker == null || subModuleInvoker == null) return null;
                    // The constructor is matched by these six arguments in this order. A type
                    // without such a constructor throws, and the inner catch skips it.
                    var args = new object[]
                    {
                        machineid,
                        enqueueFunc,
                        _accessor,
                        modelNotificationInvoker,
                        modelD2CInvoker,
                        subModuleInvoker
                    };
                    try
                    {
                        var instance = Activator.CreateInstance(type, args);
                        if (instance is not PrinterModel printer)
                            continue;

                        // The model name passed on is the machine id up to its first underscore,
                        // so "M1_0042" gives "M1"; an id without an underscore is passed whole.
                        // The first candidate that accepts the name, the version and the id is
                        // returned.
                        if (!printer.IsValidModel(machineid.Split("_")[0], version) 
                            || !printer.IsCorrectMachineID())
                            continue;

                        if (bDownloadDll)
                        {
                            // The model's extra DLLs are fetched only for new registrations. A
                            // failed fetch returns null instead of trying the next type.
                            if (await dllManager.UpdateDlls([.. printer.DownloadDllList]) == false)
                            {
                                return null;
                            }
                        }

                        return printer;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Update Printer status
        /// </summary>
        private void Printer_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each case writes one column for the sender's machine id without awaiting, and
            // neither results nor errors are observed.
            switch (e.PropertyName)
            {
                case nameof(PrinterModel.ConnectionSettings)
                    when sender is PrinterModel printer:
                    _ = UpdatePrinterConnectionSettings(printer.MachineID, printer.ConnectionSettings);
                    break;
                case nameof(PrinterModel.Port)
                    when sender is PrinterModel printer:
                    ResourceList condition = new();
                    ResourceList data = new();
                    condition.Data.Add(new()
                    {
                        Title = MACHINEID_COLUMN,
                        DataType = "TEXT",
                        Data = printer.MachineID
                    });
                    data.Data.Add(new()
                    {
                        Title = IPADDRESS_COLUMN,
                        DataType = "TEXT",
                        Data = printer.GetPort().ToString()
                    });
                    // The address is stored as text, in the same form as RegisterPrinter's
                    // port.ToString(), and Initialize later reads it back as Port.
                    _ = _accessor.UpdateData(
                        REGISTERED_TABLE_NAME,
                        condition,
                        data);
                    break;
                case nameof(PrinterModel.Nickname)
                    when sender is PrinterModel printer:
                    ResourceList data2 = new();
                    ResourceList condition2 = new();
                    condition2.Data.Add(new()
                    {
                        Title = MACHINEID_COLUMN,
                        DataType = "TEXT",
                        Data = printer.MachineID
                    });

                    data2.Data.Add(new()
                    {
                        Title = NICKNAME_COLUMN,
                        DataType = "TEXT",
                        Data = printer.Nickname ?? string.Empty
                    });

                    // A null nickname is stored as an empty string.
                    _ = _accessor.UpdateData(
                        REGISTERED_TABLE_NAME,
                        condition2,
                        data2);
                    break;
            }
        }

        /// <summary>
        /// Update Printer Connection Status
        /// </summary>
        /// <param name="machineid"></param>
        /// <param name="setting"></param>
        /// <returns></returns>
        private async Task<bool> UpdatePrinterConnectionSettings(string machineid, PrinterConnectSettingsEnum setting)
        {
            // Machines that are not in PrinterList are not written, which is why RegisterPrinter
            // calls this only after the model has been added.
            if (!PrinterList.ContainsKey(machineid)) return false;

            ResourceList data = new();
            ResourceList condition = new();
            // The enum is stored as its integer value, and AddPrinterModels parses it back with
            // Enum.TryParse.
            data.Data.Add(new()
            {
                Title = CONNECTION_COLUMN,
                DataType = "INTEGER",
                Data = (int)setting
            });
            condition.Data.Add(new()
            {
                Title = MACHINEID_COLUMN,
                DataType = "TEXT",
                Data = machineid
            });

            return await _accessor.UpdateData(REGISTERED_TABLE_NAME, condition, data);
        }

        /// <summary>
        /// PrinterModel data
        /// </summary>
        [JsonObject("PrinterDataModel")]
        public class PrinterDataModel
        {
            /// <summary>
            /// MachineID
            /// </summary>
            [JsonProperty("machineid")]
            public string MachineID { get; set; } = string.Empty;

            /// <summary>
            /// Port
            /// </summary>
            [JsonProperty("port")]
            public string Port { get; set; } = string.Empty;

            /// <summary>
            /// Version
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; } = string.Empty;

            /// <summary>
            /// Connection Settings
            /// </summary>
            [JsonProperty("connection")]
            public string Connection { get; set; } = string.Empty;

            /// <summary>
            /// DLL name
            /// </summary>
            [JsonProperty("dllname")]
            public string DLLName { get; set; } = string.Empty;

            /// <summary>
            /// Nickname from database
            /// </summary>
            [JsonProperty("nickname")]
            public string Nickname { get; set; } = string.Empty;

            /// <summary>
            /// Hash of the printer's TLS certificate
            /// </summary>
            [JsonProperty("certhash")]
            public string CertHash { get; set; } = string.Empty;
        }

        /// <summary>
        /// Certificate details of a machine under communication restriction, matched to printer
        /// models by Machineid in UpdatePrinterModelRestricted.
        /// </summary>
        public class MachineCertInfo
        {
            public string Machineid { get; set; } = string.Empty;
            public string Issuer { get; set; } = string.Empty;
            public string Subject { get; set; } = string.Empty;
            public string CertHash { get; set; } = string.Empty;
            /// <summary>
            /// Starts true; RestrictCommunication swaps an entry for a copy with this flag set to
            /// false.
            /// </summary>
            public bool NeedToCheck { get; set; } = true;
        }
    }
}
