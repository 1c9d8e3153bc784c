/*
 * Tests for Images. splitImages moves each image's base64 data into a side file named after the
 * document path plus ".image.N.base64" and leaves an x-content-id in its place. integlateImages
 * puts the data back. Two helpers convert between file bytes and base64 text. Each test uses a
 * fresh temporary directory from ProgramTests.TempFile.
 */
using System.IO;
using Xunit;

namespace ImlxCioConverter.Tests
{
	public class ImagesTests
	{
		[Fact]
		public void ImagesGoToSideFilesAndBack()
		{
			string docPath = ProgramTests.TempFile("doc.xml", string.Empty);
			// img carries its data as text and cimg as a data attribute containing a newline
			// reference.
			string doc = "<d><img filename=\"a.png\">iVBORw0KGgo=</img><cimg data=\"data:image/gif;base64,R0l&#xA;GOD\"/></d>";
			string split, joined;
			Images.splitImages(doc, docPath, out split);
			// Ids are numbered from 0 in document order across img and cimg. The split output is
			// indented, and \r is stripped so the comparison holds on any line ending.
			Assert.Equal("<d>\n  <img filename=\"a.png\" x-content-id=\"0\"></img>\n  <cimg x-content-id=\"1\" />\n</d>", split.Replace("\r", ""));
			Assert.Equal("data:image/png;base64,iVBORw0KGgo=", File.ReadAllText(docPath + ".image.0.base64"));

			// Integration restores the img text and the cimg data attribute, with the newline
			// removed and written after x-content-id.
			Images.integlateImages(split, docPath, out joined);
			Assert.Equal("<d><img filename=\"a.png\" x-content-id=\"0\">iVBORw0KGgo=</img><cimg x-content-id=\"1\" data=\"data:image/gif;base64,R0lGOD\" /></d>", joined);
			// The side file for id 1 is expected to be gone after integration.
			Assert.False(File.Exists(docPath + ".image.1.base64"));
		}

		[Fact]
		public void JpegTailIsCutInTheSideFile()
		{
			string docPath = ProgramTests.TempFile("doc.xml", string.Empty);
			string split;
			// The trailing "A=" of jpeg data is cut, so /9j/4ABCA= becomes /9j/4ABC, which is the
			// reverse of the "A=" added on the offline side.
			Images.splitImages("<d><img>/9j/4ABCA=</img></d>", docPath, out split);
			Assert.Equal("data:image/jpeg;base64,/9j/4ABC", File.ReadAllText(docPath + ".image.0.base64"));
		}

		[Fact]
		public void FileGoesToBase64AndBack()
		{
			string path = ProgramTests.TempFile("a.bin", string.Empty);
			File.WriteAllBytes(path, new byte[] { 0, 1, 254, 255 });
			string base64 = Images.imageFileToBase64String(path);
			Assert.Equal("AAH+/w==", base64);
			Assert.True(Images.base64stringToImageFile(base64, path + ".copy"));
			Assert.Equal(new byte[] { 0, 1, 254, 255 }, File.ReadAllBytes(path + ".copy"));
			// Input that is not valid base64 makes the write report false.
			Assert.False(Images.base64stringToImageFile("not base64!", path + ".bad"));
		}
	}
}
