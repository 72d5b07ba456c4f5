/*
 * Parse outcome codes. NoResult is first, so it is the enum's default (zero) value.
 */
namespace BrireTo.SDK.TelvoTec
{
    public enum ParseResult
    {
        NoResult, Success, BadFileHeader, ParseError, CriticalError
    }
}
