/*
 * Moves Base64 images out of an XML document into side files and back again, and converts single
 * files to and from Base64. splitImages stores each img or cimg payload as a data URI in
 * docPath.image.N.base64 and tags the element with x-content-id N. integlateImages, given the same
 * docPath, reads those files back by id and deletes them. Both methods hide "&" as "%26" while the
 * document is parsed.
 */
namespace ImlxCioConverter
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;
	using System.Globalization;
	using System.Xml.Linq;

	public class Images
	{
		/* 画像をBase64文字列に変換する */
		public static string imageFileToBase64String(string path)
		{ 
			FileStream fs;
			byte[] bins;
			// A failure to open or read the file is printed and returns null.
			try
			{
				fs = new FileStream(path, FileMode.Open, FileAccess.Read);
				bins = new byte[fs.Length];
				fs.Read(bins, 0, (int)fs.Length);
				fs.Close();
			}
			catch(Exception e)
			{
				Console.WriteLine("{0}", e.Message);
				return null;
			}
			
			string toBase64String;
			try
			{
				toBase64String = Convert.ToBase64String(bins, 0, bins.Length); 
			}
			catch(ArgumentNullException)
			{
				Console.WriteLine("Binary data is null");
				return null;
			}
			
			return toBase64String;
		}

		public static bool base64stringToImageFile(string base64String, string path)
		{
			byte[] bins = null;
			
			// Null or malformed Base64 returns false before any file is touched; FileMode.Create
			// below replaces an existing file.
			try
			{
				bins = Convert.FromBase64String(base64String); 
			}
			catch(ArgumentNullException)
			{
				Console.WriteLine("Base64 string is null"); 
				return false; 
			}
			catch(FormatException)
			{
				Console.WriteLine("Invalid Base64 string"); 
				return false; 
			}
			
			try
			{
				var fs = new FileStream(path, FileMode.Create, FileAccess.Write); 
				fs.Write(bins, 0, bins.Length); 
				fs.Close(); 
			}
			catch(Exception e)
			{
				Console.WriteLine("{0}", e.Message);
				return false;
			}
			
			return true; 
		}

		/* 文書中の画像をファイルに切り分ける */
		public static void splitImages(string docString, string docPath, out string resultDoc)
		{
			// Turning "&" into "%26" keeps entity references from making XDocument.Parse throw;
			// the final ToString turns them back.
			var xd  = XDocument.Parse(docString.Replace("&", "%26"));
	
			var counter = 0;
			IEnumerable<XElement> images = from tag in xd.Descendants() where (tag.Name == "img" || tag.Name == "cimg") select tag;
			foreach (var image in images) {
				string format = "jpeg";
				string body;
				if (image.Name == "cimg") {
					// For cimg the data attribute already holds a data URI, and its format is the
					// text between "data:image/" and "base64,". For "data:image/png;base64,..."
					// that gives "png;". Line breaks, held as "%26#xA;", are removed.
					var data = ((string)image.Attribute("data")).Replace("%26#xA;",string.Empty);
					var last = data.IndexOf("base64,");
					format = data.Substring(0 , last).Replace("data:image/", string.Empty);
					body = data;
					image.SetAttributeValue("data", null);
				} else {
					// An img holds its Base64 as element text or, when that text is shorter than 3
					// characters, in src; both are cleared.
					var src = image.Value;
					image.Value = string.Empty;
					if (src.Length < 3) {
						src = (string)image.Attribute("src");
						image.SetAttributeValue("src", null);
					}

					// A filename such as "photo.jpg" gives "jpg", later changed to "jpeg"; without
					// one, the leading Base64 characters pick the format, defaulting to "jpeg".
					if (image.Attribute("filename") != null) {
						format = ((string)image.Attribute("filename")).Split(".".ToCharArray()).Last();
					} else {
						if (src.IndexOf("/9j/4") == 0) format = "jpeg";
						if (src.IndexOf("iVBORw") == 0) format = "png";
						if (src.IndexOf("Qk02") == 0) format = "bmp";
						if (src.IndexOf("R0lGOD") == 0) format = "gif";
					}
					if (format == "jpg") format = "jpeg";
					body = "data:image/" + format + ";base64," + src;
					if (format == "jpeg" && body.Substring(body.Length - 2) == "A=")
					{
						body = body.Substring(0, body.Length - 2);
					}
				}
		
				// Ids run 0, 1, 2 in document order; with docPath "doc" the first image goes to
				// "doc.image.0.base64", overwriting any file already there.
				image.SetAttributeValue("x-content-id", counter);
				string path = docPath + ".image." + counter + ".base64";
				System.IO.File.WriteAllText (path, body);
		
				counter ++;	
			}
			resultDoc = xd.ToString().Replace("%26", "&");	
			return;
		}

		/* 文書中にファイルに切り分けられているBase64画像を再度統合する */
		public static  void integlateImages(string docString, string docPath, out string resultDoc, bool debugMode = false)
		{
			var xd  = XDocument.Parse(docString.Replace("&", "%26"));
			
			IEnumerable<XElement> images = from tag in xd.Descendants() where (tag.Name == "img" || tag.Name == "cimg") select tag;
			
			foreach(var image in images) {
				string atr = (string)image.Attribute("x-content-id");
				int contentId;
				// NumberStyles.None accepts digits only, so a missing, signed or padded id throws.
				if (atr == null || !int.TryParse(atr, NumberStyles.None, CultureInfo.InvariantCulture, out contentId)) {
					throw new FormatException("Invalid x-content-id: " + atr);
				}
				string path = docPath + ".image." + contentId.ToString(CultureInfo.InvariantCulture) + ".base64";
				
				System.Console.WriteLine ("image" + path);

				string body = System.IO.File.ReadAllText (path);
				// A cimg gets its stored data URI back whole; an img gets only the text after the
				// seven characters of "base64," as its first child, even if it came from src.
				if(image.Name == "cimg") {
					image.SetAttributeValue("data", body);
				} else {
					var last = body.IndexOf("base64,");
					image.AddFirst(body.Substring(last + 7));
				}			
				// Files are deleted once merged, so a second merge with the same docPath fails
				// because ReadAllText finds no file.
				System.IO.File.Delete (path);
			} 
			
			if(debugMode) {
				resultDoc = xd.ToString().Replace("%26", "&");	
			} else {
				resultDoc = xd.ToString(SaveOptions.DisableFormatting).Replace("%26", "&");	
			}
			
			return;
		}
	}
}
