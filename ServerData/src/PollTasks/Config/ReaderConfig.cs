using System;
using System.Linq;

namespace Server.Data.PollTasks.Config
{
	/// <summary>
	/// A typed view of a task's ConfigFields. GetConfig sets PollTask; every value is read from
	/// the field of that name, so what the server configured is what the agent runs.
	/// </summary>
	public abstract class ReaderConfig
	{
		public virtual PollTaskDefinition PollTask { get; set; }

		/// <summary>
		/// The "Meter" field, by name or number; a task without one throws.
		/// </summary>
		public virtual PrinterMeter Meter
		{
			get { return (PrinterMeter)Enum.Parse(typeof(PrinterMeter), Field("Meter")); }
		}

		/// <summary>
		/// Null when the task has no field of that name.
		/// </summary>
		protected string Field(string name)
		{
			var field = PollTask.ConfigFields.FirstOrDefault(f => f.Name == name);
			return field == null ? null : field.Value;
		}
	}
}
