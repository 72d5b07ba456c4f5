/*
 * Reads a binary file made of a 12-byte header (tag, device id, version), a record count, a table
 * of record lengths and then the record bodies laid end to end, and turns it into an IDataFileInfo
 * with a ServiceReply. TranslateFileComplete opens the file with retries, validates the header and
 * builds the record table in DataRecords. When there is more than one record, it copies each body
 * into its own file with a new header, then runs TranslateFile on each file and merges the replies
 * and records. TranslateFile reads the header and table again, reads a manifest block located from
 * the file's last 8 bytes, reads metadata, parses each record and maps the parse result to a
 * reply. DataRecords, ActualEndPos, MaxRecordLength and the Got flags are instance state that
 * these calls overwrite, so one instance should translate one file at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SelmeVex.VelmeRa.Exceptions;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.TelvoTec
{
  public partial class SlmTranslator : TranslatorBase, ISlmTranslator
  {
    #region Properties, Fields and constants
    /// <summary>
    /// The file's last 8 bytes hold the manifest token and then the manifest start, which is read
    /// as an offset from the end of the file; seeking -8 from the end lands on the token.
    /// </summary>
    private readonly int        _manifestTokenOffset   = -8;                        
    /// <summary>
    /// Caps a single copy buffer in ExtractDataRecords: a 200,000,000-byte record is copied in
    /// reads of 75,000,000, 75,000,000 and 50,000,000 bytes.
    /// </summary>
    private readonly int        _maxBufferSize         = (int)75e6;                 
    private readonly string     cr                     = Environment.NewLine;
    private readonly int        IntSize                = 4;
    private readonly int        FloatSize              = 4;
    private List<String>        blkHdrFailureMsgList   = new List<string>();
    private int                 _excessFftHistories    = 0;
    private bool                _limitFor32Bit         = false;
    private bool                _isDisposed            = false;
    private IDataFileInfo DataRecords { get; set; }
    public string  MachineName { get; set; }
    /// <summary>
    /// Set to the stream length by ValidateFileHeader; GetDataRecords clips record lengths and
    /// positions to it.
    /// </summary>
    public long    ActualEndPos { get; set; }
    /// <summary>
    /// Starts at 0 and is raised by GetDataRecords to the longest record length it has seen.
    /// </summary>
    public long    MaxRecordLength { get; set; }

    /// <summary>
    /// TranslateFile clears the Got flags before each record is parsed.
    /// </summary>
    public bool    PropsOnly { get; set; }
    public bool    GotMeasProps { get; set; }
    public bool    GotUserProps { get; set; }
    public bool    GotSysProps { get; set; }
    public bool    GotOverallProps { get; set; }
    public bool    GotSessionLog { get; set; }
    public bool    GotEventTriggerProps { get; set; }

    public GeneralMetaBlock GeneralBlock { get; set; }
    public EditBandMetaBlock EditBandBlock { get; set; }
    public CommentMetaBlock CommentBlock { get; set; }
    public ChartMetaBlock ChartBlock { get; set; }
    public SoundRecordMetaBlock SoundRecordBlock { get; set; }
    public ManifestMetaBlock ManifestBlock { get; set; }

    #endregion
    
    /// <summary>
    /// limitMeasHist is only stored here, in _limitFor32Bit.
    /// </summary>
    public SlmTranslator(bool limitMeasHist = true)
    {
      DataRecords = new DataFileInfo();
      PropsOnly = false;
      GotMeasProps = false;
      GotUserProps = false;
      GotSysProps = false;
      GotOverallProps = false;
      GotSessionLog = false;
      GotEventTriggerProps = false;
      MaxRecordLength = 0;
      _limitFor32Bit = limitMeasHist;
    }

/*========================================================================= 
 ==========================  P U B L I C   M E M B E R S   =================
  =========================================================================*/
    #region Translate methods
    
    public Tuple<ServiceReply, IDataFileInfo> TranslateFileExtractProperties(string fileName)
    {
      // Same path as a full translation, but with propsOnly set, so records are parsed for their
      // properties only.
      return TranslateFileComplete(fileName, true);
    }

    public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
    {
      return TranslateFileComplete(fileName, false);
    }

    /// <summary>
    /// The returned IDataFileInfo collects only records from pieces whose reply was Processed,
    /// Success or Timeout; on open or header failure it is empty.
    /// </summary>
    public Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool propsOnly, bool overallOnly = false, bool getOptionsFromUser = false)
    {
      var rpy = new ServiceReply(ServiceResponse.Unknown, string.Empty);
      var df = new DataFileInfo();
      if (!File.Exists(fileName))
      {
        rpy.Response = ServiceResponse.FileNotFound;
        rpy.Message = "Error: Input file [" + fileName + "] does not exist";
        return new Tuple<ServiceReply, IDataFileInfo>(rpy, df);
      }

      // Only an exception before the stream opens makes the loop repeat; the loop runs while retry
      // >= 0, so this gives 3 or 21 attempts, each followed by a 500 ms sleep.
      int retry = overallOnly ? 2 : 20;
      bool gotFileReadAccess = false;
      bool validHeader = false;
      IList<string> pathNames = new List<string>();
      do
      {
        try
        {
          using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
          {
            // Set before the header check, so a later exception also ends the retry loop rather
            // than reopening the file.
            gotFileReadAccess = true;
            validHeader = ValidateFileHeader(fs);
            if (validHeader)
            {
              // Replaced so the table holds only this file's records.
              DataRecords = new DataFileInfo();
              var recordCount = GetDataRecordCount(fs);
              GetDataRecords(fs, recordCount);
              // A single record is translated from the original file; several records are first
              // split into separate files.
              if (recordCount > 1)
              {
                // ValidateFileHeader and GetDataRecordCount have left the stream just past the
                // count, where GetDataRecords reads the length table.
                pathNames = ExtractDataRecords(fs, fileName);
              }
              else
              {
                pathNames.Add(fileName);
              }
            }
          }
        }
        catch (Exception e1)
        {
          e1.ToFullExceptionString(); // Log Exception
          Thread.Sleep(500);
        }
        if (gotFileReadAccess) break;
        retry--;
      } while (retry >= 0);

      if (gotFileReadAccess && validHeader)
      {
        // No piece was written, so the loop below does nothing and this error is the reply.
        if (pathNames.Count == 0)
        {
          rpy.Response = ServiceResponse.TransferError;
          rpy.Message = "Error: Unable to write record files for: [" + fileName + "].";
        }
        foreach (var path in pathNames)
        {
          // Each piece's Response overwrites the last one, while Messages are joined with
          // newlines.
          var s2 = TranslateFile(path, propsOnly, overallOnly, getOptionsFromUser);
          rpy.Response = s2.Item1.Response;
          rpy.Message += cr + s2.Item1.Message;
          // Removes the leading newline that the first join adds to an empty message.
          while (rpy.Message.StartsWith(cr))
          {
            char[] charsToTrim = { '\r', '\n' };
            rpy.Message = rpy.Message.TrimStart(charsToTrim);
          }

          // Records from pieces with any other response are dropped, but their message stays in
          // the reply.
          switch (rpy.Response)
          {
            case ServiceResponse.Processed:
            case ServiceResponse.Success:
            case ServiceResponse.Timeout:
              foreach (var rec in s2.Item2.RecordList)
              {
                rec.Record.FilePath = path;
                // Each kept record's note gets the whole message built up to this piece.
                rec.Record.Note += !string.IsNullOrEmpty(rec.Record.Note) ? cr + rpy.Message : rpy.Message;
                df.RecordList.Add(rec);
              }
              break;
            case ServiceResponse.Unknown:
              break;
            default:
              break;
          }
        }
        // Several pieces always report Processed, whatever the last piece returned.
        if (pathNames.Count > 1) rpy.Response = ServiceResponse.Processed;
      }
      else
      {
        // gotFileReadAccess false means every open attempt failed; otherwise the header check
        // failed.
        rpy.Response = !gotFileReadAccess
          ? ServiceResponse.NoResponse
          : ServiceResponse.BadData;
        rpy.Message = !gotFileReadAccess
          ? "Error: Unable to open file: [" + fileName + "]. File may be in use by another process."
          : "Error: Bad file format: [" + fileName + "] is not a valid ldbin file.";
      }
      var result = new Tuple<ServiceReply, IDataFileInfo>(rpy, df);
      return result;
    }

    /// <summary>
    /// Example: "run.ldbin" with an unnamed record at Index 0 becomes "run_1.ldbin" in the same
    /// folder. It returns the pieces written in full; a failure in the outer block returns the
    /// paths collected so far.
    /// </summary>
    private IList<String> ExtractDataRecords(FileStream fs, string fileName)
    {
      IList<String> pathList = new List<string>();
      try
      {
        string dname = Path.GetDirectoryName(fileName) ?? string.Empty;
        string fbase = Path.GetFileNameWithoutExtension(fileName);
        string fext = Path.GetExtension(fileName);
        foreach (var rec in DataRecords.RecordList)
        {
          /*---- Create new filename by appending _'RecordName' to base file name ----*/
          string recName = string.IsNullOrEmpty(rec.Name) ? (rec.Index + 1).ToString() : rec.Name;
          string fileNameOut = fbase + "_" + recName + fext;
          string path = Path.Combine(dname, fileNameOut);

          /*---- open/create new output file with default header ----*/
          var fout = new FileInfo(path);
          // FileMode.Create replaces any existing piece file of the same name.
          using (var bw = new BinaryWriter(fout.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read)))
          {
            // The first three ints match what ValidateFileHeader checks; when the piece is
            // translated, the fourth int (1) is read as the record count and the fifth as that
            // record's length.
            bw.Write((int)srmdatatype_e.SRMDATATYPE_Default); // DataTag = 0x00004C44
            bw.Write((int)DeviceId.FireFly); // DeviceId
            bw.Write((int)1); // BlockVersion = 1
            bw.Write((int)1); // DataVersion = 1
            bw.Write((int)rec.Length); // DataSize = record length

            /*---- read data from record to new file ----*/
            fs.Position = (long) rec.StartPos;
            long byteReq = rec.Length;
            int totalCount = 0;
            try
            {
              while (totalCount < rec.Length && totalCount < fs.Length)
              {
                byteReq = rec.Length - totalCount;
                // Reads the rest of the record, but never more than _maxBufferSize bytes at a
                // time.
                byteReq = byteReq > _maxBufferSize ? _maxBufferSize : byteReq; // Limit buffer size
                var buffer = new byte[byteReq];
                var count = fs.Read(buffer, 0, (int) byteReq);
                bw.Write(buffer);
                totalCount += count;
              }
            }
            catch (Exception err)
            {
              // A failed copy leaves an empty marker file, named by inserting "_TOO_LARGE" before
              // the first match of the extension (e.g. "run_1_TOO_LARGE.ldbin"), and the piece is
              // not added to the list.
              err.ToFullExceptionString();
              var  j = path.IndexOf(fext, StringComparison.InvariantCulture);
              path = j >= 0 ? path.Insert(j, "_TOO_LARGE") : path + "_TOO_LARGE";
              var finv = new FileInfo(path);
              var binv = new BinaryWriter(finv.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
              binv.Close();
              continue;
            }
            pathList.Add(fout.FullName);
          }
        }
      }
      catch (Exception e)
      {
        e.ToFullExceptionString();
      }
      return pathList;
    }

    /// <summary>
    /// The reply's Response and Message come from the ParseResult of the last record parsed; the
    /// finally block builds the result, so a caught exception still returns whatever DataRecords
    /// holds.
    /// </summary>
    private Tuple<ServiceReply, IDataFileInfo> TranslateFile(string fileName, bool propsOnly, bool overallOnly = false, bool getOptionsFromUser = false)
    {
      Tuple<ServiceReply, IDataFileInfo> rslt = null;
      var rpy = new ServiceReply();
      var pr = ParseResult.NoResult;
      var truncated = false;
      // Replaced so records left from an earlier call are not carried into this result.
      DataRecords = new DataFileInfo();
      try
      {
        using (var fs = OpenFile(fileName))
        {
          string notes = string.Empty;
          if (ValidateFileHeader(fs))
          {
            // Returns true when a record length or position had to be clipped to the end of the
            // file.
            truncated = GetDataRecords(fs);
            foreach (var rec in DataRecords.RecordList)
            {
              var (mfb, valid) = GetManifestBlock(fs, rec);
              if (rec.Record is SlmRecord slm)
              {
                bool readMetaData = !overallOnly;
                slm.MetaRec.ManifestBlock = mfb;
                if (valid)
                {
                  var gi = ReadMetaData(slm, fileName, readMetaData);
                  if (gi != null)
                  {
                    slm.MetaRec.GeneralBlock = new GeneralMetaBlock { GeneralInfo = gi };
                  }
                }

                // Each record's blocks are looked for afresh, not taken as read by the record before.
                GotMeasProps = GotUserProps = GotSysProps = GotOverallProps = GotSessionLog = GotEventTriggerProps = false;
                (pr, notes) = ParseRecord(fs, rec, propsOnly, overallOnly);

                // Records in one-third-octave spectrum mode also get Rt60CalcData run on them.
                if (slm.MeasProperties.InstrumentMode.data == (byte) InstrumentMode.OneThirdOctaveSpectrum)
                {
                  Rt60CalcData(rec);
                }
                // Later records are left unparsed, and the reply below reports the bad header.
                if (pr == ParseResult.BadFileHeader) break; // Got bad data file header so stop processing records

                /*---- serialize meta data block structure into a byte array ----*/
                if (valid && readMetaData)
                {
                  slm.MetaRec.AppendMetaBlocks(fs);
                }

                /*---- reset record modified flag ----*/
                slm.MetaRec.IsModified = false;
                // The read-only flag follows what the opened stream allows.
                slm.MetaRec.IsReadOnlyFile = !fs.CanWrite;
              }
            }

            switch (pr)
            {
              case ParseResult.Success:
                rpy.Response = ServiceResponse.Success;
                rpy.Message = string.Empty;
                // A successful parse of a clipped file is reported as Timeout, with the parse
                // notes.
                if (truncated)
                {
                  rpy.Response = ServiceResponse.Timeout;
                  rpy.Message = "Translate file: [" + fileName + "]: Success but file was truncated." + cr + notes;
                }
                break;
              case ParseResult.ParseError:
                rpy.Response = ServiceResponse.Processed;
                rpy.Message = "Translate file: [" + fileName + "]: Success with parse error(s)." + cr + notes;
                break;
              case ParseResult.CriticalError:
                rpy.Response = ServiceResponse.GetTimeoutError;
                rpy.Message = "Translate file: [" + fileName + "]: Fail - error(s) in critical section(s)." + cr + notes;
                break;
              case ParseResult.BadFileHeader:
                rpy.Response = ServiceResponse.BadData;
                rpy.Message = "Translate file: [" + fileName + "]: Fail - invalid data file header." + cr + notes;
                break;
              default:
                break;
            }
          }
        }
      }
      catch (OutOfMemoryException e)
      {
        var s = e.ToFullExceptionString();
        rpy.Response = ServiceResponse.TransferError;
        rpy.Message = "Translate file: [" + fileName + "]: OutOfMemoryException: " + s;
      }
      catch (LDRecordSizeException e2)
      {
        var s = e2.ToFullExceptionString();
        rpy.Response = ServiceResponse.BadData;
        rpy.Message = "Translate file: [" + fileName + "]: LDRecordSizeException: " + s + ".";
      }
      catch (LDObsoleteFirmwareException e2)
      {
        var s = e2.ToFullExceptionString();
        rpy.Response = ServiceResponse.FirmwareVersionNotSupported;
        rpy.Message = "Translate file: [" + fileName + "]: LDObsoleteFirmwareException: " + s + ".";
      }
      catch (Exception e)
      {
        var s = e.ToFullExceptionString();
        rpy.Response = ServiceResponse.GetTimeoutError;
        rpy.Message = "Translate file: [" + fileName + "]: Exception:" + cr + s + ".";
      }
      finally
      {
        rslt = new Tuple<ServiceReply, IDataFileInfo>(rpy, DataRecords);
      }

      return rslt;
    }

    /// <summary>
    /// Truncates the file so the manifest and the legacy blocks counted before it are removed.
    /// Example: a manifest start of -500 with one legacy block 100 bytes long gives -500 - 100 -
    /// siz, and every byte from there to the end is cut. It returns true only when the token was
    /// found and the file was truncated.
    /// </summary>
    public override bool ClearExistingMetadata(string filePath)
    {
      bool retVal = false;
      // A new, empty record is used only so GetManifestBlock can be called; its end position
      // affects nothing here.
      using (var rec = new SlmRecord())
      {
        var dr = new DataRecordInfo(rec);
        using (var fs = File.Open(filePath, FileMode.Open))
        {
          var (mfb, valid) = GetManifestBlock(fs, dr);
          if (!valid)
          {
            var siz = Marshal.SizeOf(default(BlockHeader_t));
            var bytes4 = new byte[IntSize];
            fs.Seek(_manifestTokenOffset, SeekOrigin.End);
            fs.Read(bytes4, 0, IntSize);
            var tokenVal = BitConverter.ToInt32(bytes4, 0);
            // The token and start are read again because GetManifestBlock does not return the
            // start offset.
            if ((int)BlockToken.Manifest == tokenVal)
            {
              fs.Read(bytes4, 0, IntSize);
              var manifestStart = BitConverter.ToInt32(bytes4, 0);
              foreach (var mb in mfb.BlockList)
              {
                if (mb.BlockTag == BlockTag.LegacyEvtGeneral ||
                    mb.BlockTag == BlockTag.LegacyEvtOptions ||
                    mb.BlockTag == BlockTag.LegacyAsciiData ||
                    mb.BlockTag == BlockTag.LegacyEvtRecInfo ||
                    mb.BlockTag == BlockTag.LegacyEvtSpecData)
                {
                  // Each matching block is taken to sit just before the manifest, so its length
                  // plus one block header is subtracted from the start.
                  manifestStart -= (int) mb.Length;
                  manifestStart -= siz;
                }
              }
              fs.Seek(manifestStart, SeekOrigin.End);
              // SetLength at the current position drops every byte from the moved-back start to
              // the end of the file.
              fs.SetLength(fs.Position); // Truncate file to remove this metadata
              retVal = true;
            }
          }
        }
      }

      return retVal;
    }
    #endregion

/*========================================================================= 
 ==========================  P R I V A T E   M E M B E R S   ===============
  =========================================================================*/
    #region Meta Data

    private Tuple<ManifestMetaBlock, bool> GetManifestBlock(FileStream fs, IDataRecordInfo rec)
    {
      var mfb = new ManifestMetaBlock();
      bool noData = true;
      try
      {
        var bh = default(BlockHeader_t);
        var siz = Marshal.SizeOf(bh);

        var bytes4 = new byte[IntSize];
        if (fs.Length > -_manifestTokenOffset)
        {
          fs.Seek(_manifestTokenOffset, SeekOrigin.End);
          fs.Read(bytes4, 0, IntSize);
          var tokenVal = BitConverter.ToInt32(bytes4, 0);
          if ((int)BlockToken.Manifest == tokenVal)
          {
            fs.Read(bytes4, 0, IntSize);
            var manifestStart = BitConverter.ToInt32(bytes4, 0);
            // The start is read as an offset from the end of the file, so the seek counts back
            // from the end.
            fs.Seek(manifestStart, SeekOrigin.End);

            if (ValidateManifestHeader(fs, ref bh, siz))
            {
              // The header's length field counts the header too, so the JSON body is that length
              // minus the header size.
              var length = (int) bh.length - siz;
              bytes4 = new byte[length];
              fs.Read(bytes4, 0, length);
              mfb = JsonConvert.DeserializeObject<ManifestMetaBlock>(bytes4.ByteArrayToString());
              noData = false;
            }
          }

          // These positions are set from the record's end whenever the file is long enough, even
          // when no manifest token was found.
          mfb.EndOfMeterDataPos = rec.EndPos;
          mfb.NextMetaBlockPos = rec.EndPos;
        }
      }
      catch (Exception e)
      {
        e.ToFullExceptionString(); // Log exception
      }

      return new Tuple<ManifestMetaBlock, bool>(mfb, noData);
    }

    /// <summary>
    /// Besides what ReadBlockHeader checks for the Manifest tag, the header's this_prev field must
    /// equal the Manifest token.
    /// </summary>
    private bool ValidateManifestHeader(FileStream fs, ref BlockHeader_t bh, int siz)
    {
      bool retVal = ReadBlockHeader(fs, ref bh, siz, BlockTag.Manifest);
      retVal = retVal ? (uint)BlockToken.Manifest == bh.this_prev : retVal;
      return retVal;
    }
    #endregion
    
    #region DataRecord Info
    /// <summary>
    /// Reads one int at the current position in the platform's byte order; after ValidateFileHeader
    /// this is the record count.
    /// </summary>
    private int GetDataRecordCount(FileStream fs)
    {
      byte[] bytes4 = new byte[IntSize];
      fs.Read(bytes4, 0, IntSize);
      return BitConverter.ToInt32(bytes4, 0);
    }
    
    private bool GetDataRecords(FileStream fs)
    {
      var recCount = GetDataRecordCount(fs);
      return GetDataRecords(fs, recCount);
    }

    /// <summary>
    /// Example: ActualEndPos 1000, count 2, lengths 500 and 600 read at positions 16 and 20. The
    /// second entry gives 24+500+600 &gt; 1000, so it is clipped to 1000-500-24 = 476. The bodies
    /// then span 24–524 and 524–1000. Entries of zero or less still use their 4-byte slot but are
    /// not added, so Index values can have gaps.
    /// </summary>
    private bool GetDataRecords(FileStream fs, int recCount)
    {
      byte[] bytes4 = new byte[IntSize];
      long totalBytes = 0;
      bool truncated = false;
      try
      {
        /*--- Parse data records (SLM files have concatenated data records in file ---*/
        for (int i = 0; i < recCount && (fs.Position + totalBytes) < ActualEndPos; i++)
        {
          IDataRecordInfo rec = new DataRecordInfo(new SlmRecord()) {Index = i};
          fs.Read(bytes4, 0, IntSize); /* Get record length field */
          rec.Length = BitConverter.ToInt32(bytes4, 0);
          if (rec.Length > 0)
          {
            if ((fs.Position + totalBytes + rec.Length) > ActualEndPos)
            {
              rec.Length = (int)(ActualEndPos - totalBytes - fs.Position);
              truncated = true;
            }
            DataRecords.RecordList.Add(rec);
            totalBytes += rec.Length;
            if (rec.Length > MaxRecordLength) MaxRecordLength = rec.Length;
          }
        }
        
        // Bodies start right after the last length entry read.
        DataRecords.DataStart = fs.Position;
        foreach (var r in DataRecords.RecordList)
        {
          r.StartPos = fs.Position;
          // The second pass places records end to end; a record that would pass the end of the
          // file is ended at ActualEndPos, and any records after it are not given positions.
          if (fs.Position + r.Length <= ActualEndPos)
          {
            fs.Position += r.Length;
            r.EndPos = fs.Position;
          }
          else
          {
            fs.Position = ActualEndPos;
            r.EndPos = fs.Position;
            truncated = true;
            break;
          }
        }
      }
      catch (Exception e)
      {
        e.ToFullExceptionString(); // Log exception and rethrow
        // The exception is rethrown after logging, so TranslateFile's handlers set the reply.
        throw;
      }
      
      return truncated;
    }

    /// <summary>
    /// Leaves the stream 12 bytes in, where GetDataRecordCount expects the record count; the
    /// version must be 1.
    /// </summary>
    private bool ValidateFileHeader(FileStream fs)
    {
      ActualEndPos = fs.Length;
      fs.Seek(0, SeekOrigin.Begin);
      var bytes4 = new byte[IntSize*3];
      fs.Read(bytes4, 0, bytes4.Length);
      var offset = 0;
      var tag    = BitConverter.ToInt32(bytes4, offset);
      offset    += IntSize;
      var id     = BitConverter.ToInt32(bytes4, offset);
      offset    += IntSize;
      var vers   = BitConverter.ToInt32(bytes4, offset);
      return (((int) srmdatatype_e.SRMDATATYPE_Default == tag)
         && ((int) DeviceId.FireFly == id)
         && ((int) 1 == vers));
    }
    #endregion
  }
}
