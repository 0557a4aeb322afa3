using System.Runtime.Serialization;

namespace Server.Data.PollTasks
{
	/// <summary> 
	/// ConfigField used by the UI. Part of DTO 
	/// </summary>
	[DataContract(Namespace = "http://agent-vendor.example/agent/v1/")]
	public class ConfigField
	{
		/// <summary>
		/// Private setter, so the Id is set from outside the class, not by callers of this type.
		/// </summary>
		public virtual long Id { get; private set; }

		/// <summary>
		/// Back-reference to the owning task; not a DataMember, so it is absent after
		/// deserialization.
		/// </summary>
		public virtual PollTaskDefinition PollTaskDefinition { get; set; }

		[DataMember]
		public virtual string Name { get; set; }

		[DataMember]
		public virtual string Value { get; set; }
	}
}
