namespace ObsaRio.ELLEVIODeviceDbServiceReference {

    using System.Runtime.Serialization;
    using System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="UserYesNoChoice", Namespace="http://schemas.datacontract.org/2004/07/ELLEVIOUtils")]
    public enum UserYesNoChoice : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Yes = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        No = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undefined = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ELLEVIODeviceDbServiceReference.IDeviceStorage")]
    public interface IDeviceStorage {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatistics", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsResponse")]
        bool UpdateStatistics(string model, string oldVersion, string newVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatistics", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsResponse")]
        System.Threading.Tasks.Task<bool> UpdateStatisticsAsync(string model, string oldVersion, string newVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetFullList", ReplyAction="http://tempuri.org/IDeviceStorage/GetFullListResponse")]
        VelreRia.DeviceModel[] GetFullList(string clientId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetFullList", ReplyAction="http://tempuri.org/IDeviceStorage/GetFullListResponse")]
        System.Threading.Tasks.Task<VelreRia.DeviceModel[]> GetFullListAsync(string clientId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetFullListByClientVersion", ReplyAction="http://tempuri.org/IDeviceStorage/GetFullListByClientVersionResponse")]
        VelreRia.DeviceModel[] GetFullListByClientVersion(string clientId, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetFullListByClientVersion", ReplyAction="http://tempuri.org/IDeviceStorage/GetFullListByClientVersionResponse")]
        System.Threading.Tasks.Task<VelreRia.DeviceModel[]> GetFullListByClientVersionAsync(string clientId, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetFullListByClientVersionV2", ReplyAction="http://tempuri.org/IDeviceStorage/GetFullListByClientVersionV2Response")]
        VelreRia.DeviceModel[] GetFullListByClientVersionV2(string clientId, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetFullListByClientVersionV2", ReplyAction="http://tempuri.org/IDeviceStorage/GetFullListByClientVersionV2Response")]
        System.Threading.Tasks.Task<VelreRia.DeviceModel[]> GetFullListByClientVersionV2Async(string clientId, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/TestService", ReplyAction="http://tempuri.org/IDeviceStorage/TestServiceResponse")]
        string TestService(string testInput);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/TestService", ReplyAction="http://tempuri.org/IDeviceStorage/TestServiceResponse")]
        System.Threading.Tasks.Task<string> TestServiceAsync(string testInput);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetFirmwareDfuContent", ReplyAction="http://tempuri.org/IDeviceStorage/GetFirmwareDfuContentResponse")]
        VelreRia.FirmwareContent GetFirmwareDfuContent(int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetFirmwareDfuContent", ReplyAction="http://tempuri.org/IDeviceStorage/GetFirmwareDfuContentResponse")]
        System.Threading.Tasks.Task<VelreRia.FirmwareContent> GetFirmwareDfuContentAsync(int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetDriverContentById", ReplyAction="http://tempuri.org/IDeviceStorage/GetDriverContentByIdResponse")]
        byte[] GetDriverContentById(int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetDriverContentById", ReplyAction="http://tempuri.org/IDeviceStorage/GetDriverContentByIdResponse")]
        System.Threading.Tasks.Task<byte[]> GetDriverContentByIdAsync(int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetDriverContent", ReplyAction="http://tempuri.org/IDeviceStorage/GetDriverContentResponse")]
        byte[] GetDriverContent(VelreRia.Driver driver);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetDriverContent", ReplyAction="http://tempuri.org/IDeviceStorage/GetDriverContentResponse")]
        System.Threading.Tasks.Task<byte[]> GetDriverContentAsync(VelreRia.Driver driver);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatisticsByVersionStr", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsByVersionStrResponse")]
        bool UpdateStatisticsByVersionStr(VelreRia.CoreConfiguration conf, string oldVersion, string newVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatisticsByVersionStr", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsByVersionStrResponse")]
        System.Threading.Tasks.Task<bool> UpdateStatisticsByVersionStrAsync(VelreRia.CoreConfiguration conf, string oldVersion, string newVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatisticsByConfId", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsByConfIdResponse")]
        bool UpdateStatisticsByConfId(int ccId, string oldVersion, string newVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatisticsByConfId", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsByConfIdResponse")]
        System.Threading.Tasks.Task<bool> UpdateStatisticsByConfIdAsync(int ccId, string oldVersion, string newVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatisticsByFirmware", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsByFirmwareResponse")]
        bool UpdateStatisticsByFirmware(VelreRia.CoreConfiguration conf, string oldVersion, VelreRia.Firmware newFirmware);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatisticsByFirmware", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsByFirmwareResponse")]
        System.Threading.Tasks.Task<bool> UpdateStatisticsByFirmwareAsync(VelreRia.CoreConfiguration conf, string oldVersion, VelreRia.Firmware newFirmware);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatisticsById", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsByIdResponse")]
        bool UpdateStatisticsById(VelreRia.CoreConfiguration conf, string oldVersion, int newFirmwareId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateStatisticsById", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateStatisticsByIdResponse")]
        System.Threading.Tasks.Task<bool> UpdateStatisticsByIdAsync(VelreRia.CoreConfiguration conf, string oldVersion, int newFirmwareId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetOperatingSystems", ReplyAction="http://tempuri.org/IDeviceStorage/GetOperatingSystemsResponse")]
        VelreRia.OS[] GetOperatingSystems();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/GetOperatingSystems", ReplyAction="http://tempuri.org/IDeviceStorage/GetOperatingSystemsResponse")]
        System.Threading.Tasks.Task<VelreRia.OS[]> GetOperatingSystemsAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateUserId", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateUserIdResponse")]
        int UpdateUserId(int userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateUserId", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateUserIdResponse")]
        System.Threading.Tasks.Task<int> UpdateUserIdAsync(int userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateUserData", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateUserDataResponse")]
        bool UpdateUserData(int userId, int osId, string normetiaProductString, string defaultBrowser, string browserVersionString);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateUserData", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateUserDataResponse")]
        System.Threading.Tasks.Task<bool> UpdateUserDataAsync(int userId, int osId, string normetiaProductString, string defaultBrowser, string browserVersionString);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateDeviceData", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateDeviceDataResponse")]
        bool UpdateDeviceData(int userId, string normetiaDeviceString);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateDeviceData", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateDeviceDataResponse")]
        System.Threading.Tasks.Task<bool> UpdateDeviceDataAsync(int userId, string normetiaDeviceString);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateFirmwareData", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateFirmwareDataResponse")]
        bool UpdateFirmwareData(int userId, string deviceId, int deviceModelId, string oldVersion, string newVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateFirmwareData", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateFirmwareDataResponse")]
        System.Threading.Tasks.Task<bool> UpdateFirmwareDataAsync(int userId, string deviceId, int deviceModelId, string oldVersion, string newVersion);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateMacAddressData", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateMacAddressDataResponse")]
        bool UpdateMacAddressData(int userId, string MacAddress, string deviceProductName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDeviceStorage/UpdateMacAddressData", ReplyAction="http://tempuri.org/IDeviceStorage/UpdateMacAddressDataResponse")]
        System.Threading.Tasks.Task<bool> UpdateMacAddressDataAsync(int userId, string MacAddress, string deviceProductName);
    }
}
