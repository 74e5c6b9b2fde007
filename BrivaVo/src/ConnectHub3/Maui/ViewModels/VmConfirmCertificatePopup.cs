/*
 * Fills the popup's fields from a certificate JObject in the constructor, where "Machineid" is
 * split on '_' into model and serial. Initialize then looks up that same machine id in the printer
 * commander's list to fill the address and firmware fields, so it must run after construction.
 * UpdateContentsSize divides the base sizes by screen density. Both commands close the popup: OK
 * stores the hash through the printer commander and alerts if that fails, while Cancel restricts
 * communication first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    public partial class VmConfirmCertificatePopup : ViewModel
    {
        private readonly CommunityToolkit.Maui.Views.Popup _popup;
        /// <summary>
        /// OKButton invokes this with an empty title, a message and a button label, and does not
        /// check it for null, so it must be assigned before OK is pressed.
        /// </summary>
        public Action<string, string, string> _displayAlert;

        /// <summary>
        /// Key for the printer-list lookup and for both commands; it stays empty when certInfo has
        /// no non-empty "Machineid".
        /// </summary>
        public string Machineid = string.Empty;

        [ObservableProperty]
        private string _model = string.Empty;
        [ObservableProperty]
        private string _serial = string.Empty;
        [ObservableProperty]
        private string _ipAddress = string.Empty;
        [ObservableProperty]
        private string _firmwareVersion = string.Empty;
        [ObservableProperty]
        private string _issuer = string.Empty;
        [ObservableProperty]
        private string _subject = string.Empty;
        [ObservableProperty]
        private string _certhash = string.Empty;

        [ObservableProperty]
        private object _okButtonColor = "#4472C4";
        [ObservableProperty]
        private object _cancelButtonColor = Colors.Gray;
        [ObservableProperty]
        private double _sizeL = 30.0;

        [ObservableProperty]
        private double _sizeM = 20.0;

        [ObservableProperty]
        private double _sizeS = 15.0;

        [ObservableProperty]
        private double _sizeSS = 10.0;

        [ObservableProperty]
        private double _buttonHeight = 30.0;

        [ObservableProperty]
        private double _buttonWidth = 120.0;

        [ObservableProperty]
        private double _buttonFontSize = 18.0;

        [ObservableProperty]
        private double _rowHeight = 35.0;

        [ObservableProperty]
        private double _checkBoxScale = 1.0;

        [ObservableProperty]
        private double _lineSpacing = -5.6;

        [ObservableProperty]
        private double _controlSpacing = -2.8;

        [ObservableProperty]
        private Thickness _margin1 = new Thickness(10, 0);

        public VmConfirmCertificatePopup(CommunityToolkit.Maui.Views.Popup popup, JObject certInfo)
        {
            // Runs before any field is read, so sizes are set even if certInfo is empty; at
            // density 2.0, SizeL becomes 15 and ButtonWidth 60.
            UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);

            _popup = popup;

            if (certInfo.TryGetValue("Machineid", out JToken? machineId))
            {
                string? machineidString = machineId.ToString();
                if (machineidString != null && !string.IsNullOrEmpty(machineidString))
                {
                    Machineid = machineidString;
                    string[] idParts = machineidString.Split('_');
                    // "AB_123" gives Model "AB" and Serial "123"; an id with no underscore or with
                    // two of them leaves both empty, though Machineid is still kept.
                    if (idParts.Length == 2)
                    {
                        Model = idParts[0];
                        Serial = idParts[1];
                    }
                }
            }

            if (certInfo.TryGetValue("Issuer", out JToken? issuer))
            {
                string? issuerString = issuer.ToString();
                if (issuerString != null && !string.IsNullOrEmpty(issuerString))
                {
                    Issuer = issuerString;
                }
            }

            if (certInfo.TryGetValue("Subject", out JToken? subject))
            {
                string? subjectString = subject.ToString();
                if (subjectString != null && !string.IsNullOrEmpty(subjectString))
                {
                    Subject = subjectString;
                }
            }

            if (certInfo.TryGetValue("CertHash", out JToken? certHash))
            {
                string? certHashString = certHash.ToString();
                if (certHashString != null && !string.IsNullOrEmpty(certHashString))
                {
                    Certhash = certHashString;
                }
            }
        }

        public void Initialize()
        {
            // An unknown or empty Machineid leaves IpAddress and FirmwareVersion empty.
            if (Models.DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(Machineid))
            {
                var printerModel = Models.DIContainer.PrinterCommanderInstance().PrinterList[Machineid];
                IpAddress = printerModel.GetPort()?.ToString() ?? string.Empty;
                // "VER" is preferred, and "FIRMWARE_VERSION" is used only when "VER" is missing or
                // empty.
                string key = string.IsNullOrEmpty(printerModel.Parameter.GetParameter("VER")?.ToString()) ? "FIRMWARE_VERSION" : "VER";
                FirmwareVersion = GetVersionForDisplay(printerModel.Parameter.GetParameter(key)?.ToString() ?? string.Empty);
            }
        }

        private string GetVersionForDisplay(string ver)
        {
            string result = ver;
            // Strings that Version.TryParse rejects are returned unchanged.
            if (!string.IsNullOrEmpty(ver) && Version.TryParse(ver, out Version? version))
            {
                // PadLeft pads on the left, so "1.2.3" becomes "1.02.03" and "2.5" becomes
                // "2.05"; a component with two or more digits is kept as is.
                result = version.Major.ToString() + @"." + version.Minor.ToString().PadLeft(2, '0');
                if (version.Build >= 0)
                {
                    result += @"." + version.Build.ToString().PadLeft(2, '0');
                }
                // Revision is -1 for a version with only three parts, so this step is skipped for
                // "1.2.3".
                if (version.Revision >= 0)
                {
                    result += @"." + version.Revision.ToString().PadLeft(2, '0');
                }
            }

            return result;
        }

        public void UpdateContentsSize(double density)
        {
            SizeL = 30.0 / density;
            SizeM = 20.0 / density;
            SizeS = 15.0 / density;
            SizeSS = 10.0 / density;
            ButtonHeight = 30.0 / density;
            ButtonWidth = 120.0 / density;
            // SizeS has just been rescaled, so this line must stay after that assignment.
            Margin1 = new Thickness(SizeS, 0);
        }

        [RelayCommand]
        public async Task OKButton()
        {
            // The popup closes whether or not the hash was saved; a false result only shows the
            // alert.
            if(!await Models.DIContainer.PrinterCommanderInstance().UpdatePrinterCertHashAsync(Machineid, Certhash))
            {
                _displayAlert.Invoke("", Properties.Resources.PrinterUnselectMsg, "OK");
            }
            await _popup.CloseAsync();
        }

        [RelayCommand]
        public async Task CancelButton()
        {
            // No hash is stored on this path, and only the restriction is applied before the popup
            // closes.
            Models.DIContainer.PrinterCommanderInstance().RestrictCommunication(Machineid);
            await _popup.CloseAsync();
        }
    }
}
