/*
 * Settable edit band record: an Id, the EditBandAction to apply, Begin and End positions and a
 * float Offset.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IEditBandInfo
    {
        int Id { get; set; }
        EditBandAction Action { get; set; }
        int Begin { get; set; }
        int End { get; set; }
        float Offset { get; set; }
    }
}
