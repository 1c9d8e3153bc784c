using System;
using System.Linq;
using System.Web;
using System.IO;

namespace ImlxCioConverter
{
	class MainClass
	{
		/// <summary>
		/// This is set as the process exit code on an unreadable input file or an unknown
		/// extension.
		/// </summary>
		private const int ERROR_CODE = 1;
		
		public static void Main (string[] args)
		{
			// Application infomation
			var assembly = System.Reflection.Assembly.GetEntryAssembly ();
			var assemblyName = assembly.GetName ();
			var version = assemblyName.Version;
			Console.WriteLine ("Application {0}, Version {1}", assemblyName.Name, version.ToString ());

			// Argument check
			if (args.Length < 1) {
				Console.WriteLine ("Show usage");
				Console.WriteLine (args);
				return;
			}

			string inputFilePath = args [0];

			// Try to open specified file
			StreamReader inputStream;
			try {
				inputStream = new StreamReader(inputFilePath);
			} catch (Exception e) {
				Console.WriteLine (e.Message);
				Environment.ExitCode = ERROR_CODE;
				return;
			}

			// Convert input data from file
			string inputText= inputStream.ReadToEnd ();
			inputStream.Close ();
			string resultEncoded = string.Empty;
			// The output path keeps the input's directory and base name, and the new extension is
			// appended to it below.
			string outputFilePath = Path.Combine (Path.GetDirectoryName (inputFilePath), Path.GetFileNameWithoutExtension (inputFilePath));

			string animations = string.Empty;

			// The last extension decides, so "a.imlx.xml" goes the online-to-offline way and its
			// output path never equals the input path.
			if (inputFilePath.EndsWith (".imlx")) {
				resultEncoded = OfflineToOnline.convert (inputText, false, out animations, true);
				outputFilePath += ".xml";
			}
			else if (inputFilePath.EndsWith (".xml")) {
				// animations is still empty here, because only the other branch fills it.
				resultEncoded = OnlineToOffline.convert (inputText, false, animations, true);
				outputFilePath += ".imlx";
			}
			else {
				Console.WriteLine ("Wrong file extension");
				Environment.ExitCode = ERROR_CODE;
				return;
			}

			// Output to file
			System.IO.File.WriteAllText (outputFilePath, resultEncoded);

			// Show result
			Console.WriteLine ("input : {0}", Path.GetFullPath (inputFilePath));
			Console.WriteLine ("output: {0}", Path.GetFullPath (outputFilePath));
		}
	}
}
