/*
 * Detects the host operating system through RuntimeInformation and pulls a numeric version out of
 * the runtime's OS description text. IsWindows10OrGreater uses both: it reads the parsed major
 * number only when the platform check reports Windows, and returns false on any other platform.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public static class OSHelpers
	{
		public static bool IsWindows() =>
			RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

		public static bool IsMacOS() =>
			RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

		public static bool IsLinux() =>
			RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

		public static bool IsWindows10OrGreater() 
		{
			bool ret = false;

			if (IsWindows())
			{
				var (_, major, _, _) = GetOSVersion();
				ret = major >= 10;
			}

			return ret;
		}

		/// <summary>
		/// Returns the matched version text as the description when a version is found, otherwise
		/// the whole OS description with all numbers at zero. For example, "Microsoft Windows
		/// 10.0.19045" matches "10.0", giving major 10 and minor 0.
		/// </summary>
		public static (string description, int major, int minor, int dotMinor) GetOSVersion()
		{
			var fullDesc = RuntimeInformation.OSDescription;
			int major = 0, minor = 0, dotMinor = 0;

			// Use a regular expression to match the standard version pattern
			var match = Regex.Match(fullDesc, @"\d+[,.]\d+");

			if (match.Success)
			{
				fullDesc = match.Value;

				var parse = fullDesc.Split(new char[] { '.' });

				if (parse.Length >= 1)
				{
					// A part that fails to parse leaves its number at 0, as TryParse sets its out
					// value to zero on failure.
					int.TryParse(parse[0], out major);
				}

				if (parse.Length >= 2)
				{
					int.TryParse(parse[1], out minor);
				}

				if (parse.Length >= 3)
				{
					int.TryParse(parse[2], out dotMinor);
				}
			}

			return (fullDesc, major, minor, dotMinor);
		}

	}
}
