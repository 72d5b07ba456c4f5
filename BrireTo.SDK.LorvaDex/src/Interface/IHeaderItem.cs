/*
 * Settable header details: meter type, project number and a visibility flag.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IHeaderItem
    {
        MeterType TypeOfMeter { get; set; }
        int Project { get; set; }
        bool Visibility { get; set; }
    }
}
