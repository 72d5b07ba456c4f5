using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// The records a translator found in one file, in output order.
    /// </summary>
    public class DataFileInfo : IDataFileInfo
    {
        public long DataStart { get; set; }
        public int BadRecordCount { get; set; }
        public IList<IDataRecordInfo> RecordList { get; set; } = new List<IDataRecordInfo>();
    }

    /// <summary>
    /// One record of a file: where it lies in the file and the record it was translated into. A
    /// record without a name is named by its position (Index + 1) when it is written out.
    /// </summary>
    public class DataRecordInfo : IDataRecordInfo
    {
        public DataRecordInfo(ILDRecord record, string name = null)
        {
            Record = record;
            Name = name;
        }

        public string Name { get; }
        public int Index { get; set; }
        public long StartPos { get; set; }
        public long EndPos { get; set; }
        public int Length { get; set; }
        public ILDRecord Record { get; set; }
    }
}
