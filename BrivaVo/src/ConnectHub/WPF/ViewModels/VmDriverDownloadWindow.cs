/*
 * Fetches the USB driver list from the cloud service, turns each valid entry into a clickable item
 * in an observable list, and closes the window on OK or on a "close" system command. The view must
 * set CloseWindow and OpenDownloadLink. Initialize then calls the cloud uploader, parses its reply
 * and fills DriverList, raising a change notice so the view redraws. Each DownloadItem keeps its
 * own URL as given (the view opens it through the shell, not cmd, so nothing is escaped) and
 * hands it to the shared link action when clicked.
 */
using Newtonsoft.Json.Linq;
using BrivaVo.ConnectHub.WPF.Models;
using BrivaVo.Common.Utility;
using System.Collections.ObjectModel;
using System.Net;

namespace BrivaVo.ConnectHub.WPF.ViewModels
{
	class VmDriverDownloadWindow : ViewModel
	{
		public Action CloseWindow { get; set; }
		/// <summary>
		/// Each item captures this action when it is built, so it must be assigned before
		/// Initialize runs; assigning it later does not reach items that already exist.
		/// </summary>
		public Action<string> OpenDownloadLink { get; set; }
		private ObservableCollection<DownloadItem> _driverList = new ObservableCollection<DownloadItem>();

        
        public VmDriverDownloadWindow()
		{
			OkCommand = new DelegateCommand(OKPressed);
			SystemCommand = new DelegateCommand<object>(SystemCommandExecute);
		}

		/// <summary>
		/// Entries are added only when result is true, statuscode is 200 and content parses to an
		/// array; any other reply leaves the list unchanged without an error. Items are appended,
		/// so a second call adds duplicates.
		/// </summary>
		public async Task Initialize()
		{
			// API call to get the driver list here
			JObject apicall = new JObject()
			{
				["endpoint"] = "usbdriver/list",
				["method"] = "Get",
				["param"] = new JObject()
			};

			JObject? apiresult = await DIContainer.CloudUploaderInstance().D2CInvoke(apicall);
			bool success = false;

			if (apiresult.ContainsKey("result"))
			{
				bool? result = JsonParser.ToObject<bool?>(apiresult["result"]);
				if (result != null)
				{
					success = (bool)result;
				}
			}

			if (success == true && apiresult.ContainsKey("statuscode"))
			{
				HttpStatusCode? statuscode = JsonParser.ToObject<HttpStatusCode?>(apiresult["statuscode"]);
				if (statuscode == HttpStatusCode.OK && apiresult.ContainsKey("content"))
				{
					// the JSON string returned here should be a JArray
					JArray? arrayJObj = JsonParser.FromObject<JArray>(JsonParser.ToObject<string>(apiresult["content"]));
					if (arrayJObj != null)
					{
						foreach (var element in arrayJObj)
						{
							// Elements that are not objects, lack view or url, or have an empty
							// name are skipped one by one, while an empty url is still accepted.
							if (element is JObject driverinfo)
							{
								if (driverinfo.ContainsKey("view"))
								{
									string? drivername = JsonParser.ToObject<string>(driverinfo["view"]);
									if (drivername != null)
									{
										if (driverinfo.ContainsKey("url"))
										{
											string? driverurl = JsonParser.ToObject<string>(driverinfo["url"]);
											if (driverurl != null)
											{
												if (!string.IsNullOrEmpty(drivername))
												{
													DriverList.Add(new DownloadItem(drivername, driverurl, OpenDownloadLink));
												}
											}
										}
									}
								}
							}
						}

						RaisePropertyChanged("DriverList");
					}
				}
			}
		}

		public DelegateCommand<object> SystemCommand { get; private set; }
		/// <summary>
		/// Only the exact string "close" closes the window; any other parameter is ignored.
		/// </summary>
		private void SystemCommandExecute(object x)
		{
			string? msg = x as string;
			if (msg != null)
			{
				if (msg.Equals("close"))
				{
					CloseWindow?.Invoke();
				}
			}
		}

		public DelegateCommand OkCommand { get; private set; }
		private void OKPressed()
		{
			CloseWindow?.Invoke();
		}

		public ObservableCollection<DownloadItem> DriverList
		{
			get { return _driverList; }
			set
			{
				_driverList = value;
				RaisePropertyChanged("DriverList");
			}
		}

		public class DownloadItem : ViewModel
		{
			private Action<string> OpenDownloadLink;
            private string _url;
            private string _drivername = string.Empty;

			public DownloadItem(string drivername, string url, Action<string> invoker)
			{
				OpenLink = new DelegateCommand(LinkClicked);
				_url             = url;
				DriverName       = drivername;
				OpenDownloadLink = invoker;
			}

			public string DriverName
			{
				get
				{
					return _drivername;
				}

				set
				{
					if (value != _drivername)
					{
						_drivername = value;
						RaisePropertyChanged("DriverName");
					}
				}
			}

			public DelegateCommand OpenLink { get; private set; }
			private void LinkClicked()
			{
				OpenDownloadLink.Invoke(_url);
			}
		}
	}
}
