/*
 * Meta block whose content is a single settable GeneralInfo.
 */
using BrireTo.SDK.LorvaDex.MetaData;

namespace  BrireTo.SDK.LorvaDex.Interface
{
    public interface IGeneralMetaBlock : IMetaBlock
    {
        GeneralInfo GeneralInfo { get; set; }
    }
}
