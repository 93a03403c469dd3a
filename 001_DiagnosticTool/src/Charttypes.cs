/*
 * Plain data shapes for a chart-type reply: Charttypes pairs a result string with a list of
 * Charttype records, which hold only string fields.
 */
using System.Collections.Generic;

namespace Diagnostic_Tool
{
	public class Charttype
	{
		public string name { get; set; }

		public string description { get; set; }
        
        public string charttypeid { get; set; }

		public string chartid { get; set; }

		public string pcode { get; set; }

		public string charttypedescription { get; set; }

		public string wdpicresource { get; set; }
	}

	public class Charttypes
	{
		public string result { get; set; }

		public List<Charttype> charttypes { get; set; }
	}
}
