namespace Server.Data.PollTasks.Config
{
	/// <summary>
	/// Writes the fixed text ForceValue into the meter.
	/// </summary>
	public class ForceValueConfig : ReaderConfig
	{
		public virtual string ForceValue { get { return Field("ForceValue"); } }
	}
}
