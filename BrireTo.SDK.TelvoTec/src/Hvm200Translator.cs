/*
 * Converts a three-axis measurement data file in JSON into an HvmRecord and returns the outcome as
 * a ServiceReply paired with an IDataFileInfo. In the full path, the text before the line starting
 * "TimeHistory": is parsed as one object and passed to the header, column-layout,
 * measurement-properties and cal-check readers. The time-history rows are then read in blocks of
 * up to TH_BLOCK_SIZE lines, and each block is wrapped in its own small JSON object and turned
 * into interval samples. The text after the row array's closing "]," line is parsed as the footer
 * holding notes, edit bands and summary. Every reader fills the same HvmRecord and returns a bool,
 * and order matters: the summary takes Duration from the header's start time and can fall back on
 * the samples gathered from the blocks. A second entry point reads only the header, measurement
 * properties and summary, and skips the time history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SDK.TelvoTec.Interface;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.TelvoTec
{
    // ============================================
    public partial class Hvm200Translator : HvmTranslator
    {
        #region Private members
        /// <summary>
        /// Maximum number of time-history text lines joined into one JSON block before parsing,
        /// which bounds the size of each parse. A file with 2500 row lines is parsed as blocks of
        /// 1000, 1000 and 500 rows.
        /// </summary>
        private const int TH_BLOCK_SIZE = 1000;
        private const int MIN_VALID_LINE_LENGTH = 30;
        /// <summary>
        /// Used in two ways: as the reply message when the file ends inside the time history, and
        /// as text appended to rec.Note once for every block that fails to parse.
        /// </summary>
        private const string TH_INVALID_NOTE = "THIS FILE HAS MISSING OR INVALID TIME HISTORY DATA!!";

        /// <summary>
        /// Time of the previous progress event. It is null until the first event on this instance
        /// and feeds the remaining-time estimate.
        /// </summary>
        private DateTime? _lastUpdate;

        protected void RaiseTranslateProgressEvent(int percent = 0)
        {
            // The first call reports 3 as the remaining value. Later calls add the Milliseconds
            // component of the gap since the previous call, divided by 1000, to 3. A gap of 2.4 s
            // has a Milliseconds component of 400, which gives 3.4.
            DateTime now = DateTime.Now;
            double remaining = 3;
            if (_lastUpdate.HasValue == true)
            {
                // Arbitrary estimate of the remaining time
                remaining = ((now - _lastUpdate.Value).Milliseconds / 1000.0) + 3.0;
            }
            _lastUpdate = now;
            // The message uses the current culture for the remaining value. On a first call with
            // percent 25, the message is ":Translating:3:25".
            string message = String.Format(":Translating:{0}:{1}",remaining, percent);
            RaiseTranslateProgressEvent(message, percent);
        }
        #endregion

        // ------------------------------------------------
        /// <summary>
        /// Default constructor
        /// </summary>
        public Hvm200Translator()
        {
            //Empty constructor. Inherited constructors perform the tasks.
        }

        // ------------------------------------------------
        /// <summary>
        /// Complete translation of a Hvm200 data file.
        /// Converts the JSON data file to an HvmRecord object.
        /// </summary>
        /// <param name="fileName">Name of the JSON data file to translate</param>
        /// <returns>Tuple<ServiceReply,IDataFileInfo> containing information pertaining
        /// to the result of the translation.</returns>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName)
        {
            // Same as calling the two-argument overload with autoMerge false.
            return TranslateFileComplete(fileName, false);
        }

        // ------------------------------------------------
        /// <summary>
        /// Complete translation of a Hvm200 data file.
        /// Converts the JSON data file to an HvmRecord object.
        /// </summary>
        /// <param name="fileName">Name of the JSON data file to translate</param>
        /// <param name="autoMerge">Flag to perform the autoMerge function</param>
        /// <returns>Tuple<ServiceReply,IDataFileInfo> containing information pertaining
        /// to the result of the translation.</returns>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge)
        {
            // The reply starts as Initializing with an empty message. Later steps overwrite it
            // only in specific cases, and the final block decides Successful versus
            // FileFormatError from footerTranslated and whether a message has already been set.
            ServiceReply reply = new ServiceReply(ServiceResponse.Initializing, "");
            IDataFileInfo dataFileInfo = new DataFileInfo();
            bool success = true;
            // Becomes true only when the footer is parsed and the notes, edit bands and summary
            // readers all return true. This is the only route to a Successful reply.
            bool footerTranslated = false;
            // Set when the "]," line that closes the time-history array is read. It ends both
            // block loops so that the rest of the stream is left for the footer.
            bool footerFound = false;
            // Counts characters read without their line breaks. It is only used for the progress
            // percentage, so the figure is approximate.
            Int64 fileLocation = 0;

            // Check the file
            if (File.Exists(fileName) != true)
            {
                reply.Response = ServiceResponse.FileNotFound;
                reply.Message = String.Format("Error: TranslateFile input file [{0}] does not exist", fileName);
                // With success false the whole translation inside the try is skipped, so the
                // caller gets FileNotFound and an empty RecordList.
                success = false;
            }

            try
            {
                if (success)
                {
                    // NumberOfTimeSlots starts at zero because ProcessDataBlock adds each block's
                    // row count to it.
                    HvmRecord record = new HvmRecord { DeviceType = HvmType.Hvm200, FileName = Path.GetFileName(fileName), NumberOfTimeSlots = 0 };
                    // The record is wrapped here and read back later through recordInfo.Record.
                    // This same wrapper is what gets added to dataFileInfo.
                    IDataRecordInfo recordInfo = new DataRecordInfo(record);
                    ReadMetaData(record, fileName);

                    JObject jObject = null;

                    using (FileStream ioFile = OpenFile(fileName))
                    using (StreamReader sr = new StreamReader(ioFile))
                    {
                        string sub = "";
                        // Every line before the one starting with "TimeHistory": is joined into
                        // sub with no line breaks. If no such line exists, ReadLine returns null,
                        // StartsWith throws, and the outer catch reports FileFormatError.
                        string line = sr.ReadLine();
                        // Process the HEADER section
                        while ((line.StartsWith("\"TimeHistory\":")) == false)
                        {
                            sub += line;
                            line = sr.ReadLine();
                        }
                        // Header characters count toward the progress position.
                        fileLocation += sub.Length;
                        // The last character of the joined header is replaced by a closing brace
                        // so the header parses on its own. For example, {"A":{"b":1}, becomes
                        // {"A":{"b":1}}. An empty header makes Remove throw, which ends in the
                        // outer catch.
                        sub = sub.Remove(sub.Length - 1, 1) + "}";
                        sub = sub.Replace("}},  }}", "}}}"); // This replace is necessary to maintain 
                        //certain behaviors based on the older parser where a file with no connected TEDS
                        // sensors will, instead of including valid:0 for TEDS data, will have no "TEDS"
                        // element in the JSON at all.
                        try
                        {
                            jObject = JObject.Parse(sub);
                        }
                        catch(Exception e)
                        {
                            LogFileStd.WriteLog("JSON Parse Exception: " + e.Message +
                                "  Stack Trace: " + e.StackTrace);
                            // A header that does not parse is logged, and no record is added. The
                            // reply then becomes FileFormatError with "File contains invalid
                            // data." because no message was set.
                            success = false;
                        }

                        if (success)
                        {
                            // The as-cast gives null for a record that is not an HvmRecord, and in
                            // that case all processing is skipped.
                            HvmRecord rec = recordInfo.Record as HvmRecord;
                            if (rec != null)
                            {
                                // Only the header result gates the later steps; the column
                                // layout's return value is ignored. The layout is stored in
                                // H2Index.Layout before any time-history block is read.
                                success = ProcessHeaderSection((JObject)jObject["Header"], rec);
                                ProcessTHColumnLayout((JObject)jObject["TimeHistoryColumns"]);

                                if (success == true)
                                {
                                    // Measurement properties run only after a good header, and the
                                    // cal check only after both. Any false result skips the time
                                    // history and the footer.
                                    success = ProcessSetupSection((JObject)jObject["MeasurementProperties"], rec);
                                }

                                if (success == true)
                                {
                                    success = ProcessCalCheckSection((JObject)jObject["CalCheck"], rec);
                                }

                                if (success == true)
                                {
                                    // Process the Time History Section by block
                                    rec.HVMSampleData = new List<H1IntervalData>();

                                    // After the header loop the current line always starts with
                                    // "TimeHistory":, so line0 is that line. It opens every block
                                    // that follows.
                                    string line0 = line.StartsWith("\"TimeHistory\":") ? line : sr.ReadLine();
                                    // line is set to empty rather than null so both loops can
                                    // start. From here on, a null line means end of file.
                                    line = String.Empty;
                                    // Nothing assigns line_history, so it stays empty. It acts as
                                    // the prefix of the footer text.
                                    string line_history = String.Empty;

                                    int blockLines = 0;

                                    StringBuilder block = new StringBuilder();

                                    bool first = true;

                                    // One hundredth of the stream length, so fileLocation divided
                                    // by size gives a percentage. For a 2,000,000-byte file, size
                                    // is 20000, and 500,000 characters read gives 25.
                                    long size = sr.BaseStream.Length / 100;

                                    // The TimeHistory line counts once toward progress, although
                                    // it is repeated at the start of every block.
                                    fileLocation += line0.Length;

                                    // line_history is never assigned here, so it stays empty and
                                    // the loop ends on the closing marker, at the end of the file
                                    // (a null line) or on failure.
                                    while ((String.IsNullOrEmpty(line_history)) && (success) && footerFound == false && line != null)
                                    {
                                        // Each block is framed as "{" + line0 + rows + "]}", so it
                                        // parses as a standalone object with a TimeHistory array
                                        // for ProcessDataBlock.
                                        block.Clear();
                                        // Marks the first row of the current block. That row may
                                        // need its leading comma removed.
                                        bool TH_FirstLine = true;
                                        block.Append("{" + line0);

                                        blockLines = 0;
                                        // Reads until the block holds TH_BLOCK_SIZE lines, the
                                        // closing "]," is met, the stream ends, or success turns
                                        // false.
                                        while ((blockLines < TH_BLOCK_SIZE) && (String.IsNullOrEmpty(line_history)) && success && footerFound == false && line != null)
                                        {
                                            line = sr.ReadLine();
                                            if (line != null)
                                            {
                                                fileLocation += line.Length;
                                                // The "]," line is not appended. Everything after it
                                                // in the stream is treated as the footer.
                                                if (line.StartsWith("],"))
                                                {
                                                    footerFound = true;
                                                }
                                                else if (TH_FirstLine == true)
                                                {
                                                    if (first == true)
                                                    {
                                                        first = false;
                                                    }

                                                    // Only append on the first one if there is a comma before
                                                    // the opening bracket ("["). Saves on the whole-string-replace.
                                                    if (line[0] == ',')
                                                    {
                                                        // A leading comma on a block's first row would sit
                                                        // right after the opening bracket and break the
                                                        // parse, so it is dropped. For example, ",[1,2]"
                                                        // becomes "[1,2]".
                                                        block.Append(line.Substring(1));
                                                    }
                                                    else
                                                    {
                                                        block.Append(line);
                                                    }
                                                    TH_FirstLine = false;
                                                }
                                                else
                                                {
                                                    // Rows are joined with no separator, so the commas
                                                    // between rows must already be in the row lines
                                                    // themselves.
                                                    block.Append(line);
                                                }
                                                // Counts the rows appended to this block. A row
                                                // count that is an exact multiple of TH_BLOCK_SIZE
                                                // leaves a final block with no rows, which still
                                                // parses.
                                                blockLines++;
                                            }
                                            else
                                            {
                                                // The file ends inside the time history. The rows
                                                // read so far are kept and no footer is read.
                                                reply.Response = ServiceResponse.FileFormatError;
                                                // The message is now non-empty and the footer is
                                                // skipped, so the final reply stays FileFormatError
                                                // with this note even though the record and its rows
                                                // are kept.
                                                reply.Message = TH_INVALID_NOTE;
                                            }
                                        }
                                        // Closes both the array and the object. A block with no
                                        // rows becomes the TimeHistory line followed by "]}".
                                        block.Append("]}");
                                        // A plain text replace is enough here because row lines
                                        // hold numbers only; the footer uses a literal-aware
                                        // replace instead.
                                        block.Replace("inf", "-99.9");
                                        block.Replace("nan", "-99.9");
                                        try
                                        {
                                            jObject = JObject.Parse(block.ToString());
                                            // Process the block.
                                            success = ProcessDataBlock(jObject, rec);
                                            // fileLocation / size is truncated to an int. With
                                            // size 20000 and fileLocation 150,000, the event
                                            // reports 7.
                                            double percent = ((double)fileLocation / (double)size);
                                            RaiseTranslateProgressEvent((int)percent);
                                        }
                                        catch
                                        {
                                            // File has an error. Parser ignores the bad
                                            // block as well as (needed to be true) anything
                                            // that follows.
                                            if (rec.Note.Length > 0)
                                            {
                                                // Each failed block adds its own copy of
                                                // TH_INVALID_NOTE on a new line. success is left as
                                                // it was, so the outer loop goes on to the next
                                                // block.
                                                rec.Note = rec.Note + Environment.NewLine;
                                            }
                                            rec.Note = rec.Note + TH_INVALID_NOTE;
                                        }
                                    }
                                    if (success == true)
                                    {
                                        // The record is kept when the header, setup and cal-check
                                        // readers and the last processed block all returned true.
                                        // This does not depend on the footer.
                                        dataFileInfo.RecordList.Add(recordInfo);
                                    }
                                    // A file cut inside the time history has no footer to parse.
                                    if (success == true && line != null)
                                    {
                                        // The footer object is "{" followed by everything after
                                        // the "]," line. For example, "Summary":{...}} parses as
                                        // an object with a Summary member.
                                        block.Clear();
                                        block.Append("{" + line_history);
                                        block.Append(sr.ReadToEnd());

                                        // inf and nan are replaced outside string literals only,
                                        // so note and edit band text keeps words holding them.
                                        jObject = JObject.Parse(Regex.Replace(block.ToString(), @"""(?:[^""\\]|\\.)*""|inf|nan", m => m.Value[0] == '"' ? m.Value : "-99.9"));

                                        // Each reader call sits on the left of &&, so all three
                                        // always run. footerTranslated ends true only if every one
                                        // of them returns true.
                                        footerTranslated = true;

                                        // Notes may set the reply to Warning. The final check
                                        // keeps that Warning instead of turning it into
                                        // Successful.
                                        footerTranslated = ProcessNotesSection(jObject, rec, reply) && footerTranslated;

                                        footerTranslated = ProcessEditBandsSection(jObject, rec) && footerTranslated;

                                        footerTranslated = ProcessSummarySection((JObject)jObject["Summary"], rec, reply) && footerTranslated;
                                    }
                                }
                                // The record is marked read-only when the stream from OpenFile
                                // cannot be written.
                                rec.IsReadOnlyFile = ioFile.CanWrite ? false : true;
                            } // if rec != null
                        }
                    } // using FileStream ioFile

                    // if the parser failed to translate either the Header or the Footer sections,
                    // then the file is most-likely unrecoverable and we need to report it as
                    // such to the caller via the 'reply' object.
                    if (footerTranslated && reply.Response != ServiceResponse.Warning)
                    {
                        // Reached only when the footer was fully translated and no
                        // interrupted-measurement warning was raised.
                        reply.Response = ServiceResponse.Successful;
                        reply.Message = String.Format("Successfully translated file: [{0}].", fileName);
                    }
                    else if (String.Empty == reply.Message)
                    {
                        // A message already set by an earlier step, such as the truncated-history
                        // note, FileNotFound or the missing-summary text, is kept together with
                        // its response.
                        reply.Response = ServiceResponse.FileFormatError;
                        reply.Message = String.Format("File contains invalid data.");
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                // A direct out-of-memory exception discards any partial outcome and reports
                // InsufficientMemory. dataFileInfo may still hold the record if it was added
                // before the exception.
                reply.Response = ServiceResponse.InsufficientMemory;
                reply.Message = String.Format("An 'Out of Memory' error occurred during file translation. " +
                    "The file was not successfully translated.");
            }
            catch (Exception exc)
            {
                // Matches the exact message text only, so the same error with different wording
                // falls through to the later branches.
                if (exc.Message == "Invalid file size (record length exceeds filesize)")
                {
                    reply.Response = ServiceResponse.InvalidDataFile;
                    reply.Message = String.Format("{1} - [{0}]", fileName, exc.Message);
                }
                else if (exc.Message.Contains("OutOfMemoryException"))
                {
                    // Covers exceptions whose message mentions OutOfMemoryException, such as one
                    // wrapping it, and reports the same as a direct out-of-memory failure.
                    reply.Response = ServiceResponse.InsufficientMemory;
                    reply.Message = String.Format("An 'Out of Memory' error occurred during file translation. " +
                    "The file was not successfully translated.");
                }
                else
                {
                    // Any other exception, including the null line when no "TimeHistory": line
                    // exists, ends here.
                    reply.Response = ServiceResponse.FileFormatError;
                    reply.Message = String.Format("Failed to translate file [{0}]", fileName);
                }
            }

            // A tuple is always returned. Callers check reply.Response rather than relying on an
            // exception.
            var tuple = new Tuple<ServiceReply, IDataFileInfo>(reply, dataFileInfo);
            return tuple;
        }

        //-------------------------------------- 
        private static bool ProcessHeaderSection(JObject header, HvmRecord rec)
        {
            // Fills start time, identity fields, the general note and per-axis TEDS data from the
            // Header object. It returns false for a null header or any conversion failure, and
            // fields already assigned before the failure keep their values.
            bool success = false;

            try
            {
                if (header != null)
                {
                    DateTime epoch = LDConstants.Epoch; 
                    // StartDateTime holds seconds after LDConstants.Epoch. A missing key makes the
                    // cast throw, so the section returns false.
                    rec.MeasStartTime = epoch.AddSeconds((double)header["StartDateTime"]);
                    rec.Model = (string)header["UnitName"];
                    rec.FwVersion = (string)header["Version"];
                    // Each ?? keeps the value the record already had when the key is absent or
                    // null.
                    rec.FileName = (string)header["FileName"] ?? rec.FileName;
                    rec.SerialNumber = (string)header["SerialNum"];
                    rec.User = (string)header["User"] ?? rec.User;
                    rec.Location = (string)header["Location"] ?? rec.Location;
                    rec.JobDescription = (string)header["JobDescription"] ?? rec.JobDescription;
                    rec.Note = (string)header["GeneralNote"] ?? rec.Note;
                    // "||" in the note becomes a line break, so "a||b" becomes "a" and "b" on
                    // separate lines. A null note here throws and fails the header.
                    rec.Note = rec.Note.Replace("||", Environment.NewLine);
                    if (!String.IsNullOrEmpty(rec.Note))
                    {
                        rec.GeneralNoteHasData = true;
                    }

                    // A fresh TEDSData replaces any earlier one, so values from a previous read
                    // never carry over.
                    rec.TedsData = new TEDSData();
                    if (header["TEDS"] != null)
                    {
                        // When TEDS is present, all of X, Y and Z must be present with every
                        // field. A missing axis object throws and fails the whole header.
                        JObject teds = (JObject)header["TEDS"]["X"];
                        rec.TedsData.X_axis.Valid = (bool)teds["Valid"];
                        rec.TedsData.X_axis.Manufacturer = (string)teds["Manufacturer"];
                        rec.TedsData.X_axis.ModelNumber = (string)teds["ModelNumber"];
                        // VersionLetter is stored as a byte and turned into a one-character ASCII
                        // string, so 65 becomes "A".
                        rec.TedsData.X_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)teds["VersionLetter"] });
                        rec.TedsData.X_axis.VersionNumber = (int)teds["VersionNumber"];
                        rec.TedsData.X_axis.SerialNumber = (string)teds["SerialNumber"];
                        rec.TedsData.X_axis.Sensitivity = (double)teds["Sensitivity"];

                        teds = (JObject)header["TEDS"]["Y"];
                        rec.TedsData.Y_axis.Valid = (bool)teds["Valid"];
                        rec.TedsData.Y_axis.Manufacturer = (string)teds["Manufacturer"];
                        rec.TedsData.Y_axis.ModelNumber = (string)teds["ModelNumber"];
                        rec.TedsData.Y_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)teds["VersionLetter"] });
                        rec.TedsData.Y_axis.VersionNumber = (int)teds["VersionNumber"];
                        rec.TedsData.Y_axis.SerialNumber = (string)teds["SerialNumber"];
                        rec.TedsData.Y_axis.Sensitivity = (double)teds["Sensitivity"];

                        teds = (JObject)header["TEDS"]["Z"];
                        rec.TedsData.Z_axis.Valid = (bool)teds["Valid"];
                        rec.TedsData.Z_axis.Manufacturer = (string)teds["Manufacturer"];
                        rec.TedsData.Z_axis.ModelNumber = (string)teds["ModelNumber"];
                        rec.TedsData.Z_axis.VersionLetter = Encoding.ASCII.GetString(new byte[] { (byte)teds["VersionLetter"] });
                        rec.TedsData.Z_axis.VersionNumber = (int)teds["VersionNumber"];
                        rec.TedsData.Z_axis.SerialNumber = (string)teds["SerialNumber"];
                        rec.TedsData.Z_axis.Sensitivity = (double)teds["Sensitivity"];
                    }
                    else
                    {
                        // Files without a TEDS element mark all three axes invalid instead of
                        // failing. The text replacement in TranslateFileComplete depends on this.
                        rec.TedsData.X_axis.Valid = false;
                        rec.TedsData.Y_axis.Valid = false;
                        rec.TedsData.Z_axis.Valid = false;
                    }

                    success = true;
                }
            }
            catch (Exception e)
            {
                // Any exception leaves success false, and the formatted exception text is not used
                // further.
                e.ToFullExceptionString(Int32.MaxValue);
            }
            return success;
        }

        //--------------------------------------
        private static bool ProcessTHColumnLayout(JObject thColumns)
        {
            // Stores the column layout object in H2Index.Layout. A file without TimeHistoryColumns
            // leaves whatever value was there and returns false.
            bool success = false;

            if (thColumns != null)
            {
                H2Index.Layout = thColumns;
                success = true;
            }

            return success;
        }


        // ------------------------------------------------
        /// <summary>
        /// Overall translation of a Hvm200 data file.
        /// Only converts the Overall section.
        /// </summary>
        /// <param name="fileName">Name of the JSON data file to translate</param>
        /// <returns>Tuple<ServiceReply,IDataFileInfo> containing information pertaining
        /// to the result of the translation.</returns>
        public override Tuple<ServiceReply, IDataFileInfo> TranslateOverallComplete(string fileName)
        {
            // Reads only the header, measurement properties and summary, skipping the time
            // history, notes and edit bands. The record is added only when both the header and
            // setup readers succeed.
            bool success = true;
            ServiceReply reply = new ServiceReply(ServiceResponse.Initializing, "");
            IDataRecordInfo dataRecord = null;
            IDataFileInfo dataFile = new DataFileInfo();
            // This initial tuple is replaced just before returning.
            var tuple = Tuple.Create(reply, dataFile);

            try
            {
                if (File.Exists(fileName) != true)
                {
                    reply.Response = ServiceResponse.FileNotFound;
                    reply.Message = String.Format("Error: TranslateFile input file [{0}] does not exist", fileName);
                }
                else
                {
                    HvmRecord record = new HvmRecord { DeviceType = HvmType.Hvm200, FileName = Path.GetFileName(fileName), NumberOfTimeSlots = 0 };
                    dataRecord = new DataRecordInfo(record);
                    ReadMetaData(record, fileName);

                    using (FileStream ioFile = OpenFile(fileName))
                    {
                        // Only this path stores the full path given by the caller on the record.
                        record.FilePath = fileName;


                        // When doing overall only, we only need open and close the file once, but one or the other should
                        // always succeed.
                        try
                        {
                            // Any exception from finding or reading the header counts as failure
                            // without stopping the setup and summary reads.
                            success = ProcessHeaderSection(FindingFunctions.FindJObjectFromStart(ioFile, "Header"), record);
                        }
                        catch
                        {
                            success = false;
                        }
                        try
                        {
                            // The reader call sits on the left of &&, so setup runs even after a
                            // failed header, and success needs both.
                            success = ProcessSetupSection(FindingFunctions.FindJObjectFromStart(ioFile, "MeasurementProperties"), record) && success;
                        }
                        catch
                        {
                            success = false;
                        }

                        try
                        {
                            // Both the summary's return value and any exception are ignored. The
                            // summary reads MeasStartTime, which the header sets, to compute
                            // Duration.
                            ProcessSummarySection(FindingFunctions.FindJObjectFromEnd(ioFile, "Summary"), record, reply);
                        }
                        catch
                        {
                            // If an exception is thrown, we most likely have a file that we cannot overall
                            // Perhaps it's not complete (HV was left on when we stop the meter), perhaps it gave the "Out of sequence"
                            // glitch code. Either way, we still need to return it so we can check the file version, serial#, etc.
                            // We just can't get an Overall for the data.
                        }
                    }

                    // Add the file info to the record set
                    if (success)
                    {
                        // Successful is set even when no summary was read. When header or setup
                        // fails, the reply stays Initializing with an empty message and no record
                        // is returned.
                        dataFile.RecordList.Add(dataRecord);

                        // This is confusing, but due to the way the validation is here, and that RMSSum value *may not* exist (but
                        // Coordinate or HVMSampleData.Count will always be >0), we need to return success here even if we could not extract an overall.
                        reply.Response = ServiceResponse.Successful;
                    }
                }
            }
            catch (Exception exc)
            {
                // An exception outside the guarded reads, for example from ReadMetaData or
                // OpenFile, leaves the reply as it was and returns no record.
                exc.ToFullExceptionString(Int32.MaxValue);
                success = false;
            }

            tuple = Tuple.Create(reply, dataFile);
            return tuple;
        }

        //--------------------------------------
        private bool ProcessSetupSection(JObject measProps, HvmRecord rec)
        {
            // success starts true, so a null section, or one without MeasProperties, returns true
            // and leaves the settings untouched.
            bool success = true;

            try
            {
                if (measProps != null)
                {
                    // Compacts the indented JSON text. Removing line breaks turns {  "A": 1,  "B":
                    // 2} into {"A":1,"B":2} after the colon, comma and brace replacements.
                    rec.MeasProps = measProps.ToString().
                        Replace("\r\n", "").
                        Replace("\": ", "\":").
                        Replace(",  \"", ",\"").
                        Replace("{  \"", "{\"").
                        Replace(",    ", ",").
                        Replace("  }", @"}").
                        Replace("{    ", @"{");

                    // The settings live one level down. When that object is missing, only the raw
                    // MeasProps string is set.
                    measProps = (JObject)measProps["MeasProperties"];

                    if (measProps != null)
                    {
                        // Each enum tag follows the same rule: an integer that is not defined in
                        // the enum falls back to a fixed default, so an unknown 99 gives
                        // eSensor_20mV_g. A missing tag throws instead.
                        int propertyValue = (int)measProps["TAG_ACCELEROMETER_30"];
                        rec.Accelerometer = Enum.IsDefined(typeof(SensorType), propertyValue) ? (SensorType)propertyValue : SensorType.eSensor_20mV_g;

                        propertyValue = (int)measProps["TAG_AC_DC_OUTPUT_X_40"];
                        rec.AcDcOut_X = Enum.IsDefined(typeof(AcDcOut), propertyValue) ? (AcDcOut)propertyValue : AcDcOut.AC;

                        propertyValue = (int)measProps["TAG_AC_DC_OUTPUT_Y_41"];
                        rec.AcDcOut_Y = Enum.IsDefined(typeof(AcDcOut), propertyValue) ? (AcDcOut)propertyValue : AcDcOut.AC;

                        propertyValue = (int)measProps["TAG_AC_DC_OUTPUT_Z_42"];
                        rec.AcDcOut_Z = Enum.IsDefined(typeof(AcDcOut), propertyValue) ? (AcDcOut)propertyValue : AcDcOut.AC;

                        // These two settings are fixed for this device rather than read from the
                        // file.
                        rec.AutoStoreData = AutoStoreMode.Period;
                        rec.StorePeak = StorePeakEn.ON;

                        propertyValue = (int)measProps["TAG_DB_REFERENCE_51"];
                        rec.dBReference = Enum.IsDefined(typeof(ReferenceLevel), propertyValue) ? (ReferenceLevel)propertyValue : ReferenceLevel.SixteenJ6;

                        propertyValue = (int)measProps["TAG_DETECTOR_RATE_21"];
                        rec.IntervalTime = Enum.IsDefined(typeof(IntervalTimeEnum), propertyValue) ? (IntervalTimeEnum)propertyValue : IntervalTimeEnum._5_sec;
                        // EndOfPeriod is replaced by _5_sec. As a result IntervalTime always holds
                        // a concrete interval, which GetHvmAverageTime is later called on.
                        rec.IntervalTime = rec.IntervalTime == IntervalTimeEnum.EndOfPeriod ? IntervalTimeEnum._5_sec : rec.IntervalTime;

                        propertyValue = (int)measProps["TAG_INTEGRATION_32"];
                        rec.Integration = Enum.IsDefined(typeof(IntMethod), propertyValue) ? (IntMethod)propertyValue : IntMethod.Linear;

                        propertyValue = (int)measProps["TAG_DISPLAY_UNIT_31"];
                        rec.SelectedUnits = Enum.IsDefined(typeof(HvmUnits), propertyValue) ? (HvmUnits)propertyValue : HvmUnits.m_Per_s2_;
                        // Called only after Integration and SelectedUnits are both set.
                        rec.SelectedUnitsString = rec.GetPreferredUnits(rec.Integration);

                        propertyValue = (int)measProps["TAG_GAIN_X_22"];
                        rec.Gain_X = Enum.IsDefined(typeof(AxisGain), propertyValue) ? (AxisGain)propertyValue : AxisGain._1x0;

                        propertyValue = (int)measProps["TAG_GAIN_Y_23"];
                        rec.Gain_Y = Enum.IsDefined(typeof(AxisGain), propertyValue) ? (AxisGain)propertyValue : AxisGain._1x0;

                        propertyValue = (int)measProps["TAG_GAIN_Z_24"];
                        rec.Gain_Z = Enum.IsDefined(typeof(AxisGain), propertyValue) ? (AxisGain)propertyValue : AxisGain._1x0;

                        propertyValue = (int)measProps["TAG_OPERATING_MODE_20"];
                        rec.Mode = Enum.IsDefined(typeof(OperatingMode), propertyValue) ? (OperatingMode)propertyValue : OperatingMode.HAV;

                        // Sensitivities are text that ExtractSensitivity parses, so a bad value
                        // becomes 0 or InvalidVal instead of failing the section.
                        rec.Sensitivity_X = ExtractSensitivity(rec, (string)measProps["TAG_SENSITIVITY_X_46"]);
                        rec.Sensitivity_Y = ExtractSensitivity(rec, (string)measProps["TAG_SENSITIVITY_Y_47"]);
                        rec.Sensitivity_Z = ExtractSensitivity(rec, (string)measProps["TAG_SENSITIVITY_Z_48"]);

                        string[] delim = new string[] { "e", " " };
                        // A missing cal level makes Split throw on null, which fails the section
                        // and leaves the tags after it unset.
                        string[] split = ((string)measProps["TAG_CAL_LEVEL_49"]).Split(delim, StringSplitOptions.None);
                        // The cal level is split on "e" and space, then computed as mantissa ×
                        // 10^exponent, as in ExtractSensitivity. Without an exponent the value is
                        // InvalidVal.
                        rec.CalLevel = split.Length > 1 ? Convert.ToDouble(split[0], CultureInfo.InvariantCulture) * Math.Pow(10, Convert.ToDouble(split[1], CultureInfo.InvariantCulture)) : LDConstants.InvalidVal;


                        // Sum factors are stored as read, without passing through
                        // ConvertUnitsFromMps2.
                        rec.Sum_X = (float)measProps["TAG_SUM_FACTOR_KX_34"];
                        rec.Sum_Y = (float)measProps["TAG_SUM_FACTOR_KY_35"];
                        rec.Sum_Z = (float)measProps["TAG_SUM_FACTOR_KZ_36"];

                        propertyValue = (int)measProps["TAG_WEIGHTING_X_37"];
                        rec.Weight_X = Enum.IsDefined(typeof(Weighting), propertyValue) ? (Weighting)propertyValue : Weighting.WB;

                        propertyValue = (int)measProps["TAG_WEIGHTING_Y_38"];
                        rec.Weight_Y = Enum.IsDefined(typeof(Weighting), propertyValue) ? (Weighting)propertyValue : Weighting.WB;

                        propertyValue = (int)measProps["TAG_WEIGHTING_Z_39"];
                        rec.Weight_Z = Enum.IsDefined(typeof(Weighting), propertyValue) ? (Weighting)propertyValue : Weighting.WB;

                        propertyValue = (int)measProps["TAG_HAND_ARM_EXPOSURE_RE_52"];
                        rec.ExposureReference = Enum.IsDefined(typeof(ExposureRef), propertyValue) ? (ExposureRef)propertyValue : ExposureRef.ISO;

                        // Both exposure values are needed. If either is missing, neither is set
                        // and the record keeps its earlier values.
                        if (measProps["TAG_EXPOSURELIMIT_65"] != null && measProps["TAG_EXPOSUREACTION_66"] != null)
                        {
                            rec.ExposureAction = ConvertUnitsFromMps2((float)measProps["TAG_EXPOSUREACTION_66"], rec);
                            rec.ExposureLimit = ConvertUnitsFromMps2((float)measProps["TAG_EXPOSURELIMIT_65"], rec);
                        }
                        // The octave flags set here decide which band columns ProcessDataBlock
                        // reads from every row.
                        rec.FullOba = (bool)measProps["TAG_FULL_OCTAVE_54"];
                        rec.ThirdOba = (bool)measProps["TAG_THIRD_OCTAVE_55"];

                        rec.Header0 = (string)measProps["TAG_REPORT_HEADER_0_6"];
                        rec.Header1 = (string)measProps["TAG_REPORT_HEADER_1_7"];
                        rec.Header2 = (string)measProps["TAG_REPORT_HEADER_2_8"];
                        rec.StoreRawData = (bool)measProps["TAG_STORE_RAW_53"];
                        rec.BaudRate = (int)measProps["TAG_BAUD_RATE_9"];

                        rec.HistoryValue = (bool)measProps["TAG_HISTORY_VALUE_44"];
                        rec.PrintHistory = (bool)measProps["TAG_PRINT_HISTORY_50"];
                    }
                }
            }
            catch (Exception e)
            {
                // Any missing or unconvertible tag ends the section with false. Tags read before
                // it keep their values and the ones after stay unset.
                String msg = e.Message;
                success = false;
            }
            return success;
        }

        //--------------------------------------
        private bool ProcessCalCheckSection(JObject calCheck, HvmRecord rec)
        {
            // A missing CalCheck object returns true with nothing set. A present one needs both
            // CalBefore and CalAfter.
            bool success = true;

            try
            {
                if (calCheck != null)
                {
                    // Both arrays need at least twelve entries: [0] time in seconds since 1970
                    // UTC, [1] reference, [2]-[4] X, Y and Z RMS, and [11] a result byte.
                    JArray before = (JArray)calCheck["CalBefore"];
                    JArray after = (JArray)calCheck["CalAfter"];
                    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // The whole cal-check object is stored as text with its line breaks removed
                    // but its indentation spaces kept.
                    rec.CalCheck = calCheck.ToString().Replace("\r\n", "");

                    rec.CalCheckBefore.OrginalString = JsonArrayToString((JArray)calCheck["CalBefore"]);
                    rec.CalCheckBefore.timestamp = epoch.AddSeconds((double)before[0]);
                    rec.CalCheckBefore.reference = (double)before[1];
                    rec.CalCheckBefore.xRms = (double)before[2];
                    rec.CalCheckBefore.yRms = (double)before[3];
                    rec.CalCheckBefore.zRms = (double)before[4];
                    // The result byte packs three two-bit fields: bits 0-1 for X, 2-3 for Y and
                    // 4-5 for Z. The value 38 (0b100110) gives X=2, Y=1, Z=2.
                    rec.CalCheckBefore.xResult = (CalCheckResult)((byte)before[11] & 0b00000011);
                    rec.CalCheckBefore.yResult = (CalCheckResult)(((byte)before[11] & 0b00001100) >> 2);
                    rec.CalCheckBefore.zResult = (CalCheckResult)(((byte)before[11] & 0b00110000) >> 4);

                    rec.CalCheckAfter.OrginalString = JsonArrayToString((JArray)calCheck["CalAfter"]);
                    rec.CalCheckAfter.timestamp = epoch.AddSeconds((double)after[0]);
                    rec.CalCheckAfter.reference = (double)after[1];
                    rec.CalCheckAfter.xRms = (double)after[2];
                    rec.CalCheckAfter.yRms = (double)after[3];
                    rec.CalCheckAfter.zRms = (double)after[4];
                    rec.CalCheckAfter.xResult = (CalCheckResult)((byte)after[11] & 0b00000011);
                    rec.CalCheckAfter.yResult = (CalCheckResult)(((byte)after[11] & 0b00001100) >> 2);
                    rec.CalCheckAfter.zResult = (CalCheckResult)(((byte)after[11] & 0b00110000) >> 4);
                }
            }
            catch (Exception e)
            {
                // Any missing entry or bad cast fails the section. The Before fields may already
                // be set when the After fields fail.
                string message = e.Message;
                success = false;
            }
            return success;
        }

        //-------------------------------------
        private string JsonArrayToString(JArray jArray)
        {
            // Writes the first element as is, the middle elements in invariant exponent form, and
            // the last element after three spaces. [12, 0.5, 3] gives "12,5.0000000e-1,   3".
            string retVal = jArray[0].ToString() + ",";
            // With a single element, the loop does not run and that element appears twice, as "7,
            // 7". An empty array throws.
            for (int i = 1; i < jArray.Count - 1; i++)
            {
                retVal += ((double)jArray[i]).ToString("0.0000000e+0", CultureInfo.InvariantCulture) + ",";
            }
            retVal += "   " + jArray[jArray.Count - 1].ToString();
            return retVal;
        }

        //--------------------------------------
        private static float ExtractSensitivity(HvmRecord rec, string sensitivity)
        {
            // Parses text such as "1.23e-3" by splitting on "e" and space, giving 1.23 × 10^-3 =
            // 0.00123. A null or empty input returns 0, not InvalidVal.
            float retVal = 0.0f;
            string[] delim = new string[] { "e", " " };
            try
            {
                if (!String.IsNullOrEmpty(sensitivity))
                {
                    string[] split = sensitivity.Split(delim, StringSplitOptions.None);
                    // A second piece that does not parse gives an exponent of 0, so "10 mV" gives
                    // 10. A mantissa that does not parse gives 0.
                    if (split.Length > 1)
                    {
                        double.TryParse(split[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double mantissa);
                        double.TryParse(split[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double exponent);
                        retVal = (float)(mantissa * Math.Pow(10, exponent));
                    }
                    else
                    {
                        // A plain number with no exponent is parsed directly, with a dot for the
                        // decimal point whatever the current culture.
                        retVal = float.TryParse(sensitivity, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float result) ? result : LDConstants.InvalidVal;
                    }
                }
            }
            catch(Exception)
            {
                // Reached only for unexpected failures. The TryParse calls do not throw for bad
                // text.
                retVal = LDConstants.InvalidVal;
            }
            return retVal;
        }

        //--------------------------------------
        private bool ProcessNotesSection(JObject json, HvmRecord rec, ServiceReply reply)
        {
            // Each note entry is an object whose keys are a one-character kind followed by seconds
            // after LDConstants.Epoch. The value is the note text.
            bool success = true;

            try
            {
                // Notes
                JArray notes = (JArray)json["Notes"];
                if (notes != null)
                {
                    MeterAnnotation annot = null;
                    foreach (var note in notes)
                    {
                        foreach (KeyValuePair<string, JToken> noteItem in (JObject)note)
                        {
                            // A key starting with 'O' is the overall note. If there are several,
                            // the last one wins.
                            bool isOverall = (noteItem.Key[0] == 'O');
                            // Everything after the first character must be an integer. "O120"
                            // gives an overall note 120 seconds after the epoch, and an empty or
                            // non-numeric key fails the section.
                            long seconds = Convert.ToInt64(noteItem.Key.Substring(1));
                            DateTime noteTime = LDConstants.Epoch.AddSeconds(seconds);
                            string text = noteItem.Value.ToString();

                            // An interrupted measurement is reported through the reply as a
                            // warning, which keeps the record, and translation carries on.
                            if (text.Contains("Measurement interrupted"))
                            {
                                // Overwrites any earlier reply message. TranslateFileComplete
                                // later keeps this Warning rather than reporting Successful.
                                reply.Message = "Measurement interrupted";
                                reply.Response = ServiceResponse.Warning;
                            }

                            if (isOverall != false)
                            {
                                rec.OverallNote.timeStamp = noteTime;
                                rec.OverallNote.noteText = text;
                            }
                            else
                            {
                                // If we're on a new timestamp, append previous meter note to list and start a new one. Otherwise append this text to existing annotation.
                                if (annot == null || annot.timeStamp != noteTime)
                                {
                                    // Only consecutive entries share an annotation. Keys at 100,
                                    // 100, 200, 100 produce three annotations, the first with two
                                    // texts.
                                    annot = new MeterAnnotation(noteTime);
                                    rec.MeterNotesList.Add(annot);
                                }
                                annot.Append(text);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure part way through keeps the annotations already added.
                string message = e.Message;
                success = false;
            }

            return success;
        }

        //------------------------------------------
        private bool ProcessEditBandsSection(JObject json, HvmRecord rec)
        {
            // Rebuilds rec.EditBands from the footer. If there is no EditBands array, the existing
            // list is left as it was.
            bool success = true;

            try
            {
                // EditBands
                JArray editBands = (JArray)json["EditBands"];
                if (editBands != null)
                {
                    rec.EditBands = new List<EditBandData>();
                    foreach (var band in editBands)
                    {
                        EditBandData temp = new EditBandData();
                        // Type, Start and Width are required, and a missing one fails the section
                        // after the earlier bands have been added.
                        temp.EditBadType = (int)band["Type"];
                        if (band["Offset"] != null)
                        {
                            temp.Offset = (double)band["Offset"];
                        }
                        else
                        {
                            // Offset is optional and defaults to 0.
                            temp.Offset = 0.0;
                        }
                        temp.Start = (double)band["Start"];
                        temp.Width = (double)band["Width"];
                        // Tip may be absent, which leaves Tooltip null.
                        temp.Tooltip = (string)band["Tip"];

                        rec.EditBands.Add(temp);
                    }
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
                success = false;
            }

            return success;
        }

        // --------------------------------------------------
        private bool ProcessSummarySection(JObject summary, HvmRecord rec, ServiceReply reply)
        {
            // A null summary returns false and sets NotImplemented only when no other message is
            // set. Otherwise the overall values are read, and the run time is derived with
            // fallbacks.
            bool success = true;
            try
            {
                if (summary != null)
                {
                    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    DateTime overallTime = epoch.AddSeconds((double)summary["FinishTime"]);
                    // FinishTime is seconds since 1970 UTC. Duration is the whole-second gap from
                    // MeasStartTime, which the header reader sets, so a finish 300.7 s after the
                    // start gives 300.
                    rec.Duration = (int)(overallTime - rec.MeasStartTime).TotalSeconds;

                    // The Aeq, Amp, Amin, Amax, A1-A8 and CFmp values pass through
                    // ConvertUnitsFromMps2. The Vdv, A8Act, A8Exp and PESum values are stored as
                    // read.
                    rec.OvAeqX = ConvertUnitsFromMps2((float)summary["AeqX"], rec);
                    rec.OvAeqY = ConvertUnitsFromMps2((float)summary["AeqY"], rec);
                    rec.OvAeqZ = ConvertUnitsFromMps2((float)summary["AeqZ"], rec);
                    rec.OvAeqSum = ConvertUnitsFromMps2((float)summary["AeqSum"], rec);

                    rec.OvAmpX = ConvertUnitsFromMps2((float)summary["AmpX"], rec);
                    rec.OvAmpY = ConvertUnitsFromMps2((float)summary["AmpY"], rec);
                    rec.OvAmpZ = ConvertUnitsFromMps2((float)summary["AmpZ"], rec);
                    rec.OvAmpSum = ConvertUnitsFromMps2((float)summary["AmpSum"], rec);

                    rec.OvVdvX = (float)summary["VdvX"];
                    rec.OvVdvY = (float)summary["VdvY"];
                    rec.OvVdvZ = (float)summary["VdvZ"];
                    rec.OvVdvSum = (float)summary["VdvSum"];

                    rec.OvAminX = ConvertUnitsFromMps2((float)summary["AminX"], rec);
                    rec.OvAminY = ConvertUnitsFromMps2((float)summary["AminY"], rec);
                    rec.OvAminZ = ConvertUnitsFromMps2((float)summary["AminZ"], rec);
                    rec.OvAminSum = ConvertUnitsFromMps2((float)summary["AminSum"], rec);

                    rec.OvAmaxX = ConvertUnitsFromMps2((float)summary["AmaxX"], rec);
                    rec.OvAmaxY = ConvertUnitsFromMps2((float)summary["AmaxY"], rec);
                    rec.OvAmaxZ = ConvertUnitsFromMps2((float)summary["AmaxZ"], rec);
                    rec.OvAmaxSum = ConvertUnitsFromMps2((float)summary["AmaxSum"], rec);

                    rec.A1X = ConvertUnitsFromMps2((float)summary["A1x"], rec);
                    rec.A1Y = ConvertUnitsFromMps2((float)summary["A1y"], rec);
                    rec.A1Z = ConvertUnitsFromMps2((float)summary["A1z"], rec);
                    rec.A1Sum = ConvertUnitsFromMps2((float)summary["A1Sum"], rec);

                    rec.A2X = ConvertUnitsFromMps2((float)summary["A2x"], rec);
                    rec.A2Y = ConvertUnitsFromMps2((float)summary["A2y"], rec);
                    rec.A2Z = ConvertUnitsFromMps2((float)summary["A2z"], rec);
                    rec.A2Sum = ConvertUnitsFromMps2((float)summary["A2Sum"], rec);

                    rec.A4X = ConvertUnitsFromMps2((float)summary["A4x"], rec);
                    rec.A4Y = ConvertUnitsFromMps2((float)summary["A4y"], rec);
                    rec.A4Z = ConvertUnitsFromMps2((float)summary["A4z"], rec);
                    rec.A4Sum = ConvertUnitsFromMps2((float)summary["A4Sum"], rec);

                    rec.A8X = ConvertUnitsFromMps2((float)summary["A8x"], rec);
                    rec.A8Y = ConvertUnitsFromMps2((float)summary["A8y"], rec);
                    rec.A8Z = ConvertUnitsFromMps2((float)summary["A8z"], rec);
                    rec.A8Sum = ConvertUnitsFromMps2((float)summary["A8Sum"], rec);

                    // A8Act only exists in newer files; older files do not contain it, so an attempt
                    // to retrieve the element is wrapped in a try-catch so it can fail for older files.
                    try
                    {
                        // If a later A8Act key is missing, the values before it stay set and the
                        // rest keep their earlier values.
                        rec.A8ActX = (float)summary["A8Actx"];
                        rec.A8ActY = (float)summary["A8Acty"];
                        rec.A8ActZ = (float)summary["A8Actz"];
                        rec.A8ActSum = (float)summary["A8ActSum"];
                    }
                    catch
                    {
                        // Don't need to do anything really here; the ActX etc. values exist only
                        // in newer revs of the firmware.
                    }

                    // Unlike A8Act, these keys are required, and a missing one fails the section.
                    rec.A8ExpX = (float)summary["A8Expx"];
                    rec.A8ExpY = (float)summary["A8Expy"];
                    rec.A8ExpZ = (float)summary["A8Expz"];
                    rec.A8ExpSum = (float)summary["A8ExpSum"];

                    rec.OvCFmpX = ConvertUnitsFromMps2((float)summary["CFmpx"], rec);
                    rec.OvCFmpY = ConvertUnitsFromMps2((float)summary["CFmpy"], rec);
                    rec.OvCFmpZ = ConvertUnitsFromMps2((float)summary["CFmpz"], rec);
                    rec.OvCFmpSum = ConvertUnitsFromMps2((float)summary["CFmpSum"], rec);

                    // Over/under-range counts and times are read as integers. A missing key fails
                    // the section and leaves the run-time fields unset.
                    rec.OverUnder = (int)summary["OverUnder"];
                    rec.OverUnderTimeX = (int)summary["OverUnderTimeX"];
                    rec.OverUnderTimeY = (int)summary["OverUnderTimeY"];
                    rec.OverUnderTimeZ = (int)summary["OverUnderTimeZ"];
                    rec.OverUnderOccurancesX = (int)summary["OverUnderOccurancesX"];
                    rec.OverUnderOccurancesY = (int)summary["OverUnderOccurancesY"];
                    rec.OverUnderOccurancesZ = (int)summary["OverUnderOccurancesZ"];

                    rec.PE_Sum = (float)summary["PESum"];

                    // These two fields are reset on every summary read.
                    rec.RunInterrupted = false;
                    rec.FileID = 0;


                    // rec.TimeStamp receives one entry per sample from ProcessDataBlock, so an
                    // overall-only read usually takes the else branch.
                    if (rec.TimeStamp.Count > 0)
                    {
                        // Since the HVM does not store individual overalls but rather the whole-run compound overall, we can't store
                        // the individual overalls and merge them as we do with the Svan/Venta/Quest family.
                        rec.RunTimeSeconds = rec.Duration;
                        rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
                    }
                    else
                    {
                        // We somehow don't have anything to check in the array, 
                        // Which should never happen
                        rec.RunTimeSeconds = 0;
                        // WholeBodyA8 is computed here with a run time of 0, and the fallback
                        // below computes it again.
                        rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
                    }

                    // A zero run time, or a zero Duration, falls back to the span from the first
                    // to the last sample plus one interval. Example: samples 0 s and 60 s apart at
                    // 5 s give 65 s. MissingSummary is set only on this path. WholeBodyA8 is
                    // computed again from the run time found here.
                    if (rec.RunTimeSeconds == 0)
                    {
                        // Last ditch effort to set the run time from the first and last
                        // time history samples.
                        if (rec.HVMSampleData.Count > 1)
                        {
                            rec.MissingSummary = true;
                            TimeSpan MeasurementTime = rec.HVMSampleData[rec.HVMSampleData.Count - 1].TimeStamp - rec.HVMSampleData[0].TimeStamp;
                            rec.RunTimeSeconds = (int)MeasurementTime.TotalSeconds + rec.IntervalTime.GetHvmAverageTime();
                        }
                        else
                        {
                            // With one sample or none, Duration is used. No samples and a Duration
                            // of 300 leads here and gives a run time of 300.
                            rec.RunTimeSeconds = rec.Duration;
                        }
                        rec.WholeBodyA8 = GetA8ForWholeBody(rec, rec.RunTimeSeconds);
                    }
                }
                else
                {
                    // The caller's reply message is kept if already set, so an earlier warning or
                    // error is not replaced.
                    success = false;
                    if (reply.Message == String.Empty)
                    {
                        reply.Message = "No Summary data exists in the file";
                        reply.Response = ServiceResponse.NotImplemented;
                    }
                }
            }
            catch(Exception e)
            {
                string message = e.Message;
                success = false;
            }

            return success;
        }

        //--------------------------------------
        private bool ProcessDataBlock(JObject json, HvmRecord rec)
        {
            // Turns one parsed block into H2IntervalData samples. Any failure returns false, which
            // stops the block loop in TranslateFileComplete while keeping the rows already added.
            bool success = true;

            try
            {
                // A block without a TimeHistory array makes Count throw, and the method returns
                // false.
                JArray timeHistory = (JArray)json["TimeHistory"];

                if (timeHistory.Count > 0)
                {
                    // Gaps are checked before the rows are added. The return value is not used;
                    // only the annotations it adds matter.
                    CheckForMissingData(rec, timeHistory);

                    // Counts every row in the block, including rows that fail conversion later in
                    // this loop.
                    rec.NumberOfTimeSlots += timeHistory.Count;

                    // The index of the last column is taken from the first row and used for every
                    // row, so all rows in a block must have the same length.
                    int arrayLength = timeHistory[0].Count() - 1;
                    // Fixed columns: [0] seconds after LDConstants.Epoch, [1]-[4] RMS for X, Y, Z
                    // and Sum, and [5]-[8] peak for the same.
                    for (int i = 0; i < timeHistory.Count; i++)
                    {
                        //HvmHourDataBlock (f)(400)
                        H2IntervalData data = new H2IntervalData
                        {
                            TimeStamp = LDConstants.Epoch.AddSeconds((double)timeHistory[i][0]),
                            RmsX = ConvertUnitsFromMps2((float)timeHistory[i][1], rec),
                            RmsY = ConvertUnitsFromMps2((float)timeHistory[i][2], rec),
                            RmsZ = ConvertUnitsFromMps2((float)timeHistory[i][3], rec),
                            RmsSum = ConvertUnitsFromMps2((float)timeHistory[i][4], rec),
                            PeakX = ConvertUnitsFromMps2((float)timeHistory[i][5], rec),
                            PeakY = ConvertUnitsFromMps2((float)timeHistory[i][6], rec),
                            PeakZ = ConvertUnitsFromMps2((float)timeHistory[i][7], rec),
                            PeakSum = ConvertUnitsFromMps2((float)timeHistory[i][8], rec)
                        };

                        // At the moment, if we do not have values here (i.e. was an invalid value and was saved with -1 instead)
                        // we leave minima, maxima, etc as invalid as it corresponds to the interval data. A meter display does not show any values so we do the same. Svan/Venta does display these values.
                        if (timeHistory[i].Count() > 9)
                        {
                            // Rows with more than nine values must hold at least 24: [9]-[11] VDV,
                            // [12]-[15] minimum, [16]-[19] maximum and [20]-[23] raw.
                            data.vdvX = (float)timeHistory[i][9];
                            data.vdvY = (float)timeHistory[i][10];
                            data.vdvZ = (float)timeHistory[i][11];

                            data.minX = ConvertUnitsFromMps2((float)timeHistory[i][12], rec);
                            data.minY = ConvertUnitsFromMps2((float)timeHistory[i][13], rec);
                            data.minZ = ConvertUnitsFromMps2((float)timeHistory[i][14], rec);
                            data.minSum = ConvertUnitsFromMps2((float)timeHistory[i][15], rec);

                            data.maxX = ConvertUnitsFromMps2((float)timeHistory[i][16], rec);
                            data.maxY = ConvertUnitsFromMps2((float)timeHistory[i][17], rec);
                            data.maxZ = ConvertUnitsFromMps2((float)timeHistory[i][18], rec);
                            data.maxSum = ConvertUnitsFromMps2((float)timeHistory[i][19], rec);

                            data.RawX = ConvertUnitsFromMps2((float)timeHistory[i][20], rec);
                            data.RawY = ConvertUnitsFromMps2((float)timeHistory[i][21], rec);
                            data.RawZ = ConvertUnitsFromMps2((float)timeHistory[i][22], rec);
                            data.RawSum = ConvertUnitsFromMps2((float)timeHistory[i][23], rec);
                        }

                        int binStartIndex;
                        if (rec.FullOba)
                        {
                            // Full-octave data holds 13 bins of six values each, in columns 24
                            // through 101.
                            binStartIndex = 24;
                            for (int m = 0; m < 13; m++)
                            {
                                data.FullOba.Add(InsertDataIntoObaBin(timeHistory, i, binStartIndex, m, rec));
                            }
                        }

                        if (rec.ThirdOba)
                        {
                            // Third-octave data holds 39 bins of six values each. It starts at 102
                            // after full-octave data, or at 24 when there is none.
                            binStartIndex = rec.FullOba ? 102 : 24;

                            for (int m = 0; m < 39; m++)
                            {
                                data.ThirdOba.Add(InsertDataIntoObaBin(timeHistory, i, binStartIndex, m, rec));
                            }
                        }

                        // The last column is a bit set. The value 5 is 1 + 4, which sets OverloadX
                        // and OverloadZ and clears the others.
                        int overloadFlags = (int)timeHistory[i][arrayLength];
                        // 1 == A overload
                        // 2 == B overload
                        // 4 == C overload
                        // 8 == A Underrange
                        // 16 == B Underrange
                        // 32 == C Underrange
                        data.OverloadX = (overloadFlags & 1) != 0;
                        data.OverloadY = (overloadFlags & 2) != 0;
                        data.OverloadZ = (overloadFlags & 4) != 0;
                        data.UnderrangeX = (overloadFlags & 8) != 0;
                        data.UnderrangeY = (overloadFlags & 16) != 0;
                        data.UnderrangeZ = (overloadFlags & 32) != 0;

                        // The sample and its timestamp are added together. The summary later uses
                        // the TimeStamp count and the sample list.
                        rec.HVMSampleData.Add(data);
                        rec.TimeStamp.Add(data.TimeStamp);
                    }
                }
            }
            catch (Exception e)
            {
                // The message is built but not recorded. The caller sees only false.
                string temp = String.Format("Exception occurred during processing of data section of the Hvm data file. Exc: {0}", e.Message);
                success = false;
            }

            return success;
        }

        //---------------------------------
        private bool CheckForMissingData(HvmRecord rec, JArray timeHistory)
        {
            // Compares the row count in one block with the count the interval implies, and adds
            // MissingData annotations to rec.MeterNotesList. It returns true when the counts
            // differ.
            bool missing = false;

            // Used as a number of seconds in every comparison below. It comes from IntervalTime,
            // which ProcessSetupSection has already set.
            int averageTime = rec.IntervalTime.GetHvmAverageTime();
            int count = timeHistory.Count;
            if (count > 0)
            {
                //TimeHistory[x].[0] is unix time in UTC
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime startTime = epoch.AddSeconds((double)timeHistory[0][0]);
                DateTime endTime = epoch.AddSeconds((double)timeHistory[timeHistory.Count - 1][0]);

                // Rows at 0 s and 60 s with a 5 s interval give 60/5 + 1 + 0 = 13 expected rows.
                // An 11-row block is then reported as missing data.
                int expectedCount = (int)((endTime - startTime).TotalSeconds / (double)averageTime + 1 + ((endTime - startTime).TotalSeconds % (double)averageTime > 0d ? 1 : 0));
                // totalSeconds / avgTime + 1 gets total number of samples *from start timestamp* to last time stamp,
                // where the +1 is needed because if totalSeconds/avgTime == count, then there are totalSeconds/avgTime - 1 divisions.
                // The mod check is required because if the reporting times are misaligned with the firmware recorded times, the
                // differences in TimeHistory[x].[0] will not be exactly multiples of avgTime. Example: Study was started manually (from
                // parsed data summary: "Interrupted" from remote shut-down was pressed) instead of an alignment of the measurement time with
                // rounded hours/date. In this case, the last time stamp in TH could accidentally be the same as if all samples were reported.
                if (count != expectedCount)
                {
                    // Missing sample(s)
                    if (count < expectedCount)
                    {
                        missing = true;
                        for (int i = 1; i < count; i++)
                        {
                            DateTime startDate = epoch.AddSeconds((double)timeHistory[i - 1][0]);
                            DateTime endDate = epoch.AddSeconds((double)timeHistory[i][0]);

                            // Every neighbouring pair whose gap is not exactly one interval gets
                            // its own annotation at the earlier row's time.
                            var diff = DateTime.Compare(startDate.AddSeconds(averageTime), endDate);

                            if (diff != 0)
                            {

                                // A 15 s gap at 5 s intervals gives 15/5 - 1 = 2 missing samples.
                                int numMissing = (int)((endDate - startDate).TotalSeconds / (double)averageTime) - 1;
                                string missingSamples = String.Format("There is/are {0} missing sample(s) from {1} to {2}", numMissing, startDate.ToString("yyyy-MMM-dd  HH:mm:ss"), endDate.ToString("yyyy-MMM-dd  HH:mm:ss"));

                                MeterAnnotation missingMessage = new MeterAnnotation(startDate, AnnotationTypes.MissingData);
                                missingMessage.Append(missingSamples);
                                rec.MeterNotesList.Add(missingMessage);

                            }

                        }
                    }
                    // Duplicate samples.
                    else
                    {
                        // More rows than expected produces one annotation at the block's first
                        // time, without saying which rows repeat.
                        missing = true;
                        string missingSamples = String.Format("There appears to be duplicated samples");

                        MeterAnnotation missingMessage = new MeterAnnotation(startTime, AnnotationTypes.MissingData);
                        missingMessage.Append(missingSamples);
                        rec.MeterNotesList.Add(missingMessage);

                    }
                }
            }
            return missing;
        }

        //--------------------------------------
        private H2ObaBin InsertDataIntoObaBin(JArray TimeHistory, int interval, int binStartIndex, int binCount, HvmRecord rec)
        {
            // Reads one octave bin of six consecutive values starting at binStartIndex + 6 ×
            // binCount. With a start of 24, bin 2 uses columns 36 through 41.
            H2ObaBin retVal = new H2ObaBin();
            try
            {
                retVal.RmsX = ConvertUnitsFromMps2((float)TimeHistory[interval][binStartIndex + 6 * binCount], rec);
                retVal.RmsY = ConvertUnitsFromMps2((float)TimeHistory[interval][binStartIndex + 6 * binCount + 1], rec);
                retVal.RmsZ = ConvertUnitsFromMps2((float)TimeHistory[interval][binStartIndex + 6 * binCount + 2], rec);

                retVal.PeakX = ConvertUnitsFromMps2((float)TimeHistory[interval][binStartIndex + 6 * binCount + 3], rec);
                retVal.PeakY = ConvertUnitsFromMps2((float)TimeHistory[interval][binStartIndex + 6 * binCount + 4], rec);
                retVal.PeakZ = ConvertUnitsFromMps2((float)TimeHistory[interval][binStartIndex + 6 * binCount + 5], rec);

                // When the converted X RMS equals -1, both sums are set to 0 instead of being
                // computed.
                if (retVal.RmsX == -1)
                {
                    retVal.RmsSum = 0.0f;
                    retVal.PeakSum = 0.0f;
                }
                else
                {
                    // Sums are root-sum-squares of the three axes, so RMS values of 3, 4 and 0
                    // give a sum of 5.
                    retVal.RmsSum = (float)Math.Sqrt(Math.Pow((double)retVal.RmsX, 2.0) + Math.Pow((double)retVal.RmsY, 2.0) + Math.Pow((double)retVal.RmsZ, 2.0));
                    retVal.PeakSum = (float)Math.Sqrt(Math.Pow((double)retVal.PeakX, 2.0) + Math.Pow((double)retVal.PeakY, 2.0) + Math.Pow((double)retVal.PeakZ, 2.0));
                }
            }
            catch(Exception e)
            {
                // A failing column is ignored, and the bin is returned with the values read up to
                // that point.
                string message = e.Message;
            }
            return retVal;
        }
    }
}
