using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Server.Data.PollTasks.Config;

namespace Server.Data.PollTasks
{
	/// <summary> 
	/// PollTaskDefinition used by the UI. Part of DTO 
	/// </summary>
	[DataContract(Namespace = "http://agent-vendor.example/agent/v1/")]
	public class PollTaskDefinition : IComparable<PollTaskDefinition>
	{
		/// <summary>
		/// Not a DataMember, so Id is not carried by the data contract and a deserialized copy
		/// keeps whatever the parameterless constructor set, which is 0.
		/// </summary>
		public virtual long Id { get; set; }

		[DataMember]
		public virtual string OidPrefix { get; set; }

		[DataMember]
		public virtual string Title { get; set; }

		[DataMember]
		public virtual string Comment { get; set; }

		[DataMember]
		public virtual PollTaskType Type { get; set; }

		[DataMember]
		public virtual bool ParentIsModelGroup { get; set; }

		[DataMember]
		public virtual int? VendorId { get; set; }

		[DataMember]
		public virtual int? ParentId { get; set; }

		[DataMember]
		public virtual IList<ConfigField> ConfigFields { get; set; }

		/// <summary>
		/// Builds a fresh config bound to this task on every call; callers should not expect
		/// changes on one returned config to show on the next.
		/// </summary>
		public virtual T GetConfig<T>() where T : ReaderConfig, new()
		{
			return new T { PollTask = this };
		}

		public PollTaskDefinition()
			: this(0) {}

		public PollTaskDefinition(long id)
		{
			Id = id;
			// Starts with an empty list so callers can add fields without a null check; a
			// serializer or setter may still replace it.
			ConfigFields = new List<ConfigField>();
		}

		public virtual string GetDescription()
		{
			switch (Type)
			{
				// Only MeterFromOid has a description; every other type falls through to "N/A".
				case PollTaskType.MeterFromOid:
					var o = GetConfig<MeterFromOidConfig>();
					return "Reads oid to field " + o.Meter;
				default:
					return "N/A";
			}
		}

		public virtual int CompareTo(PollTaskDefinition other)
		{
			// Ranking applies only when both tasks read a meter from an OID; any other pair orders
			// by Type, then by Id.
			if (this.Type == PollTaskType.MeterFromOid &&
			    other.Type == PollTaskType.MeterFromOid)
			{
				var thisConfig = GetConfig<MeterFromOidConfig>();
				var otherConfig = other.GetConfig<MeterFromOidConfig>();
				var thisModelCheckNotNulNotEmpty = !string.IsNullOrWhiteSpace(thisConfig.ModelMatcher);
				var otherModelCheckNotNulNotEmpty = !string.IsNullOrWhiteSpace(otherConfig.ModelMatcher);
				// Tier rule: no parent and no vendor is the default tier, vendor without parent is
				// the model tier, vendor with parent is the definition tier. Default sorts before
				// model, which sorts before definition.
				bool thisParentModel = thisConfig.PollTask.ParentId == null && thisConfig.PollTask.VendorId != null;
				bool otherParentModel = otherConfig.PollTask.ParentId == null && otherConfig.PollTask.VendorId != null;
				bool thisParentDefinition = thisConfig.PollTask.ParentId != null && thisConfig.PollTask.VendorId != null;
				bool otherParentDefinition = otherConfig.PollTask.ParentId != null && otherConfig.PollTask.VendorId != null;
				// Within one tier, a task with a non-blank ModelMatcher sorts after one without,
				// then Meter decides, then Id.
				int meterVal = 0;

				//Task one (this) is default task of model.
				if (!thisParentModel &&
				    !thisParentDefinition)
				{
					//Task two (other) is not model dependent
					if (!otherParentModel &&
					    !otherParentDefinition)
					{
						//this == modeldependent, other != modeldependent
						if (thisModelCheckNotNulNotEmpty &&
						    !otherModelCheckNotNulNotEmpty)
						{
							return 1;
						}
						//this != modeldependent, other == modeldependent
						if (!thisModelCheckNotNulNotEmpty &&
						    otherModelCheckNotNulNotEmpty)
						{
							return -1;
						}
						//this & other is the same kind of MeterFromOidConfig. (both modeldependent, both non-modeldependent

						if (thisModelCheckNotNulNotEmpty == otherModelCheckNotNulNotEmpty)
						{
							meterVal = thisConfig.Meter.CompareTo(otherConfig.Meter);
							if (meterVal == 0)
							{
								// Id is the last tie-break, so two distinct tasks compare equal
								// only when their Ids match.
								return Id.CompareTo(other.Id);
							}
							return meterVal;
						}
					}
					else
					{
						if (otherParentModel)
						{
							return -1;
						}
						if (otherParentDefinition)
						{
							return -1;
						}
					}
				}

				if (thisParentModel)
				{
					if (!otherParentModel &&
					    !otherParentDefinition)
					{
						return 1;
					}
					if (otherParentModel)
					{
						//this == modeldependent, other != modeldependent
						if (thisModelCheckNotNulNotEmpty &&
						    !otherModelCheckNotNulNotEmpty)
						{
							return 1;
						}
						//this != modeldependent, other == modeldependent
						if (!thisModelCheckNotNulNotEmpty &&
						    otherModelCheckNotNulNotEmpty)
						{
							return -1;
						}
						//this & other is the same kind of MeterFromOidConfig. (both modeldependent, both non-modeldependent

						if (thisModelCheckNotNulNotEmpty == otherModelCheckNotNulNotEmpty)
						{
							meterVal = thisConfig.Meter.CompareTo(otherConfig.Meter);
							if (meterVal == 0)
							{
								return Id.CompareTo(other.Id);
							}
							return meterVal;
						}
					}
					else
					{
						if (otherParentDefinition)
						{
							return -1;
						}
					}
				}
				if (thisParentDefinition)
				{
					if (!otherParentModel &&
					    !otherParentDefinition)
					{
						return 1;
					}
					if (otherParentModel)
					{
						return 1;
					}
					if (otherParentDefinition)
					{
						//this == modeldependent, other != modeldependent
						if (thisModelCheckNotNulNotEmpty &&
						    !otherModelCheckNotNulNotEmpty)
						{
							return 1;
						}
						//this != modeldependent, other == modeldependent
						if (!thisModelCheckNotNulNotEmpty &&
						    otherModelCheckNotNulNotEmpty)
						{
							return -1;
						}
						//this & other is the same kind of MeterFromOidConfig. (both modeldependent, both non-modeldependent

						if (thisModelCheckNotNulNotEmpty == otherModelCheckNotNulNotEmpty)
						{
							meterVal = thisConfig.Meter.CompareTo(otherConfig.Meter);
							if (meterVal == 0)
							{
								return Id.CompareTo(other.Id);
							}
							return meterVal;
						}
					}
				}
				//All the same.
				meterVal = thisConfig.Meter.CompareTo(otherConfig.Meter);
				if (meterVal == 0)
				{
					return Id.CompareTo(other.Id);
				}
				return meterVal;
			}

			// Null other throws here and above; callers must not compare against null.
			if (Type != other.Type)
			{
				return Type.CompareTo(other.Type);
			}
			return Id.CompareTo(other.Id);
		}
	}
}
