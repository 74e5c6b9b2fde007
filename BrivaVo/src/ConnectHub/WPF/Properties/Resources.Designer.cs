namespace BrivaVo.ConnectHub.WPF.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Account {
            get {
                return ResourceManager.GetString("Account", resourceCulture);
            }
        }
        
        public static string AccountColon {
            get {
                return ResourceManager.GetString("AccountColon", resourceCulture);
            }
        }
        
        public static string AddNewPrinter {
            get {
                return ResourceManager.GetString("AddNewPrinter", resourceCulture);
            }
        }
        
        public static string AddPrinterButtonToolTip {
            get {
                return ResourceManager.GetString("AddPrinterButtonToolTip", resourceCulture);
            }
        }
        
        public static string AddPrinterMsg {
            get {
                return ResourceManager.GetString("AddPrinterMsg", resourceCulture);
            }
        }
        
        public static string Address {
            get {
                return ResourceManager.GetString("Address", resourceCulture);
            }
        }
        
        public static string AddressColon {
            get {
                return ResourceManager.GetString("AddressColon", resourceCulture);
            }
        }
        
        public static string Agree {
            get {
                return ResourceManager.GetString("Agree", resourceCulture);
            }
        }
        
        public static string AgreementURL {
            get {
                return ResourceManager.GetString("AgreementURL", resourceCulture);
            }
        }
        
        public static string Apply {
            get {
                return ResourceManager.GetString("Apply", resourceCulture);
            }
        }
        
        public static string ApplyBtn {
            get {
                return ResourceManager.GetString("ApplyBtn", resourceCulture);
            }
        }
        
        public static string ApplyChangeBtn {
            get {
                return ResourceManager.GetString("ApplyChangeBtn", resourceCulture);
            }
        }
        
        public static string AppName {
            get {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        public static string AskRemovingPrinter {
            get {
                return ResourceManager.GetString("AskRemovingPrinter", resourceCulture);
            }
        }
        
        public static string AutoApplicationUpdate {
            get {
                return ResourceManager.GetString("AutoApplicationUpdate", resourceCulture);
            }
        }
        
        public static string AutoPrinterRegistration {
            get {
                return ResourceManager.GetString("AutoPrinterRegistration", resourceCulture);
            }
        }
        
        public static string BackBtn {
            get {
                return ResourceManager.GetString("BackBtn", resourceCulture);
            }
        }
        
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string Caution {
            get {
                return ResourceManager.GetString("Caution", resourceCulture);
            }
        }
        
        public static string ChangeStatus {
            get {
                return ResourceManager.GetString("ChangeStatus", resourceCulture);
            }
        }
        
        public static string ChangeStatusWarningDialog {
            get {
                return ResourceManager.GetString("ChangeStatusWarningDialog", resourceCulture);
            }
        }
        
        public static string CheckingRegisteredHub {
            get {
                return ResourceManager.GetString("CheckingRegisteredHub", resourceCulture);
            }
        }
        
        public static string CheckingVersionMsg {
            get {
                return ResourceManager.GetString("CheckingVersionMsg", resourceCulture);
            }
        }
        
        public static string CheckNetworkMsg {
            get {
                return ResourceManager.GetString("CheckNetworkMsg", resourceCulture);
            }
        }
        
        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        public static string CloseAppAndUpdateMsg {
            get {
                return ResourceManager.GetString("CloseAppAndUpdateMsg", resourceCulture);
            }
        }
        
        public static string Confirm {
            get {
                return ResourceManager.GetString("Confirm", resourceCulture);
            }
        }
        
        public static string ConfirmIP {
            get {
                return ResourceManager.GetString("ConfirmIP", resourceCulture);
            }
        }
        
        public static string ConfirmLicenseAgreement {
            get {
                return ResourceManager.GetString("ConfirmLicenseAgreement", resourceCulture);
            }
        }
        
        public static string ConnectInvitation {
            get {
                return ResourceManager.GetString("ConnectInvitation", resourceCulture);
            }
        }
        
        public static string ConnectionCheckMsg {
            get {
                return ResourceManager.GetString("ConnectionCheckMsg", resourceCulture);
            }
        }
        
        public static string ConnectionErrorMessage {
            get {
                return ResourceManager.GetString("ConnectionErrorMessage", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap default_machine {
            get {
                object obj = ResourceManager.GetObject("default_machine", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string DeletePrinterButtonToolTip {
            get {
                return ResourceManager.GetString("DeletePrinterButtonToolTip", resourceCulture);
            }
        }
        
        public static string Detached {
            get {
                return ResourceManager.GetString("Detached", resourceCulture);
            }
        }
        
        public static string DetachedMsg {
            get {
                return ResourceManager.GetString("DetachedMsg", resourceCulture);
            }
        }
        
        public static string DetachedSetting {
            get {
                return ResourceManager.GetString("DetachedSetting", resourceCulture);
            }
        }
        
        public static string Details {
            get {
                return ResourceManager.GetString("Details", resourceCulture);
            }
        }
        
        public static string DoNotShowUntilNext {
            get {
                return ResourceManager.GetString("DoNotShowUntilNext", resourceCulture);
            }
        }
        
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        public static string DownloadCertificateLinkURL {
            get {
                return ResourceManager.GetString("DownloadCertificateLinkURL", resourceCulture);
            }
        }
        
        public static string DownloadCompleted {
            get {
                return ResourceManager.GetString("DownloadCompleted", resourceCulture);
            }
        }
        
        public static string DownloadDriver {
            get {
                return ResourceManager.GetString("DownloadDriver", resourceCulture);
            }
        }
        
        public static string DownloadFailed {
            get {
                return ResourceManager.GetString("DownloadFailed", resourceCulture);
            }
        }
        
        public static string DownloadFailedMsg {
            get {
                return ResourceManager.GetString("DownloadFailedMsg", resourceCulture);
            }
        }
        
        public static string DriverDownload {
            get {
                return ResourceManager.GetString("DriverDownload", resourceCulture);
            }
        }
        
        public static string DriverDownloadTitle {
            get {
                return ResourceManager.GetString("DriverDownloadTitle", resourceCulture);
            }
        }
        
        public static string EditPrinter {
            get {
                return ResourceManager.GetString("EditPrinter", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        
        public static string ExitAppMsg {
            get {
                return ResourceManager.GetString("ExitAppMsg", resourceCulture);
            }
        }
        
        public static string FailedOpenWindow {
            get {
                return ResourceManager.GetString("FailedOpenWindow", resourceCulture);
            }
        }
        
        public static string FailedOpenWindowMsg {
            get {
                return ResourceManager.GetString("FailedOpenWindowMsg", resourceCulture);
            }
        }
        
        public static string FailedPrinterRegistrationMsg {
            get {
                return ResourceManager.GetString("FailedPrinterRegistrationMsg", resourceCulture);
            }
        }
        
        public static string FinishApplication {
            get {
                return ResourceManager.GetString("FinishApplication", resourceCulture);
            }
        }
        
        public static string FirestRegistrationSucceed {
            get {
                return ResourceManager.GetString("FirestRegistrationSucceed", resourceCulture);
            }
        }
        
        public static string FirewallHelpURL {
            get {
                return ResourceManager.GetString("FirewallHelpURL", resourceCulture);
            }
        }
        
        public static string FirmwareVersion {
            get {
                return ResourceManager.GetString("FirmwareVersion", resourceCulture);
            }
        }
        
        public static string FirmwareVersionColon {
            get {
                return ResourceManager.GetString("FirmwareVersionColon", resourceCulture);
            }
        }
        
        public static string Help {
            get {
                return ResourceManager.GetString("Help", resourceCulture);
            }
        }
        
        public static string HelpCertificateLinkURL {
            get {
                return ResourceManager.GetString("HelpCertificateLinkURL", resourceCulture);
            }
        }
        
        public static string HelpURL {
            get {
                return ResourceManager.GetString("HelpURL", resourceCulture);
            }
        }
        
        public static string hoge {
            get {
                return ResourceManager.GetString("hoge", resourceCulture);
            }
        }
        
        public static string Ignore {
            get {
                return ResourceManager.GetString("Ignore", resourceCulture);
            }
        }
        
        public static string InterfaceColon {
            get {
                return ResourceManager.GetString("InterfaceColon", resourceCulture);
            }
        }
        
        public static string Invalid {
            get {
                return ResourceManager.GetString("Invalid", resourceCulture);
            }
        }
        
        public static string InvalidIPAddress {
            get {
                return ResourceManager.GetString("InvalidIPAddress", resourceCulture);
            }
        }
        
        public static string IPAddress {
            get {
                return ResourceManager.GetString("IPAddress", resourceCulture);
            }
        }
        
        public static string License {
            get {
                return ResourceManager.GetString("License", resourceCulture);
            }
        }
        
        public static string LicenseAgreement {
            get {
                return ResourceManager.GetString("LicenseAgreement", resourceCulture);
            }
        }
        
        public static string Loading {
            get {
                return ResourceManager.GetString("Loading", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap loading_image {
            get {
                object obj = ResourceManager.GetObject("loading_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string MachineName {
            get {
                return ResourceManager.GetString("MachineName", resourceCulture);
            }
        }
        
        public static string MainSearchWindow {
            get {
                return ResourceManager.GetString("MainSearchWindow", resourceCulture);
            }
        }
        
        public static string ManualRegistration {
            get {
                return ResourceManager.GetString("ManualRegistration", resourceCulture);
            }
        }
        
        public static string MemoryLeakMsg {
            get {
                return ResourceManager.GetString("MemoryLeakMsg", resourceCulture);
            }
        }
        
        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        public static string NameColon {
            get {
                return ResourceManager.GetString("NameColon", resourceCulture);
            }
        }
        
        public static string NewMachineRegistration {
            get {
                return ResourceManager.GetString("NewMachineRegistration", resourceCulture);
            }
        }
        
        public static string NotFound {
            get {
                return ResourceManager.GetString("NotFound", resourceCulture);
            }
        }
        
        public static string NotifyTomorrow {
            get {
                return ResourceManager.GetString("NotifyTomorrow", resourceCulture);
            }
        }
        
        public static string NotSupported {
            get {
                return ResourceManager.GetString("NotSupported", resourceCulture);
            }
        }
        
        public static string Offline {
            get {
                return ResourceManager.GetString("Offline", resourceCulture);
            }
        }
        
        public static string OpenLicense {
            get {
                return ResourceManager.GetString("OpenLicense", resourceCulture);
            }
        }
        
        public static string OpenEVLEBEXConnect {
            get {
                return ResourceManager.GetString("OpenEVLEBEXConnect", resourceCulture);
            }
        }
        
        public static string OpenBrivaVoConnect {
            get {
                return ResourceManager.GetString("OpenBrivaVoConnect", resourceCulture);
            }
        }
        
        public static string OpenWindow {
            get {
                return ResourceManager.GetString("OpenWindow", resourceCulture);
            }
        }
        
        public static string Printer {
            get {
                return ResourceManager.GetString("Printer", resourceCulture);
            }
        }
        
        public static string PrinterColon {
            get {
                return ResourceManager.GetString("PrinterColon", resourceCulture);
            }
        }
        
        public static string PrinterList {
            get {
                return ResourceManager.GetString("PrinterList", resourceCulture);
            }
        }
        
        public static string PrinterNameColon {
            get {
                return ResourceManager.GetString("PrinterNameColon", resourceCulture);
            }
        }
        
        public static string PrinterNotFound {
            get {
                return ResourceManager.GetString("PrinterNotFound", resourceCulture);
            }
        }
        
        public static string PrinterNotFoundCheckConnection {
            get {
                return ResourceManager.GetString("PrinterNotFoundCheckConnection", resourceCulture);
            }
        }
        
        public static string PrinterRegistration {
            get {
                return ResourceManager.GetString("PrinterRegistration", resourceCulture);
            }
        }
        
        public static string PrinterSettings {
            get {
                return ResourceManager.GetString("PrinterSettings", resourceCulture);
            }
        }
        
        public static string PrinterUnselectMsg {
            get {
                return ResourceManager.GetString("PrinterUnselectMsg", resourceCulture);
            }
        }
        
        public static string Reading {
            get {
                return ResourceManager.GetString("Reading", resourceCulture);
            }
        }
        
        public static string Reboot {
            get {
                return ResourceManager.GetString("Reboot", resourceCulture);
            }
        }
        
        public static string RebootNow {
            get {
                return ResourceManager.GetString("RebootNow", resourceCulture);
            }
        }
        
        public static string RebootWarning {
            get {
                return ResourceManager.GetString("RebootWarning", resourceCulture);
            }
        }
        
        public static string RebootWarningMessage {
            get {
                return ResourceManager.GetString("RebootWarningMessage", resourceCulture);
            }
        }
        
        public static string RegisterBtn {
            get {
                return ResourceManager.GetString("RegisterBtn", resourceCulture);
            }
        }
        
        public static string Registered {
            get {
                return ResourceManager.GetString("Registered", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap registered_image {
            get {
                object obj = ResourceManager.GetObject("registered_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string RegisteredPrinterMsg {
            get {
                return ResourceManager.GetString("RegisteredPrinterMsg", resourceCulture);
            }
        }
        
        public static string RegisterFailMsg {
            get {
                return ResourceManager.GetString("RegisterFailMsg", resourceCulture);
            }
        }
        
        public static string Registering {
            get {
                return ResourceManager.GetString("Registering", resourceCulture);
            }
        }
        
        public static string RegisterPrinter {
            get {
                return ResourceManager.GetString("RegisterPrinter", resourceCulture);
            }
        }
        
        public static string RegisterRequest {
            get {
                return ResourceManager.GetString("RegisterRequest", resourceCulture);
            }
        }
        
        public static string RegisterWindowName {
            get {
                return ResourceManager.GetString("RegisterWindowName", resourceCulture);
            }
        }
        
        public static string RemovePrinter {
            get {
                return ResourceManager.GetString("RemovePrinter", resourceCulture);
            }
        }
        
        public static string RequestLinkMessage {
            get {
                return ResourceManager.GetString("RequestLinkMessage", resourceCulture);
            }
        }
        
        public static string SearchPrinterMsg {
            get {
                return ResourceManager.GetString("SearchPrinterMsg", resourceCulture);
            }
        }
        
        public static string SearchResult {
            get {
                return ResourceManager.GetString("SearchResult", resourceCulture);
            }
        }
        
        public static string SelectUpdate {
            get {
                return ResourceManager.GetString("SelectUpdate", resourceCulture);
            }
        }
        
        public static string SettingMenu {
            get {
                return ResourceManager.GetString("SettingMenu", resourceCulture);
            }
        }
        
        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        
        public static string ShowDetails {
            get {
                return ResourceManager.GetString("ShowDetails", resourceCulture);
            }
        }
        
        public static string Signin {
            get {
                return ResourceManager.GetString("Signin", resourceCulture);
            }
        }
        
        public static string SigninRequest {
            get {
                return ResourceManager.GetString("SigninRequest", resourceCulture);
            }
        }
        
        public static string Signout {
            get {
                return ResourceManager.GetString("Signout", resourceCulture);
            }
        }
        
        public static string StartConnectHub {
            get {
                return ResourceManager.GetString("StartConnectHub", resourceCulture);
            }
        }
        
        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }
        
        public static string StatusColon {
            get {
                return ResourceManager.GetString("StatusColon", resourceCulture);
            }
        }
        
        public static string StatusMessageCutting {
            get {
                return ResourceManager.GetString("StatusMessageCutting", resourceCulture);
            }
        }
        
        public static string StatusMessageError {
            get {
                return ResourceManager.GetString("StatusMessageError", resourceCulture);
            }
        }
        
        public static string StatusMessageMaintenance {
            get {
                return ResourceManager.GetString("StatusMessageMaintenance", resourceCulture);
            }
        }
        
        public static string StatusMessagePrinting {
            get {
                return ResourceManager.GetString("StatusMessagePrinting", resourceCulture);
            }
        }
        
        public static string StatusMessageStandby {
            get {
                return ResourceManager.GetString("StatusMessageStandby", resourceCulture);
            }
        }
        
        public static string StatusMessageSubpowerOff {
            get {
                return ResourceManager.GetString("StatusMessageSubpowerOff", resourceCulture);
            }
        }
        
        public static string StatusMessageUnknown {
            get {
                return ResourceManager.GetString("StatusMessageUnknown", resourceCulture);
            }
        }
        
        public static string SwitchAccount {
            get {
                return ResourceManager.GetString("SwitchAccount", resourceCulture);
            }
        }
        
        public static string TermsOfUse {
            get {
                return ResourceManager.GetString("TermsOfUse", resourceCulture);
            }
        }
        
        public static string TermsURL {
            get {
                return ResourceManager.GetString("TermsURL", resourceCulture);
            }
        }
        
        public static string Tool {
            get {
                return ResourceManager.GetString("Tool", resourceCulture);
            }
        }
        
        public static string ToolTipLoading {
            get {
                return ResourceManager.GetString("ToolTipLoading", resourceCulture);
            }
        }
        
        public static string ToolTipRegistered {
            get {
                return ResourceManager.GetString("ToolTipRegistered", resourceCulture);
            }
        }
        
        public static string ToolTipViewOnly {
            get {
                return ResourceManager.GetString("ToolTipViewOnly", resourceCulture);
            }
        }
        
        public static string UneditablePrinterMsg {
            get {
                return ResourceManager.GetString("UneditablePrinterMsg", resourceCulture);
            }
        }
        
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap unknown_image {
            get {
                object obj = ResourceManager.GetObject("unknown_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string Unregistered {
            get {
                return ResourceManager.GetString("Unregistered", resourceCulture);
            }
        }
        
        public static string Unsupported {
            get {
                return ResourceManager.GetString("Unsupported", resourceCulture);
            }
        }
        
        public static string UnsupportedMessage {
            get {
                return ResourceManager.GetString("UnsupportedMessage", resourceCulture);
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        public static string UpdateConnectHub {
            get {
                return ResourceManager.GetString("UpdateConnectHub", resourceCulture);
            }
        }
        
        public static string UpdateFirmware {
            get {
                return ResourceManager.GetString("UpdateFirmware", resourceCulture);
            }
        }
        
        public static string UpdateFirmwareRequest {
            get {
                return ResourceManager.GetString("UpdateFirmwareRequest", resourceCulture);
            }
        }
        
        public static string UpdateInfo {
            get {
                return ResourceManager.GetString("UpdateInfo", resourceCulture);
            }
        }
        
        public static string UpdateInfoColon {
            get {
                return ResourceManager.GetString("UpdateInfoColon", resourceCulture);
            }
        }
        
        public static string UpdateIsReady {
            get {
                return ResourceManager.GetString("UpdateIsReady", resourceCulture);
            }
        }
        
        public static string UpdateNotice {
            get {
                return ResourceManager.GetString("UpdateNotice", resourceCulture);
            }
        }
        
        public static string UpdateNotice_Seriesdll {
            get {
                return ResourceManager.GetString("UpdateNotice_Seriesdll", resourceCulture);
            }
        }
        
        public static string UpdateRequest {
            get {
                return ResourceManager.GetString("UpdateRequest", resourceCulture);
            }
        }
        
        public static string Valid {
            get {
                return ResourceManager.GetString("Valid", resourceCulture);
            }
        }
        
        public static string VerifyBtn {
            get {
                return ResourceManager.GetString("VerifyBtn", resourceCulture);
            }
        }
        
        public static string VersaWorksList {
            get {
                return ResourceManager.GetString("VersaWorksList", resourceCulture);
            }
        }
        
        public static string VersaWorksSettings {
            get {
                return ResourceManager.GetString("VersaWorksSettings", resourceCulture);
            }
        }
        
        public static string VersionInfo {
            get {
                return ResourceManager.GetString("VersionInfo", resourceCulture);
            }
        }
        
        public static string ViewOnly {
            get {
                return ResourceManager.GetString("ViewOnly", resourceCulture);
            }
        }
        
        public static System.Drawing.Bitmap viewonly_image {
            get {
                object obj = ResourceManager.GetObject("viewonly_image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        public static string WarningCertificateMessage {
            get {
                return ResourceManager.GetString("WarningCertificateMessage", resourceCulture);
            }
        }
        
        public static string WelcomeMessage {
            get {
                return ResourceManager.GetString("WelcomeMessage", resourceCulture);
            }
        }
        
        public static string WelcomeNotRegistered {
            get {
                return ResourceManager.GetString("WelcomeNotRegistered", resourceCulture);
            }
        }
        
        public static string WelcomeRegister {
            get {
                return ResourceManager.GetString("WelcomeRegister", resourceCulture);
            }
        }
        
        public static string WelcomeRegistered {
            get {
                return ResourceManager.GetString("WelcomeRegistered", resourceCulture);
            }
        }
        
        public static string WelcomeSignin {
            get {
                return ResourceManager.GetString("WelcomeSignin", resourceCulture);
            }
        }
        
        public static string WhatsNew {
            get {
                return ResourceManager.GetString("WhatsNew", resourceCulture);
            }
        }
        
        public static string WrongMachine {
            get {
                return ResourceManager.GetString("WrongMachine", resourceCulture);
            }
        }
    }
}
