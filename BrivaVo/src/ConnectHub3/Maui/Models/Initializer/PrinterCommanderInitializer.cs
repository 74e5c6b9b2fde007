/*
 * Supplies the printer commander with the DLL folder, a machine's sending-queue enqueue function,
 * and cloud invoke delegates, either shared or tied to one machine id.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer
{
	public class PrinterCommanderInitializer : IPrinterCommanderInitializer
	{
		public string DllFolderPath()
		{
			// Same folder that DLLManagerInitializer creates and downloads into; the two must stay
			// equal or plug-ins are looked up in the wrong place.
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect/dlls");
		}

		public Func<SocketCommand, bool> GetEnqueueFunction(string machineid)
		{
			return DIContainer.CommunicationInstance().SendingQueue.GetEnqueueFunction(machineid);
		}

		public Func<JObject, Task<JObject>> GetD2CInvokeFunction()
		{
			return DIContainer.CloudUploaderInstance().D2CInvoke;
		}

		public Func<JObject, Task<bool>> GetNotificationInvokeFunction()
		{
			return DIContainer.CloudUploaderInstance().NotificationInvoke;
		}

		public DLLManager GetDllManagerInstance()
		{
			return DIContainer.DLLManagerInstance();
		}

		/// <summary>
		/// Unlike GetD2CInvokeFunction, this asks the container for the uploader of one machine id.
		/// </summary>
		public Func<JObject, Task<JObject>> GetModelD2CInvokeFunction(string machineid)
		{
			return DIContainer.CloudUploaderInstance(machineid).D2CInvoke;
		}

		public Func<JObject, Task<bool>> GetModelNotificationInvokeFunction(string machineid)
		{
			return DIContainer.CloudUploaderInstance(machineid).NotificationInvoke;
		}

		public Func<JObject, Task<JObject>> GetSubModuleInvokeFunction()
		{
			return DIContainer.DLLManagerInstance().SubModuleInvoke;
		}
	}
}
