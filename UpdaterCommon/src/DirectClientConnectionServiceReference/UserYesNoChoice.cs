namespace Updater.Common.DirectClientConnectionServiceReference
{
    using System.Runtime.Serialization;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="UserYesNoChoice", Namespace="http://schemas.datacontract.org/2004/07/ELLEVIOUtils")]
    public enum UserYesNoChoice
    {
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Yes = 0,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        No = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Undefined = 2,
    }
}
