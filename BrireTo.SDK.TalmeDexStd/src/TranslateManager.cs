/*
 * Translates data files of several formats into ILDRecord lists by dispatching on TranslateType to
 * a format-specific translator. Each private routine creates a fresh translator, passes it the
 * file name, filters its result records down to the matching record class, and wraps them with the
 * translator's ServiceReply. The Hvm and Spartan routines forward the translator's progress events
 * through RaiseTranslateProgressEvent, which may prefix the tab name passed to the constructor.
 * The 32-bit limit flag from the constructor is handed to every SlmTranslator this class creates
 * for the regular Slm routes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TalmeDexStd.Interface;
using BrireTo.SDK.TelvoTec;
using BrireTo.SDK.TelvoTec.Interface;

namespace BrireTo.SDK.TalmeDexStd

{
    public class TranslateManager : ITranslateManager

    {
        #region fields

        /// <summary>
        /// Passed to each SlmTranslator created by the private Slm routine; set once in the
        /// constructor.
        /// </summary>
        private bool _limitFor32Bit;

        #endregion fields

        #region	Events

        public event EventHandler<ProgressEventArgs> OnTranslateProgress;

        protected virtual void RaiseTranslateProgressEvent(
            Object sender
            , ProgressEventArgs e)

        {
            // Only Hvm translator messages that begin with a colon get the tab name prepended, so
            // with tab name "Site A" the message ": 50%" becomes "Site A: 50%". Messages from
            // other senders, or with no leading colon, pass through unchanged.
            if (sender is IHvmTranslator
                && e.Message.StartsWith(":"))

            {
                e.Message = _tabName + e.Message;
            }

            OnTranslateProgress?.Invoke(sender, e);
        }
        #endregion	Events

        #region constructors
        /// <summary>
        /// Chains to the main constructor with an empty tab name, so Hvm progress messages keep
        /// their original text.
        /// </summary>
        public TranslateManager(bool limitMeasHist = true)
            : this(string.Empty, limitMeasHist)
        {
        }

        private string _tabName = string.Empty;

        public TranslateManager(
            string tabName,
            bool limitMeasHist = true)

        {
            _tabName = tabName;
            _limitFor32Bit = limitMeasHist;
        }

        #endregion constructors

        #region	methods

        /// <summary>
        /// Returns null when the type has no case in the switch. Each flag reaches only the
        /// routines that accept it: autoMerge goes to the Hvm routines, overallOnly to Slm, Hvm200
        /// and Spartan, and getOptionsFromUser to Slm alone.
        /// </summary>
        public Tuple<ServiceReply, IList<ILDRecord>> TranslateBinaryData(
            TranslateType type,
            string fileName,
            bool propsOnly = false,
            bool autoMerge = false,
            bool overallOnly = false,
            bool getOptionsFromUser = false)
        {
            Tuple<ServiceReply, IList<ILDRecord>> ret = null;
            switch (type)
            {
                case TranslateType.Slm:
                    ret = TranslateSlmBinaryData(fileName, propsOnly, overallOnly, getOptionsFromUser);
                    break;
                case TranslateType.SlmXdr:
                    ret = TranslateLegacySlmdl(fileName, propsOnly);
                    break;
                case TranslateType.Hvm100:
                    ret = TranslateHvm100BinaryData(fileName, autoMerge);
                    break;
                case TranslateType.Hvm200:
                    ret = TranslateHvm200BinaryData(fileName, autoMerge, overallOnly);
                    break;
                case TranslateType.Spartan:
                    ret = TranslateSpartanBinaryData(fileName, overallOnly);
                    break;
                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Runs the property-only path for Slm and SlmXdr. For every other type the result is null.
        /// </summary>
        public Tuple<ServiceReply, IList<ILDRecord>> ExtractProperties(
            TranslateType type,
            string fileName)
        {
            Tuple<ServiceReply, IList<ILDRecord>> ret = null;
            switch (type)
            {
                case TranslateType.Slm:
                    ret = TranslateSlmBinaryData(fileName, true);
                    break;
                case TranslateType.SlmXdr:
                    ret = TranslateLegacySlmdl(fileName, true);
                    break;
                case TranslateType.Hvm100:
                    break;
                case TranslateType.Hvm200:
                    break;
                default:
                    break;
            }

            return ret;
        }

        public Tuple<ServiceReply, IList<ILDRecord>> TranslateSlmBinaryData(string fileName)

        {
            return TranslateSlmBinaryData(fileName, false, false);
        }

        /// <summary>
        /// propsOnly picks the lighter extraction call over the full translation. The record list
        /// is filled for Success, Information, Warning and Error replies. Any other response
        /// returns the reply with an empty list.
        /// </summary>
        private Tuple<ServiceReply, IList<ILDRecord>> TranslateSlmBinaryData(string fileName, bool propsOnly, bool overallOnly = false, bool getOptionsFromUser = false)

        {
            IList<ILDRecord> recLst = new List<ILDRecord>();
            ISlmTranslator translator = new SlmTranslator(_limitFor32Bit);

            Tuple<ServiceReply, IDataFileInfo> results = propsOnly
                ? translator.TranslateFileExtractProperties(fileName)
                : translator.TranslateFileComplete(fileName, false, overallOnly, getOptionsFromUser);

            ServiceReply reply = results.Item1;
            switch (reply.Response)
            {
                case ServiceResponse.Success:
                case ServiceResponse.Information:
                case ServiceResponse.Warning:
                case ServiceResponse.Error:
                    foreach (IDataRecordInfo recInfo in results.Item2.RecordList)
                    {
                        SlmRecord rec = recInfo.Record as SlmRecord;
                        if (rec != null)
                        {
                            // Records without a path inherit the input file name. The resulting
                            // path then feeds the metadata file name and the bare file name, for
                            // example "C:\data\run1.x" gives "run1.x".
                            rec.FilePath = string.IsNullOrEmpty(rec.FilePath)
                                ? fileName
                                : rec.FilePath;
                            rec.MetaRec.FileName = rec.FilePath;
                            rec.LdbinFileName = Path.GetFileName(rec.FilePath);
                            recLst.Add(rec);
                        }
                    }
                    break;
                default:
                    break;
            }

            return new Tuple<ServiceReply, IList<ILDRecord>>(reply, recLst);
        }


        public Tuple<ServiceReply, IDataFileInfo> TranslateSlmBinaryDataWcf(string fileName)

        {
            // Unlike the private Slm routine, this one always passes true for the 32-bit limit and
            // returns the translator's raw file info, not a record list.
            ISlmTranslator translator = new SlmTranslator(true);
            return translator.TranslateFileComplete(fileName);
        }

        /// <summary>
        /// Reads three Int32 header values through an MFC-style archive. When they match the fixed
        /// values checked below and the count is one, the file is treated as a binary Slm file.
        /// Otherwise the third value is used as a record count and that many SlmRecords are
        /// deserialized in sequence.
        /// </summary>
        private Tuple<ServiceReply, IList<ILDRecord>> TranslateLegacySlmdl(string fileName, bool propsOnly = false)
        {
            Tuple<ServiceReply, IList<ILDRecord>> ret = null;
            IList<ILDRecord> recLst = new List<ILDRecord>();
            bool isBinaryFile = false;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                Int32 head = 0, mkr = 0, cnt = 0;

                MfcArchive ar = new MfcArchive(fs, ArchiveOp.Load);
                ar.Read(ref head);
                ar.Read(ref mkr);
                ar.Read(ref cnt);

                if (head == 19524
                    && mkr == 4344142
                    && cnt == 1)
                {
                    isBinaryFile = true;
                }
                else
                {
                    // With a count of zero or less the loop is skipped, and the result is a
                    // Success reply with an empty list.
                    for (int i = 0; i < cnt; i++)
                    {
                        SlmRecord r = new SlmRecord();

                        r.Serialize(ar);
                        recLst.Add(r);
                    }

                    ret = new Tuple<ServiceReply, IList<ILDRecord>>(new ServiceReply { Response = ServiceResponse.Success }, recLst);
                }
            }

            // The binary path runs only after the using block has closed the stream, so the Slm
            // translator reads the file by name on its own.
            if (isBinaryFile)
            {
                ret = TranslateSlmBinaryData(fileName, propsOnly);
            }

            return ret;
        }

        /// <summary>
        /// The handler is attached before translation so that progress raised during the call
        /// reaches OnTranslateProgress. Any non-Success reply throws an exception built from the
        /// reply's message and response instead of returning.
        /// </summary>
        private Tuple<ServiceReply, IList<ILDRecord>> TranslateHvm100BinaryData(string fileName, bool autoMerge = false)

        {
            IList<ILDRecord> recLst = new List<ILDRecord>();
            IHvmTranslator translator = new Hvm100Translator();
            translator.OnTranslateProgress += RaiseTranslateProgressEvent;
            Tuple<ServiceReply, IDataFileInfo> results = translator.TranslateFileComplete(fileName, autoMerge);
            ServiceReply reply = results.Item1;
            if (reply.Response == ServiceResponse.Success)
            {
                foreach (IDataRecordInfo recInfo in results.Item2.RecordList)
                {
                    HvmRecord rec = recInfo.Record as HvmRecord;
                    if (rec != null)
                    {
                        recLst.Add(rec);
                    }
                }
            }
            else
            {
                throw new Exception($"{reply.Message}: {reply.Response}");
            }

            // With autoMerge, the message is cut down to the text after "MergeResult: ". For
            // example, "Done MergeResult: 3 merged" splits into ["Done ", "3 merged"] and becomes
            // "3 merged". If the marker is missing, the split has one part and the message is
            // cleared.
            if (autoMerge)
            {
                string[] splitChars = new[] { "MergeResult: " };
                string[] split = reply.Message.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
                reply.Message = string.Empty;

                if (split.Length > 1)
                {
                    reply.Message = split[1];
                }
            }

            translator.OnTranslateProgress -= RaiseTranslateProgressEvent;
            return new Tuple<ServiceReply, IList<ILDRecord>>(reply, recLst);
        }

        public static Object saxLock = new Object();

        /// <summary>
        /// Unlike Hvm100, the records are collected whatever response the reply carries, and the
        /// reply is returned as is. overallOnly switches to the overall-only translation call.
        /// </summary>
        private Tuple<ServiceReply, IList<ILDRecord>> TranslateHvm200BinaryData(string fileName, bool autoMerge = false, bool overallOnly = false)

        {
            IList<ILDRecord> recLst = new List<ILDRecord>();
            IHvmTranslator translator = new Hvm200Translator();

            translator.OnTranslateProgress += RaiseTranslateProgressEvent;

            Tuple<ServiceReply, IDataFileInfo> results =
                overallOnly
                    ? translator.TranslateOverallComplete(fileName)
                    : translator.TranslateFileComplete(fileName);

            foreach (IDataRecordInfo recInfo in results.Item2.RecordList)
            {
                HvmRecord rec = recInfo.Record as HvmRecord;
                if (rec != null)
                {
                    ((LDRecordBase)rec).FilePath = fileName;
                    recLst.Add(rec);
                }
            }

            translator.OnTranslateProgress -= RaiseTranslateProgressEvent;
            return new Tuple<ServiceReply, IList<ILDRecord>>(results.Item1, recLst);
        }

        private Tuple<ServiceReply, IList<ILDRecord>> TranslateSpartanBinaryData(
            string fileName,
            bool overallOnly = false)

        {
            IList<ILDRecord> recLst = new List<ILDRecord>();
            ISpartanTranslator translator = new SpartanTranslator();

            translator.OnTranslateProgress += RaiseTranslateProgressEvent;

            Tuple<ServiceReply, IDataFileInfo> results;

            // The two branches differ only in the block selection, headers only versus all blocks.
            // Both pass the same shot number and byte offset.
            if (overallOnly)
            {
                results = translator.TranslateFileComplete(
                    fileName,
                    SpartanFileBlock.FileAndOverallHeaders,
                    shotNumber: 0,
                    offsetFileBytes: 1);
            }
            else
            {
                results = translator.TranslateFileComplete(
                    fileName,
                    SpartanFileBlock.All,
                    shotNumber: 0,
                    offsetFileBytes: 1);
            }

            foreach (IDataRecordInfo recInfo in results.Item2.RecordList)
            {
                //set the file/path in the record
                recInfo.Record.FilePath = fileName;

                SpartanRecord rec = recInfo.Record as SpartanRecord;
                if (rec != null)
                {
                    // Stores the bare file name, without its directory, on the record.
                    rec.LocalDataFileName = Path.GetFileName(fileName);
                    recLst.Add(rec);
                }
            }

            translator.OnTranslateProgress -= RaiseTranslateProgressEvent;
            return new Tuple<ServiceReply, IList<ILDRecord>>(results.Item1, recLst);
        }



        /// <summary>
        /// Only flips the disposed flag once, and releases nothing. The disposing argument is not
        /// read.
        /// </summary>
        protected virtual void Dispose(bool disposing)

        {
            if (!_isDisposed)

            {
                _isDisposed = true;
            }
        }

        private bool _isDisposed;

        public void Dispose()

        {
            Dispose(true);
        }

        #endregion

    }
}
