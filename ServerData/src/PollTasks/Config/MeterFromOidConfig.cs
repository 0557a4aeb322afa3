namespace Server.Data.PollTasks.Config
{
	/// <summary>
	/// Reads the meter from Oid, only on models that ModelMatcher (a pattern) matches when set.
	/// </summary>
	public class MeterFromOidConfig : ReaderConfig
	{
		public virtual string Oid { get { return Field("Oid"); } }

		public virtual string ModelMatcher { get { return Field("ModelMatcher"); } }

		/// <summary>
		/// False unless the field reads "true".
		/// </summary>
		public virtual bool IncludeInTotals
		{
			get
			{
				bool value;
				return bool.TryParse(Field("IncludeInTotals"), out value) && value;
			}
		}
	}
}
