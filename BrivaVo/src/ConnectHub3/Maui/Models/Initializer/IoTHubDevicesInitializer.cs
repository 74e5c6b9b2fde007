/*
 * Answers the cloud device layer's questions about printers by looking them up by machine id in
 * the commander's shared printer list. It also hands out the DLL manager, the account manager and
 * the cloud invoke delegate from the container.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using System.Collections.Specialized;
using BrivaVo.ConnectHub3.Core.Utility;

using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer
{
	class IoTHubDevicesInitializer : IIoTHubDevicesInitializer
	{
		public PrinterParameter? GetPrinterParameter(string machineid)
		{
			var printerList = DIContainer.PrinterCommanderInstance().PrinterList;

			// An unknown machine id yields null rather than a missing-key exception;
			// GetPrinterModel follows the same rule.
			if (printerList.ContainsKey(machineid) == false) {
				return null;
			}

			return printerList[machineid].Parameter;
		}

		public Func<JObject, Action<bool, JObject>, bool> GetPrinterModelRequestFunction(string machineid)
		{
			// The printer's own Request method; null for an unknown machine id, like the lookups here.
			return GetPrinterModel(machineid) is PrinterModel printer ? printer.Request : null!;
		}

		public PrinterModel? GetPrinterModel(string machineid)
		{
			var printerList = DIContainer.PrinterCommanderInstance().PrinterList;

			if (printerList.ContainsKey(machineid) == false) {
				return null;
			}
			return printerList[machineid];
		}

		public void SetPrinterListChangedNotificationHandler(NotifyCollectionChangedEventHandler handler)
		{
			var printerList = DIContainer.PrinterCommanderInstance().PrinterList;
			// Each call adds one more subscription, and nothing here removes it.
			printerList.CollectionChanged += handler;
		}

		public DLLManager GetDLLManagerInstance()
		{
			return DIContainer.DLLManagerInstance();
		}

		public IAccountManager GetAccountManagerInstance()
		{
			return DIContainer.AccountManagerInstance();
		}

		public Func<JObject, Task<JObject>> GetD2CInvokeFunction()
		{
			return DIContainer.CloudUploaderInstance().D2CInvoke;
		}
	}
}
