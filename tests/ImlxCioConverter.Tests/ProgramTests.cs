/*
 * Tests for the command-line entry MainClass.Main. A .imlx file is converted to an online .xml
 * beside it, and a .xml file is converted back to .imlx. No arguments prints usage, while a
 * missing file or another extension sets exit code 1. The outcome is read from
 * Environment.ExitCode, which is reset after each run. Parallel test runs are disabled because
 * Console.Out and the exit code are shared across the process.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImlxCioConverter.Tests
{
	public class ProgramTests
	{
		public const string Imlx = "<InftyDocument><head/><body><section title_text=\"S\"><contents>"
			+ "<p>ab<mblock><munit entity=\"1\">alpha</munit></mblock></p></contents></section></body></InftyDocument>";

		/// <summary>
		/// Each call creates a new GUID-named directory, so the file-count check on the .txt case
		/// sees only its own files.
		/// </summary>
		public static string TempFile(string name, string content)
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, content);
			return path;
		}

		/// <summary>
		/// The exit code is reset to 0 so a later run that does not set it still reads as success.
		/// </summary>
		static int Run(params string[] args)
		{
			MainClass.Main(args);
			int code = Environment.ExitCode;
			Environment.ExitCode = 0;
			return code;
		}

		[Fact]
		public void ImlxFileIsWrittenAsOnlineXmlAndBack()
		{
			string imlx = TempFile("doc.imlx", Imlx);
			Assert.Equal(0, Run(imlx));
			string xml = File.ReadAllText(Path.ChangeExtension(imlx, ".xml"));
			Assert.StartsWith("<InftyOnlineDocument>", xml);
			Assert.Contains("<c>a</c>", xml);
			Assert.Contains("&alpha;", xml);

			string online = TempFile("back.xml", xml);
			Assert.Equal(0, Run(online));
			string offline = File.ReadAllText(Path.ChangeExtension(online, ".imlx"));
			Assert.StartsWith("<InftyDocument version=\"3.2\">", offline);
			// Newlines and spaces are removed because the offline output may be indented.
			Assert.Contains("<p>ab<mblock>", offline.Replace("\n", "").Replace(" ", ""));
			Assert.Contains("<munit entity=\"1\">alpha</munit>", offline);

			// With two extensions the output path swaps only the .xml, giving doc.imlx, and the
			// input file must stay unchanged.
			string twoExtensions = TempFile("doc.imlx.xml", xml);
			Assert.Equal(0, Run(twoExtensions));
			Assert.Equal(xml, File.ReadAllText(twoExtensions));
			Assert.StartsWith("<InftyDocument version=\"3.2\">", File.ReadAllText(twoExtensions.Replace(".xml", ".imlx")));
		}

		[Fact]
		public void UsageUnreadableFileAndOtherExtension()
		{
			var output = new StringWriter();
			var console = Console.Out;
			Console.SetOut(output);
			try {
				Assert.Equal(0, Run());
				// A random GUID path names a file that does not exist.
				Assert.Equal(1, Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".imlx")));
				string txt = TempFile("doc.txt", Imlx);
				Assert.Equal(1, Run(txt));
				// For the .txt file no output is written, so the directory holds only the input.
				Assert.Single(Directory.GetFiles(Path.GetDirectoryName(txt)));
			} finally {
				Console.SetOut(console);
			}
			Assert.Contains("Show usage", output.ToString());
			Assert.Contains("Wrong file extension", output.ToString());
		}
	}
}
