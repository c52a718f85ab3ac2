using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Evnelor.Translator.Common;
using NAudio.Wave;
using org.pdfclown.files;
using org.pdfclown.documents.contents;
using org.pdfclown.documents.contents.fonts;
using org.pdfclown.documents.contents.objects;

namespace Evnelor.Translator.WPF
{
	/// <summary>
	/// Extracts text from documents, converts audio, loads RTF and converts between display units
	/// and pixels.
	/// </summary>
	public static class ConvertHelper
	{
		/// <summary>
		/// Read text from DOCX file
		/// </summary>
		/// <param name="fileName">Path to file</param>
		/// <returns>Text from DOCX fle</returns>
		public static string ReadDocxFile(string fileName)
		{
			string docText = string.Empty;

			using (ZipArchive archive = ZipFile.Open(fileName, ZipArchiveMode.Read))
			{
				ZipArchiveEntry wordDocumentEntry = archive.GetEntry("word/document.xml");
				if (wordDocumentEntry != null)
				{
					using (Stream stream = wordDocumentEntry.Open())
					{
						XDocument xdoc = XDocument.Load(stream);
						// Every XML text node is joined with one space, so text split across runs
						// gets extra spaces and paragraph breaks are not kept.
						IEnumerable<string> content = xdoc.Root.DescendantNodes().OfType<XText>().Select(x => x.Value);
						docText = string.Join(" ", content);
					}
				}
				else
					Console.WriteLine("Error. Input file is invalid.");
			}

			// Stays empty when the archive has no main document part.
			return docText;
		}

		/// <summary>
		/// Read text from PDF file
		/// </summary>
		/// <param name="fileName">Path to file</param>
		/// <returns>Text from PDF fle</returns>
		public static string ReadPdfFile(string fileName)
		{
			// Any failure while opening or reading returns an empty string, the same as a document
			// with no text.
			try
			{
				// Wrapping the source file inside the PDF document representation.
				StringBuilder builder = new StringBuilder();
				using (org.pdfclown.files.File file = new org.pdfclown.files.File(fileName))
				{
					org.pdfclown.documents.Document document = file.Document;
					foreach (org.pdfclown.documents.Page page in document.Pages)
					{
						Extract(new ContentScanner(page), builder);
						// Each page ends with one line break.
						builder.AppendLine();
					}
				}
				return builder.ToString();
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Recursive method to extract text from the pdf document
		/// </summary>
		/// <param name="level">Current parse level</param>
		/// <param name="sb">Parsed text builder</param>
		private static void Extract(ContentScanner level, StringBuilder sb)
		{
			// ChildLevel can be null when an object has no nested content.
			if (level == null) return;  // No content.

			while (level.MoveNext())
			{
				ContentObject content = level.Current;
				ShowText textString = content as ShowText;
				if (textString != null)
				{
					try
					{
						org.pdfclown.documents.contents.fonts.Font font = level.State.Font;
						// Decodes with the font of the current graphics state. A string that fails
						// to decode is skipped so the rest of the page is still read.
						sb.Append(font.Decode(textString.Text));  // Text extraction.
					}
					catch { }
				}
				else if (content is Text || content is ContainerObject)
				{
					// Scanning recursion.
					try
					{
						Extract(level.ChildLevel, sb);  // Child content level.
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Convert Mp3 file to Wav
		/// </summary>
		/// <param name="sourceFile">Path to the MP3 file</param>
		/// <returns>Path to the converted WAV file</returns>
		public static string ConvertMp3ToWav(FileInfo sourceFile)
		{
			string tempFolder = Path.Combine(GSP.Get<ISettingsService>().GetTempFolder(), "Audio");
			if (!Directory.Exists(tempFolder))
				Directory.CreateDirectory(tempFolder);

			// Replace changes every occurrence of the extension text, so "a.mp3.mp3" becomes
			// "a.wav.wav".
			string wavFile = Path.Combine(tempFolder, sourceFile.Name.Replace(sourceFile.Extension, ".wav"));
			using (Mp3FileReader mp3 = new Mp3FileReader(sourceFile.FullName))
			{
				// MP3 frames are decoded to PCM so the WAV holds uncompressed samples.
				using (WaveStream pcm = WaveFormatConversionStream.CreatePcmStream(mp3))
				{
					WaveFileWriter.CreateWaveFile(wavFile, pcm);
				}
			}
			return wavFile;
		}

		/// <summary>
		/// Load RTF content into a RichTextBox
		/// </summary>
		/// <param name="rtb">RichTextBox to load into</param>
		/// <param name="text">RTF content</param>
		public static void SetRtf(this RichTextBox rtb, string text)
		{
			byte[] bb = Encoding.UTF8.GetBytes(text);
			using (MemoryStream sr = new MemoryStream(bb))
			{
				sr.Position = 0;
				// Loading into a full selection replaces the whole document.
				rtb.SelectAll();
				rtb.Selection.Load(sr, System.Windows.DataFormats.Rtf);
				// Collapses the selection to its start so no text stays selected.
				rtb.Selection.Select(rtb.Selection.Start, rtb.Selection.Start);
			}
		}


		/// <summary>
		/// Zero means the screen DPI has not been read yet. It is read once and cached.
		/// </summary>
		private static float dpiX = 0;
		private static float dpiY = 0;

		/// <summary>
		/// Transform double unit on computer screen to int pixels
		/// </summary>
		/// <param name="unitX">Length on computer screen</param>
		/// <returns>Length in pixels</returns>
		public static int TransformToPixels(this double unitX)
		{
			int result = 0;

			if (dpiX == 0)
			{
				using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
				{
					dpiX = graphics.DpiX;
					dpiY = graphics.DpiY;
				}
			}

			// At 144 DPI, 10 units give (144 / 96) * 10 = 15 pixels. Fractions are truncated. NaN
			// gives 0.
			result = !unitX.Equals(double.NaN) ? (int)((dpiX / 96) * unitX) : 0;

			return result;
		}

		/// <summary>
		/// Transform int pixels to double unit on computer screen
		/// </summary>
		/// <param name="pixelX">Length in pixels</param>
		/// <returns>Length on computer screen</returns>
		public static double TransformFromPixels(this int pixelX)
		{
			return TransformFromPixels((double)pixelX);
		}

		/// <summary>
		/// Transform double pixels to double unit on computer screen
		/// </summary>
		/// <param name="pixelX">Length in pixels</param>
		/// <returns>Length on computer screen</returns>
		public static double TransformFromPixels(this double pixelX)
		{
			double result = 0;

			if (dpiX == 0)
			{
				using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
				{
					dpiX = graphics.DpiX;
					dpiY = graphics.DpiY;
				}
			}

			// At 144 DPI, 15 pixels give 15 / 1.5 = 10 units. NaN or zero DPI gives 0.
			result = !(pixelX.Equals(double.NaN) || dpiX.Equals(0)) ? (pixelX / (dpiX / 96)) : 0;

			return result;
		}


	}
}
