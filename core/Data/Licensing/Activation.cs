using System.Runtime.Serialization;

namespace Pribedex.PrintableCal.Data.Licensing
{
    /// <summary>One computer on which a licence key is activated, and the name it was activated under.</summary>
    [DataContract]
    public class Activation
    {
        public Activation(string computerName, string registeredTo)
        {
            ComputerName = computerName;
            RegisteredTo = registeredTo;
        }

        [DataMember] public string ComputerName { get; set; }
        [DataMember] public string RegisteredTo { get; set; }
    }
}
