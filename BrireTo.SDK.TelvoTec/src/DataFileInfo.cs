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
    /// One record of a file: where it lies in the file and the record it was translated into. Its
    /// name is the record's own (the long name the meter stored), empty until that is read.
    /// </summary>
    public class DataRecordInfo : IDataRecordInfo
    {
        public DataRecordInfo(ILDRecord record)
        {
            Record = record;
        }

        public string Name => Record?.DataFileName;
        public int Index { get; set; }
        public long StartPos { get; set; }
        public long EndPos { get; set; }
        public int Length { get; set; }
        public ILDRecord Record { get; set; }
    }
}
