namespace Updater.Common.DirectClientConnectionServiceReference {
    using System;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="DirectClientConnectionServiceReference.IApplicationUpdate")]
    public interface IApplicationUpdate {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApplicationUpdate/GetLastUpdate", ReplyAction="http://tempuri.org/IApplicationUpdate/GetLastUpdateResponse")]
        ApplicationUpdateInfo GetLastUpdate(string productVersion, VelreRia.ProductVersionTypes vt, int osMajor, int osMinor, bool is64bit);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApplicationUpdate/GetLastUpdate", ReplyAction="http://tempuri.org/IApplicationUpdate/GetLastUpdateResponse")]
        System.Threading.Tasks.Task<ApplicationUpdateInfo> GetLastUpdateAsync(string productVersion, VelreRia.ProductVersionTypes vt, int osMajor, int osMinor, bool is64bit);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApplicationUpdate/GetLastUpdateV2", ReplyAction="http://tempuri.org/IApplicationUpdate/GetLastUpdateV2Response")]
        ApplicationUpdateInfoV2 GetLastUpdateV2(string productVersion, VelreRia.ProductVersionTypes productVersionType, int osMajor, int osMinor, bool is64bit, string macAddress);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApplicationUpdate/GetLastUpdateV2", ReplyAction="http://tempuri.org/IApplicationUpdate/GetLastUpdateV2Response")]
        System.Threading.Tasks.Task<ApplicationUpdateInfoV2> GetLastUpdateV2Async(string productVersion, VelreRia.ProductVersionTypes productVersionType, int osMajor, int osMinor, bool is64bit, string macAddress);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="DirectClientConnectionServiceReference.IDatabaseApi")]
    public interface IDatabaseApi {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDatabaseApi/FirmwareVersions", ReplyAction="http://tempuri.org/IDatabaseApi/FirmwareVersionsResponse")]
        LatestVersionDto FirmwareVersions(string product);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDatabaseApi/FirmwareVersions", ReplyAction="http://tempuri.org/IDatabaseApi/FirmwareVersionsResponse")]
        System.Threading.Tasks.Task<LatestVersionDto> FirmwareVersionsAsync(string product);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="DirectClientConnectionServiceReference.INotificationService")]
    public interface INotificationService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/INotificationService/GetNotificationsJson", ReplyAction="http://tempuri.org/INotificationService/GetNotificationsJsonResponse")]
        string GetNotificationsJson(string inputJson);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/INotificationService/GetNotificationsJson", ReplyAction="http://tempuri.org/INotificationService/GetNotificationsJsonResponse")]
        System.Threading.Tasks.Task<string> GetNotificationsJsonAsync(string inputJson);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="DirectClientConnectionServiceReference.IWebProxy")]
    public interface IWebProxy {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWebProxy/ProxyJsonRequest", ReplyAction="http://tempuri.org/IWebProxy/ProxyJsonRequestResponse")]
        WebProxyResponseDto ProxyJsonRequest(string url, string method, string payload);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWebProxy/ProxyJsonRequest", ReplyAction="http://tempuri.org/IWebProxy/ProxyJsonRequestResponse")]
        System.Threading.Tasks.Task<WebProxyResponseDto> ProxyJsonRequestAsync(string url, string method, string payload);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class NotificationServiceClient : System.ServiceModel.ClientBase<DirectClientConnectionServiceReference.INotificationService>, DirectClientConnectionServiceReference.INotificationService {
        
        public NotificationServiceClient() {
        }
        
        public NotificationServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public NotificationServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public NotificationServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public NotificationServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string GetNotificationsJson(string inputJson) {
            return base.Channel.GetNotificationsJson(inputJson);
        }
        
        public System.Threading.Tasks.Task<string> GetNotificationsJsonAsync(string inputJson) {
            return base.Channel.GetNotificationsJsonAsync(inputJson);
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class WebProxyClient : System.ServiceModel.ClientBase<DirectClientConnectionServiceReference.IWebProxy>, DirectClientConnectionServiceReference.IWebProxy {
        
        public WebProxyClient() {
        }
        
        public WebProxyClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public WebProxyClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WebProxyClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public WebProxyClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public WebProxyResponseDto ProxyJsonRequest(string url, string method, string payload) {
            return base.Channel.ProxyJsonRequest(url, method, payload);
        }
        
        public System.Threading.Tasks.Task<WebProxyResponseDto> ProxyJsonRequestAsync(string url, string method, string payload) {
            return base.Channel.ProxyJsonRequestAsync(url, method, payload);
        }
    }
}
