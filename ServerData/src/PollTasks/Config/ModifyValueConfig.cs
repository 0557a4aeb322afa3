namespace Server.Data.PollTasks.Config
{
	/// <summary>
	/// Divides the meter's value by ModifyArgumentValue.
	/// </summary>
	public class ModifyValueConfig : ReaderConfig
	{
		public virtual string ModifyArgumentValue { get { return Field("ModifyArgumentValue"); } }
	}
}
