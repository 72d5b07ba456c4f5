using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Stores the location and length information
    /// regarding actual blocks in the LDLx file.
    /// </summary>
    public interface IMetaBlockInfo : IMetaBlock
    {
        /// <summary>
        /// Byte offset and length of a block in the file; they are 64-bit so large files fit.
        /// </summary>
        long Offset { get; set; }
        long Length { get; set; }
        string ExtraInfo { get; set; }
    }
}
