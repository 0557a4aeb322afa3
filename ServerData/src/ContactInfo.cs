using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// The location's contact; the agent only carries it.
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "ContactInfo")]
    public class ContactInfo
    {
    }
}
