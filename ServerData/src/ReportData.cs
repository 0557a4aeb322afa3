using System.Runtime.Serialization;

namespace Server.Data
{
    /// <summary>
    /// A report in the server's own format (the agent sends the DTO report instead).
    /// </summary>
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "ReportData")]
    public class ReportData
    {
    }
}
