/*
 * Holds one CSV row as a Code record; CodeMap tells CsvHelper to fill its four string properties
 * from the zero-based columns 1, 9, 14 and 16.
 */
namespace ImlxCioConverter
{
	using System;
	using System.Linq;
	using CsvHelper;
	using CsvHelper.Configuration;

	public class Code
	{
		public string CategoryID { get; set; }
		public string Mathml{ get; set; }
		public string UnicodeStr { get; set; }
		public string UnicodeCode{ get; set; }
	}

	public sealed class CodeMap : ClassMap<Code>
	{
		public CodeMap ()
		{
			Map (m => m.CategoryID).Index (1);		// col-B
			Map (m => m.Mathml).Index (9);
			Map (m => m.UnicodeStr).Index (14);
			Map (m => m.UnicodeCode).Index (16);
		}
	}
}
