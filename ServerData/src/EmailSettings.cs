using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// The location's mail settings; the agent only carries them.
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "EmailSettings")]
    public class EmailSettings
    {
    }
}
