namespace ObsaRio.ELLEVIODeviceDbServiceReference
{
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName="ELLEVIODeviceDbServiceReference.IDatabaseApi")]
    public interface IDatabaseApi
    {
        [OperationContract(Action="http://tempuri.org/IDatabaseApi/FirmwareVersions", ReplyAction="http://tempuri.org/IDatabaseApi/FirmwareVersionsResponse")]
        ObsaRio.ELLEVIODeviceDbServiceReference.LatestVersionDto FirmwareVersions(string product);
        [OperationContract(Action="http://tempuri.org/IDatabaseApi/FirmwareVersions", ReplyAction="http://tempuri.org/IDatabaseApi/FirmwareVersionsResponse")]
        System.Threading.Tasks.Task<ObsaRio.ELLEVIODeviceDbServiceReference.LatestVersionDto> FirmwareVersionsAsync(string product);
    }
}
