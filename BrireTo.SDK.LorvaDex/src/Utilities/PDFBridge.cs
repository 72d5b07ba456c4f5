/*
 * Saves base64-encoded PDF content to disk and opens saved files by name, with both steps handed
 * to the IDispatcherHelper taken from SimpleIoc. A relative name is placed under a pdfout folder
 * in the temp directory. A rooted name is used as given.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class PDFBridge : IPDFBridge
	{
		public virtual Task<string> SavePDF2(string body, string name, bool silent) =>
			SimpleIoc.Default.GetInstance<IDispatcherHelper>().CheckBeginInvokeOnUi<string>(() =>
			{
				// Path.Combine in OpenPDF resolves names the same way, since a rooted name there
				// replaces the temp prefix.
				var outputName = Path.IsPathRooted(name) ? name : Path.Combine(Path.GetTempPath(), "pdfout", name);

				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(outputName));
					byte[] data = Convert.FromBase64String(body);
					File.WriteAllBytes(outputName, data);
				}
				catch (Exception e)
				{
					// On any failure, whether creating the folder, decoding the base64 or writing
					// the file, the message is printed and "" is returned instead of a path.
					Console.WriteLine(Resources.GIDS_FAILED_TO_SAVE + ":" + e.Message);
					outputName = "";
				}
				return outputName;
			});

		public virtual void OpenPDF(string name) =>
			SimpleIoc.Default.GetInstance<IDispatcherHelper>().CheckBeginInvokeOnUi(() =>
			{
				try
				{
					string outputName = Path.Combine(Path.GetTempPath(), "pdfout", name ?? "");

					// Only an existing file is passed to the IOpenPDF service; a missing file is
					// silently ignored.
					if (File.Exists(outputName))
					{
						SimpleIoc.Default.GetInstance<IOpenPDF>().OpenPDF(outputName);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message + e.StackTrace);
				}
			});

		/// <summary>
		/// Saves with silent set to true and returns the task without its path result.
		/// </summary>
		public virtual Task SavePDF(string body, string name) => SavePDF2(body, name, true);
	}
}
