/*
 * Byte-sized code with two values: InstallCert is 0 and InstallPem is 1.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
	public enum SecurityParameter : byte
	{
		InstallCert = 0,
		InstallPem = 1
	}
}
