using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A Spartan (730, 721/821) record with the metadata kept in its data file.
    /// </summary>
    public interface ISpartanRecord : ILDRecordWithMetaRecord<SpartanMetaRecord>
    {
    }
}
