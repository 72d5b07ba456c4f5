/*
 * Adds a typed MetaRec to the base record; because the parameter is covariant, a record bound to a
 * derived reference type can be used where a more general meta type is expected.
 */
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILDRecordWithMetaRecord<out TMetaRecord> : ILDRecord where TMetaRecord : IMetaDataRecord
    {
        TMetaRecord MetaRec { get; }
    }
}
