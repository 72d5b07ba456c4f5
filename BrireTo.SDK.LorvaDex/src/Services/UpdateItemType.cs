/*
 * Lists the kinds of update item, numbered from zero: documentation, firmware and installer.
 */
namespace BrireTo.SDK.LorvaDex.Services
{
    public enum UpdateItemType
    {
        Documentation = 0,
        Firmware,
        Installer
    }
}
