namespace Updater.Common.DirectClientConnectionServiceReference {
    [System.Runtime.Serialization.DataContractAttribute(Name="ApplicationUpdateInfo", Namespace="http://schemas.datacontract.org/2004/07/ELLEVIOWcfService.DTO")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public partial class ApplicationUpdateInfo : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CriticalMessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsCriticalField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsEnabledField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private VelreRia.ProductVersionTypes ProductVersionTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] ReleaseNoteDocumentField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ReleaseNoteDocumentNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string URLApplicationUpdateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string VersionStringField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CriticalMessage {
            get {
                return this.CriticalMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.CriticalMessageField, value) != true)) {
                    this.CriticalMessageField = value;
                    this.RaisePropertyChanged("CriticalMessage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsCritical {
            get {
                return this.IsCriticalField;
            }
            set {
                if ((this.IsCriticalField.Equals(value) != true)) {
                    this.IsCriticalField = value;
                    this.RaisePropertyChanged("IsCritical");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsEnabled {
            get {
                return this.IsEnabledField;
            }
            set {
                if ((this.IsEnabledField.Equals(value) != true)) {
                    this.IsEnabledField = value;
                    this.RaisePropertyChanged("IsEnabled");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public VelreRia.ProductVersionTypes ProductVersionType {
            get {
                return this.ProductVersionTypeField;
            }
            set {
                if ((this.ProductVersionTypeField.Equals(value) != true)) {
                    this.ProductVersionTypeField = value;
                    this.RaisePropertyChanged("ProductVersionType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] ReleaseNoteDocument {
            get {
                return this.ReleaseNoteDocumentField;
            }
            set {
                if ((object.ReferenceEquals(this.ReleaseNoteDocumentField, value) != true)) {
                    this.ReleaseNoteDocumentField = value;
                    this.RaisePropertyChanged("ReleaseNoteDocument");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ReleaseNoteDocumentName {
            get {
                return this.ReleaseNoteDocumentNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ReleaseNoteDocumentNameField, value) != true)) {
                    this.ReleaseNoteDocumentNameField = value;
                    this.RaisePropertyChanged("ReleaseNoteDocumentName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string URLApplicationUpdate {
            get {
                return this.URLApplicationUpdateField;
            }
            set {
                if ((object.ReferenceEquals(this.URLApplicationUpdateField, value) != true)) {
                    this.URLApplicationUpdateField = value;
                    this.RaisePropertyChanged("URLApplicationUpdate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string VersionString {
            get {
                return this.VersionStringField;
            }
            set {
                if ((object.ReferenceEquals(this.VersionStringField, value) != true)) {
                    this.VersionStringField = value;
                    this.RaisePropertyChanged("VersionString");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="ApplicationUpdateInfoV2", Namespace="http://schemas.datacontract.org/2004/07/ELLEVIOWcfService.DTO")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public partial class ApplicationUpdateInfoV2 : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CriticalMessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string GradualRolloutVerdictField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsCriticalField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsEmptyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsEnabledField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<VelreRia.ProductVersionTypes> ProductVersionTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] ReleaseNoteDocumentField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ReleaseNoteDocumentNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string URLApplicationUpdateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string VersionStringField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CriticalMessage {
            get {
                return this.CriticalMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.CriticalMessageField, value) != true)) {
                    this.CriticalMessageField = value;
                    this.RaisePropertyChanged("CriticalMessage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string GradualRolloutVerdict {
            get {
                return this.GradualRolloutVerdictField;
            }
            set {
                if ((object.ReferenceEquals(this.GradualRolloutVerdictField, value) != true)) {
                    this.GradualRolloutVerdictField = value;
                    this.RaisePropertyChanged("GradualRolloutVerdict");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsCritical {
            get {
                return this.IsCriticalField;
            }
            set {
                if ((this.IsCriticalField.Equals(value) != true)) {
                    this.IsCriticalField = value;
                    this.RaisePropertyChanged("IsCritical");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsEmpty {
            get {
                return this.IsEmptyField;
            }
            set {
                if ((this.IsEmptyField.Equals(value) != true)) {
                    this.IsEmptyField = value;
                    this.RaisePropertyChanged("IsEmpty");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsEnabled {
            get {
                return this.IsEnabledField;
            }
            set {
                if ((this.IsEnabledField.Equals(value) != true)) {
                    this.IsEnabledField = value;
                    this.RaisePropertyChanged("IsEnabled");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<VelreRia.ProductVersionTypes> ProductVersionType {
            get {
                return this.ProductVersionTypeField;
            }
            set {
                if ((this.ProductVersionTypeField.Equals(value) != true)) {
                    this.ProductVersionTypeField = value;
                    this.RaisePropertyChanged("ProductVersionType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] ReleaseNoteDocument {
            get {
                return this.ReleaseNoteDocumentField;
            }
            set {
                if ((object.ReferenceEquals(this.ReleaseNoteDocumentField, value) != true)) {
                    this.ReleaseNoteDocumentField = value;
                    this.RaisePropertyChanged("ReleaseNoteDocument");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ReleaseNoteDocumentName {
            get {
                return this.ReleaseNoteDocumentNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ReleaseNoteDocumentNameField, value) != true)) {
                    this.ReleaseNoteDocumentNameField = value;
                    this.RaisePropertyChanged("ReleaseNoteDocumentName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string URLApplicationUpdate {
            get {
                return this.URLApplicationUpdateField;
            }
            set {
                if ((object.ReferenceEquals(this.URLApplicationUpdateField, value) != true)) {
                    this.URLApplicationUpdateField = value;
                    this.RaisePropertyChanged("URLApplicationUpdate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string VersionString {
            get {
                return this.VersionStringField;
            }
            set {
                if ((object.ReferenceEquals(this.VersionStringField, value) != true)) {
                    this.VersionStringField = value;
                    this.RaisePropertyChanged("VersionString");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="WebProxyResponseDto", Namespace="http://schemas.datacontract.org/2004/07/ELLEVIOWcfService.DTO")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public partial class WebProxyResponseDto : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ResponseField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ResponseCodeField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Response {
            get {
                return this.ResponseField;
            }
            set {
                if ((object.ReferenceEquals(this.ResponseField, value) != true)) {
                    this.ResponseField = value;
                    this.RaisePropertyChanged("Response");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ResponseCode {
            get {
                return this.ResponseCodeField;
            }
            set {
                if ((this.ResponseCodeField.Equals(value) != true)) {
                    this.ResponseCodeField = value;
                    this.RaisePropertyChanged("ResponseCode");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.Runtime.Serialization.DataContractAttribute(Name="LatestVersionDto", Namespace="http://schemas.datacontract.org/2004/07/ELLEVIOWcfService.DTO")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public partial class LatestVersionDto : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string latestVersionField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string latestVersion {
            get {
                return this.latestVersionField;
            }
            set {
                if ((object.ReferenceEquals(this.latestVersionField, value) != true)) {
                    this.latestVersionField = value;
                    this.RaisePropertyChanged("latestVersion");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class DeviceStorageClient : System.ServiceModel.ClientBase<Updater.Common.DirectClientConnectionServiceReference.IDeviceStorage>, Updater.Common.DirectClientConnectionServiceReference.IDeviceStorage {
        
        public DeviceStorageClient() {
        }
        
        public DeviceStorageClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public DeviceStorageClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DeviceStorageClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public DeviceStorageClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool UpdateStatistics(string model, string oldVersion, string newVersion) {
            return base.Channel.UpdateStatistics(model, oldVersion, newVersion);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateStatisticsAsync(string model, string oldVersion, string newVersion) {
            return base.Channel.UpdateStatisticsAsync(model, oldVersion, newVersion);
        }
        
        public VelreRia.DeviceModel[] GetFullList(string clientId) {
            return base.Channel.GetFullList(clientId);
        }
        
        public System.Threading.Tasks.Task<VelreRia.DeviceModel[]> GetFullListAsync(string clientId) {
            return base.Channel.GetFullListAsync(clientId);
        }
        
        public VelreRia.DeviceModel[] GetFullListByClientVersion(string clientId, string version) {
            return base.Channel.GetFullListByClientVersion(clientId, version);
        }
        
        public System.Threading.Tasks.Task<VelreRia.DeviceModel[]> GetFullListByClientVersionAsync(string clientId, string version) {
            return base.Channel.GetFullListByClientVersionAsync(clientId, version);
        }
        
        public VelreRia.DeviceModel[] GetFullListByClientVersionV2(string clientId, string version) {
            return base.Channel.GetFullListByClientVersionV2(clientId, version);
        }
        
        public System.Threading.Tasks.Task<VelreRia.DeviceModel[]> GetFullListByClientVersionV2Async(string clientId, string version) {
            return base.Channel.GetFullListByClientVersionV2Async(clientId, version);
        }
        
        public string TestService(string testInput) {
            return base.Channel.TestService(testInput);
        }
        
        public System.Threading.Tasks.Task<string> TestServiceAsync(string testInput) {
            return base.Channel.TestServiceAsync(testInput);
        }
        
        public VelreRia.FirmwareContent GetFirmwareDfuContent(int id) {
            return base.Channel.GetFirmwareDfuContent(id);
        }
        
        public System.Threading.Tasks.Task<VelreRia.FirmwareContent> GetFirmwareDfuContentAsync(int id) {
            return base.Channel.GetFirmwareDfuContentAsync(id);
        }
        
        public byte[] GetDriverContentById(int id) {
            return base.Channel.GetDriverContentById(id);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetDriverContentByIdAsync(int id) {
            return base.Channel.GetDriverContentByIdAsync(id);
        }
        
        public byte[] GetDriverContent(VelreRia.Driver driver) {
            return base.Channel.GetDriverContent(driver);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetDriverContentAsync(VelreRia.Driver driver) {
            return base.Channel.GetDriverContentAsync(driver);
        }
        
        public bool UpdateStatisticsByVersionStr(VelreRia.CoreConfiguration conf, string oldVersion, string newVersion) {
            return base.Channel.UpdateStatisticsByVersionStr(conf, oldVersion, newVersion);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateStatisticsByVersionStrAsync(VelreRia.CoreConfiguration conf, string oldVersion, string newVersion) {
            return base.Channel.UpdateStatisticsByVersionStrAsync(conf, oldVersion, newVersion);
        }
        
        public bool UpdateStatisticsByConfId(int ccId, string oldVersion, string newVersion) {
            return base.Channel.UpdateStatisticsByConfId(ccId, oldVersion, newVersion);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateStatisticsByConfIdAsync(int ccId, string oldVersion, string newVersion) {
            return base.Channel.UpdateStatisticsByConfIdAsync(ccId, oldVersion, newVersion);
        }
        
        public bool UpdateStatisticsByFirmware(VelreRia.CoreConfiguration conf, string oldVersion, VelreRia.Firmware newFirmware) {
            return base.Channel.UpdateStatisticsByFirmware(conf, oldVersion, newFirmware);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateStatisticsByFirmwareAsync(VelreRia.CoreConfiguration conf, string oldVersion, VelreRia.Firmware newFirmware) {
            return base.Channel.UpdateStatisticsByFirmwareAsync(conf, oldVersion, newFirmware);
        }
        
        public bool UpdateStatisticsById(VelreRia.CoreConfiguration conf, string oldVersion, int newFirmwareId) {
            return base.Channel.UpdateStatisticsById(conf, oldVersion, newFirmwareId);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateStatisticsByIdAsync(VelreRia.CoreConfiguration conf, string oldVersion, int newFirmwareId) {
            return base.Channel.UpdateStatisticsByIdAsync(conf, oldVersion, newFirmwareId);
        }
        
        public VelreRia.OS[] GetOperatingSystems() {
            return base.Channel.GetOperatingSystems();
        }
        
        public System.Threading.Tasks.Task<VelreRia.OS[]> GetOperatingSystemsAsync() {
            return base.Channel.GetOperatingSystemsAsync();
        }
        
        public int UpdateUserId(int userId) {
            return base.Channel.UpdateUserId(userId);
        }
        
        public System.Threading.Tasks.Task<int> UpdateUserIdAsync(int userId) {
            return base.Channel.UpdateUserIdAsync(userId);
        }
        
        public bool UpdateUserData(int userId, int osId, string normetiaProductString, string defaultBrowser, string browserVersionString) {
            return base.Channel.UpdateUserData(userId, osId, normetiaProductString, defaultBrowser, browserVersionString);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateUserDataAsync(int userId, int osId, string normetiaProductString, string defaultBrowser, string browserVersionString) {
            return base.Channel.UpdateUserDataAsync(userId, osId, normetiaProductString, defaultBrowser, browserVersionString);
        }
        
        public bool UpdateDeviceData(int userId, string normetiaDeviceString) {
            return base.Channel.UpdateDeviceData(userId, normetiaDeviceString);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateDeviceDataAsync(int userId, string normetiaDeviceString) {
            return base.Channel.UpdateDeviceDataAsync(userId, normetiaDeviceString);
        }
        
        public bool UpdateFirmwareData(int userId, string deviceId, int deviceModelId, string oldVersion, string newVersion) {
            return base.Channel.UpdateFirmwareData(userId, deviceId, deviceModelId, oldVersion, newVersion);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateFirmwareDataAsync(int userId, string deviceId, int deviceModelId, string oldVersion, string newVersion) {
            return base.Channel.UpdateFirmwareDataAsync(userId, deviceId, deviceModelId, oldVersion, newVersion);
        }
        
        public bool UpdateMacAddressData(int userId, string MacAddress, string deviceProductName) {
            return base.Channel.UpdateMacAddressData(userId, MacAddress, deviceProductName);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateMacAddressDataAsync(int userId, string MacAddress, string deviceProductName) {
            return base.Channel.UpdateMacAddressDataAsync(userId, MacAddress, deviceProductName);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class ApplicationUpdateClient : System.ServiceModel.ClientBase<Updater.Common.DirectClientConnectionServiceReference.IApplicationUpdate>, Updater.Common.DirectClientConnectionServiceReference.IApplicationUpdate {
        
        public ApplicationUpdateClient() {
        }
        
        public ApplicationUpdateClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ApplicationUpdateClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ApplicationUpdateClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ApplicationUpdateClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Updater.Common.DirectClientConnectionServiceReference.ApplicationUpdateInfo GetLastUpdate(string productVersion, VelreRia.ProductVersionTypes vt, int osMajor, int osMinor, bool is64bit) {
            return base.Channel.GetLastUpdate(productVersion, vt, osMajor, osMinor, is64bit);
        }
        
        public System.Threading.Tasks.Task<Updater.Common.DirectClientConnectionServiceReference.ApplicationUpdateInfo> GetLastUpdateAsync(string productVersion, VelreRia.ProductVersionTypes vt, int osMajor, int osMinor, bool is64bit) {
            return base.Channel.GetLastUpdateAsync(productVersion, vt, osMajor, osMinor, is64bit);
        }
        
        public Updater.Common.DirectClientConnectionServiceReference.ApplicationUpdateInfoV2 GetLastUpdateV2(string productVersion, VelreRia.ProductVersionTypes productVersionType, int osMajor, int osMinor, bool is64bit, string macAddress) {
            return base.Channel.GetLastUpdateV2(productVersion, productVersionType, osMajor, osMinor, is64bit, macAddress);
        }
        
        public System.Threading.Tasks.Task<Updater.Common.DirectClientConnectionServiceReference.ApplicationUpdateInfoV2> GetLastUpdateV2Async(string productVersion, VelreRia.ProductVersionTypes productVersionType, int osMajor, int osMinor, bool is64bit, string macAddress) {
            return base.Channel.GetLastUpdateV2Async(productVersion, productVersionType, osMajor, osMinor, is64bit, macAddress);
        }
    }
}
