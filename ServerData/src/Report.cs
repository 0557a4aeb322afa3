/*
 * A stored report holds XML data and is tied to a location and a creation time.
 */
using System;

namespace Server.Data
{
	public class Report
	{
		public virtual long Id { get; set; }
		public virtual DateTime Created { get; set; }
		public virtual string XmlData { get; set; }
		public virtual Location Location { get; set; }

		public virtual string DefaultName
		{
			get
			{
				// Builds a name like report-yyyy-MM-dd HH-mm--identifier--id.xml; a null Location
				// throws here.
				return String.Concat("report-", Created.ToString("yyyy-MM-dd HH-mm"), "--", Location.Identifier, "--", Id, ".xml");
			}
		}
	}
}
