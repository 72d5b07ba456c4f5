using System;
using System.IO;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.TelvoTec.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.TelvoTec.Base
{
    /// <summary>
    /// Base for the instrument file translators; subclasses supply TranslateFileComplete and may
    /// override metadata and dispose handling.
    /// </summary>
    public abstract class TranslatorBase : ILDTranslator
    {
        private bool _isDisposed;
        public abstract Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName);
        public event EventHandler<ProgressEventArgs> OnTranslateProgress;

        /// <summary>
        /// All arguments are optional so callers can report just a message or just a percentage;
        /// nothing is raised when no handler is attached.
        /// </summary>
        protected virtual void RaiseTranslateProgressEvent(string msg = null, int percent = 0, int count = 0, int total = 0)
        {
            OnTranslateProgress?.Invoke(this, new ProgressEventArgs(msg, percent, count, total));
        }

        /// <summary>
        /// Retrieve additional metadata such as user, job description, etc., from a 'metadata' file if one
        /// exists and update the settings in the current record. The metadata file tied to the translated
        /// date file will then be removed.
        /// </summary>
        /// <param name="record">ILDRecord of translated data file</param>
        /// <param name="filename">String name of the data file being translated</param>
        public virtual GeneralInfo ReadMetaData(ILDRecord record, string filename)
        {
            // Keeps the sidecar file in place; use the three-argument overload to have it deleted
            // after reading.
            return ReadMetaData(record, filename, false);
        }

        /// <summary>
        /// Base translators keep no metadata of their own, so this reports that nothing was
        /// cleared.
        /// </summary>
        public virtual bool ClearExistingMetadata(string filePath)
        {
            return false;
        }

        /// <summary>
        /// Retrieve additional metadata such as user, job description, etc., from a 'metadata' file if one
        /// exists and update the settings in the current record. The metadata file tied to the translated
        /// date file will then be removed,
        /// </summary>
        /// <param name="record">ILDRecord of translated data file</param>
        /// <param name="filename">String name of the data file being translated</param>
        /// <param name="deleteMetaFile">If true then the meta file will be removed after reading in info</param>
        public virtual GeneralInfo ReadMetaData(ILDRecord record, string filename, bool deleteMetaFile)
        {
            // Stays null when there is no sidecar file or reading it fails, so callers must handle
            // a null result.
            GeneralInfo generalInfo = null;

            // The sidecar sits beside the data file with the same base name, e.g. "run01.ld7"
            // pairs with "run01.meta".
            string metaFileName = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".meta");
            // Any failure to read or parse the sidecar is swallowed, leaving the record only
            // partly updated, and it is never deleted in that case.
            try
            {
                if (File.Exists(metaFileName))
                {
                    var metaJson = JObject.Parse(File.ReadAllText(metaFileName));

                    // Missing keys become empty strings, so the sidecar overwrites these fields
                    // even when it leaves them out.
                    record.Model = (string)metaJson?["Model"] ?? string.Empty;
                    record.SerialNumber = (string)metaJson?["SerialNumber"] ?? string.Empty;

                    var fw = (string)metaJson?["FirmwareVersion"] ?? string.Empty;
                    // The firmware version is kept only if it parses as a float under the current
                    // culture, and it is stored in its reformatted form; otherwise the record
                    // keeps its existing value.
                    if (float.TryParse(fw, out var fcv))
                        record.FwVersion = fcv.ToString();

                    record.User = (string)metaJson?["User"] ?? string.Empty;
                    record.Location = (string)metaJson?["Location"] ?? string.Empty;
                    record.JobDescription = (string)metaJson?["JobDescription"] ?? string.Empty;
                    // The note pulled off the translation becomes the beginning of the one we're creating
                    record.Note += (string)metaJson?["Note"] ?? string.Empty;

                    generalInfo = new GeneralInfo() { User = record.User ?? string.Empty, Location = record.Location ?? string.Empty, JobDescription = record.JobDescription ?? string.Empty, Note = record.Note ?? string.Empty };

                    if (deleteMetaFile)
                    {
                        try
                        {
                            // A failed delete is ignored so the metadata already read is still
                            // returned.
                            File.Delete(metaFileName);
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) {}

            return generalInfo;
        }

        public static FileStream OpenFile(string fileName)
        {
            FileStream fs = null;
            try
            {
                // Read-write access is tried first; share mode ReadWrite lets other handles stay
                // open on the same file.
                fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            catch (UnauthorizedAccessException)
            {
                // Only an access denial falls back to read-only; a missing file or other errors
                // still throw to the caller.
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }

            return fs;
        }

        public static ExportFileType GetExportFileType(string fileToTranslate)
        {
            // Unknown extensions, including ".raw", fall back to BIN_BLOCK rather than an invalid
            // value.
            ExportFileType exportType = ExportFileType.BIN_BLOCK;

            // Extension matching ignores case; a path with no extension lands in the default
            // branch.
            switch (Path.GetExtension(fileToTranslate).ToLower())
            {
                case ".slmdl":
                    exportType = ExportFileType.OUTDBA_HIGH_RES_AUDIO;
                    break;
                case ".ldbin":
                    exportType = ExportFileType.BIN_BLOCK;
                    break;
                case ".xlsx":
                    exportType = ExportFileType.XL_SPREADSHEET;
                    break;
                case ".hvm2":
                    exportType = ExportFileType.HVM2_MERGED;
                    break;
                case ".hvm1":
                    exportType = ExportFileType.HVM1_MERGED;
                    break;
                case ".ld7":
                    exportType = ExportFileType.LD7_MERGED;
                    break;
                default:
                    break;
            }

            return exportType;
        }

        public static TranslateType GetTranslateFileType(string fileToTranslate)
        {
            // Unlike the export type, an unrecognised extension here yields NotValid.
            TranslateType inTranslateType = TranslateType.LdBin;

            switch (Path.GetExtension(fileToTranslate).ToLower())
            {
                case ".slmdl":
                    inTranslateType = TranslateType.SlmOld;
                    break;
                case ".ldbin":
                    inTranslateType = TranslateType.LdBin;
                    break;
                case ".hvm2":
                    inTranslateType = TranslateType.Hvm2;
                    break;
                case ".hvm1":
                    inTranslateType = TranslateType.Hvm1;
                    break;
                case ".ld7":
                    inTranslateType = TranslateType.Ld7;
                    break;
                case ".raw":
                    inTranslateType = TranslateType.RawHvm;
                    break;
                default:
                    inTranslateType = TranslateType.NotValid;
                    break;
            }

            return inTranslateType;
        }

        /// <summary>
        /// Only sets the disposed flag; overrides release their own resources and should call this
        /// base.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
            }
        }

        #region IDisposable Support
        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }   // class TranslatorBase
} // end namespace
