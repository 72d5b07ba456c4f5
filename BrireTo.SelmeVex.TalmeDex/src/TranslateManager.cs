/*
 * Wraps the SDK translators that turn SLM, HVM100 and HVM200 instrument files into record lists,
 * and passes records to the matching spreadsheet exporter. Each translation method accepts only
 * certain ServiceResponse values and otherwise throws an Exception carrying the reply message.
 * Both export methods pass the static saxLock, shared by every instance, and forward this
 * manager's progress events to the exporters. The tab name given at construction prefixes HVM200
 * progress messages and is passed to the SLM and HVM exporters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Collections;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Services;


namespace BrireTo.SelmeVex.TalmeDex
{
    public class TranslateManager
    {
        /// <summary>
        /// Forwarded to survey-mode SLM exporters in SlmExportToXlsx.
        /// </summary>
        public event SlmExportXlsx.ProgressBarHandler TransMgrProgressEvent;
        /// <summary>
        /// Raised by trans_ProgressReporter during HVM200 translation and forwarded to HVM
        /// exporters.
        /// </summary>
        public event HvmExportXlsx.ProgressBarHandler HvmTransMgrProgressEvent;
        /// <summary>
        /// Time of the previous progress report. It is null until the first report and persists
        /// across translations made by this instance.
        /// </summary>
        private DateTime? lastUpdate;


        // Properties ///////////////////////////////////////////////////////////////
        public static object saxLock = new object();

        /// <summary>
        /// Starts empty; none of the methods shown here fill it.
        /// </summary>
        public BindingList<SlmRecord> DataRecords { get; set; }

        // Constructors /////////////////////////////////////////////////////////////
        public TranslateManager() :
            this(string.Empty)
        {
        }

        string _tabName = string.Empty;
        public TranslateManager(string tabName)
        {
            DataRecords = new BindingList<SlmRecord>();
            _tabName = tabName;
        }

        /// <summary>
        /// Accepts OK, FileWarning, FileDeciveMissing and FilePaused replies. Each record gets the
        /// full path in MetaRec.FileName and the bare file name in LdbinFileName.
        /// </summary>
        public Tuple<ServiceReply, IList<SlmRecord>> TranslateSlmBinaryData(string fileName)
        {
            IList<SlmRecord> list = new List<SlmRecord>();
            SlmTranslator trans = new SlmTranslator();
            var result = trans.TranslateFileComplete(fileName);
            ServiceReply reply = result.Item1;
            switch (reply.Response)
            {
                case ServiceResponse.OK:
                case ServiceResponse.FileWarning:
                case ServiceResponse.FileDeciveMissing:
                case ServiceResponse.FilePaused:
                    foreach (IDataRecordInfo r in result.Item2.RecordList)
                    {
                        var rec = r.Record as SlmRecord;
                        rec.MetaRec.FileName = fileName;
                        rec.LdbinFileName = Path.GetFileName(fileName);
                        list.Add(rec);
                    }
                    break;
                default:
                    throw new Exception(reply.Message + ": " + reply.Response.ToString());
            }
            return new Tuple<ServiceReply, IList<SlmRecord>>(reply, list);
        }

        /// <summary>
        /// Returns the translator's reply and file info as they are, with no status check and no
        /// file names stamped on the records.
        /// </summary>
        public Tuple<ServiceReply, IDataFileInfo> TranslateSlmBinaryDataWcf(string fileName)
        {
            SlmTranslator trans = new SlmTranslator();
            return trans.TranslateFileComplete(fileName);
        }

        // This method is used to bypass a Microsoft WCF deserialization issue (do not inherit from BindingList<T>)
        public IList<SlmRecord> TranslateLegacySlmdl(string fileName)
        {
            IList<SlmRecord> list = new List<SlmRecord>();
            bool bIsLdbinFile = false;

            // The using block closes the stream before any redirect, so TranslateSlmBinaryData can
            // open the same file again.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                MfcArchive ar = new MfcArchive(stream, ArchiveOp.LOAD);

                int iFileHead = 0;
                int iFileID = 0;
                int count = 0;
                ar.Read(ref iFileHead);
                ar.Read(ref iFileID);
                ar.Read(ref count);


                // A header with these two values and a count of 1 sends the file to the binary
                // translator. Any other header is read as count serialized records, so a count of
                // 0 gives an empty list.
                if (19524 == iFileHead && 4344142 == iFileID && 1 == count)
                {
                    // Looks like a binary file, so handle by redirecting
                    bIsLdbinFile = true;
                }
                else
                {
                    // Looks like serialized C# is O.K.
                    for (int i = 0; i < count; i++)
                    {
                        SlmRecord rec = new SlmRecord();
                        rec.Serialize(ar);
                        // Records are added in the order they are read from the archive, and no
                        // file name is stamped on this path.
                        list.Add(rec);
                    }
                }
            }
            if (bIsLdbinFile)
            {
                list = TranslateSlmBinaryData(fileName).Item2;
            }
            return list;
        }

        // Returns pair: Item1 is the records (NOT null, but count may be zero), Item2 is the result message (may be empty)
        public Tuple<IList<HvmRecord>, string> TranslateHvm100BinaryData(string fileName, bool autoMerge = false)
        {
            IList<HvmRecord> list = new List<HvmRecord>();
            Hvm100Translator trans = new Hvm100Translator();
            var result = trans.TranslateFileComplete(fileName, autoMerge);
            // Only an OK reply is accepted here; any other response throws with the message and
            // the response name.
            if (ServiceResponse.OK == result.Item1.Response)
            {
                foreach (IDataRecordInfo r in result.Item2.RecordList)
                {
                    var rec = r.Record as HvmRecord;
                    list.Add(rec);
                }
            }
            else
            {
                throw new Exception(result.Item1.Message + ": " + result.Item1.Response.ToString());
            }
            // With autoMerge, the message is cut to the text after the MergeResult marker: 'Done
            // MergeResult: 2 files' becomes '2 files'. Empty pieces are dropped, so a message that
            // starts with the marker or lacks it leaves fewer than two parts, and the message
            // becomes empty.
            if (autoMerge)
            {
                string[] del = { "MergeResult: " };
                var parts = result.Item1.Message.Split(del, StringSplitOptions.RemoveEmptyEntries);
                result.Item1.Message = string.Empty;
                if (parts.Length > 1)
                {
                    result.Item1.Message = parts[1];
                }
            }
            return new Tuple<IList<HvmRecord>, string>(list, result.Item1.Message);
        }

        // Imports any version HVM200 files and prioritizes showing user results over reporting errors
        public IList<HvmRecord> TranslateHvm200BinaryData(string fileName)
        {
            IList<HvmRecord> list = new List<HvmRecord>();
            Hvm200Translator trans = new Hvm200Translator();
            // Progress percentages from the translator go through trans_ProgressReporter to
            // HvmTransMgrProgressEvent.
            trans.OnTranslateProgress += (sender, e) => trans_ProgressReporter(e.Percent);
            var result = trans.TranslateFileComplete(fileName, false);
            // Both OK and Warning replies yield records; anything else throws with the message
            // alone.
            if (ServiceResponse.OK == result.Item1.Response || ServiceResponse.Warning == result.Item1.Response)
            {
                foreach (IDataRecordInfo r in result.Item2.RecordList)
                {
                    var rec = r.Record as HvmRecord;
                    list.Add(rec);
                }
            }
            else
            {
                throw new Exception(result.Item1.Message);
            }
            return list;
        }

        /// <summary>
        /// Raises HvmTransMgrProgressEvent with 'tab:Translating:spin:percent'. spin is 3.0 on the
        /// first call, then 3 plus the milliseconds component of the time since the last call. For
        /// example, 1.25 s elapsed gives Milliseconds 250 and a spin of 3.25, so spin stays between
        /// 3.0 and 3.999.
        /// </summary>
        void trans_ProgressReporter(int obj)
        {
            var currTime = DateTime.Now;
            double spin = 3.0;
            if(lastUpdate.HasValue)
            {
                spin = (currTime - lastUpdate.Value).Milliseconds / 1000.0 + 3.0;
            }
            // Copying the event to a local before the null check means a handler removed between
            // the check and the call cannot cause a null invocation.
            var handler = HvmTransMgrProgressEvent;
            if (null != handler)
            {
                handler.Invoke(null, string.Format("{0}:Translating:{1}:{2}", _tabName, spin, obj));
            }
            lastUpdate = currTime;
        }

        // Returns file info object, modifies status accordingly
        public Tuple<string, IList<SlmRecord>> ExtractSlmBinaryDataProperties(string fileName)
        {
            IList<SlmRecord> list = new List<SlmRecord>();
            SlmTranslator trans = new SlmTranslator();
            var result = trans.TranslateFileComplete(fileName);
            // Unlike TranslateSlmBinaryData, this method does not accept a FileDeciveMissing reply
            // and throws for it.
            if (ServiceResponse.OK == result.Item1.Response ||
                ServiceResponse.FileWarning == result.Item1.Response ||
                ServiceResponse.FilePaused == result.Item1.Response)
            {
                foreach (IDataRecordInfo r in result.Item2.RecordList)
                {
                    var rec = r.Record as SlmRecord;
                    list.Add(rec);
                }
            }
            else
            {
                throw new Exception(result.Item1.Message + ": " + result.Item1.Response.ToString());
            }
            // Just return file status in the string prop
            return new Tuple<string, IList<SlmRecord>>(result.Item1.Response.ToString(), list);
        }

        /// <summary>
        /// Chooses the exporter from the record's mode. Only Survey mode gets the progress event;
        /// unlisted modes fall back to an SLM exporter without it.
        /// </summary>
        public string SlmExportToXlsx(SlmRecord rec, XlxsOutputStyle outStyle = XlxsOutputStyle.OfV3)
        {
            IBaseExport exporter = null;

            switch(rec.Mode)
            {
                case InstrumentMode.Survey:
                    // The += below copies the handler list as it is at that moment, so handlers
                    // added to TransMgrProgressEvent later don't reach this exporter; a null list
                    // adds nothing.
                    exporter = new SlmExportXlsx(_tabName);
                    ((SlmExportXlsx)exporter).ProgressEvent += TransMgrProgressEvent;
                    break;
                case InstrumentMode.Rt60:
                    exporter = new Rt60ExportXlsx();
                    break;
                case InstrumentMode.FFT:
                    exporter = new FftExportXlsx();
                    break;
                default:
                    exporter = new SlmExportXlsx(_tabName);
                    break;
            }

            // Every export passes the same static saxLock, which all TranslateManager instances
            // share.
            return exporter.CreateWorkbook(rec, saxLock);
        }

        public string HvmExportToXlsx(HvmRecord rec, XlxsOutputStyle outStyle = XlxsOutputStyle.OfV3)
        {
            // Always uses the HVM exporter with this manager's tab name and forwards the HVM
            // progress event.
            HvmExportXlsx exporter = new HvmExportXlsx(_tabName);
            exporter.ProgressEvent += this.HvmTransMgrProgressEvent;
            return exporter.CreateWorkbook(rec, saxLock);
        }


    }
}
