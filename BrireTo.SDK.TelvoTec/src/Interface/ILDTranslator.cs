using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.TelvoTec.Interface
{
    public interface ISlmTranslator : ILDTranslator, IDisposable
    {
        /// <summary>
        /// Adds flags that limit translation to properties or overall data and allow prompting the
        /// user for options.
        /// </summary>
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool propsOnly, bool overallOnly, bool getOptionsFromUser);
        Tuple<ServiceReply, IDataFileInfo> TranslateFileExtractProperties(string fileName);

        /// <summary>
        /// Matches the TranslatorBase overload, so a subclass of that base already satisfies it.
        /// </summary>
        GeneralInfo ReadMetaData(ILDRecord record, string filename, bool deleteMetaFile);
    }

    public interface IHvmTranslator : ILDTranslator, IDisposable
    {
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, bool autoMerge);
        Tuple<ServiceReply, IDataFileInfo> TranslateOverallComplete(string fileName);
    }

    public interface ISpartanTranslator : ILDTranslator, IDisposable
    {
        /// <summary>
        /// By default reads all blocks, starting at the first record, with a record count of one.
        /// </summary>
        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName, SpartanFileBlock blockSelect = SpartanFileBlock.ALL, int shotNumber = 0, int offsetFileBytes = 1);
    }

    public interface ILDTranslator : IDisposable
    {
        event EventHandler<ProgressEventArgs> OnTranslateProgress;

        Tuple<ServiceReply, IDataFileInfo> TranslateFileComplete(string fileName);

        GeneralInfo ReadMetaData(ILDRecord record, string filename);
        /// <summary>
        /// Returns whether any metadata was cleared for the given file.
        /// </summary>
        bool ClearExistingMetadata(string filePath);
    }

    public interface IDataFileInfo
    {
        /// <summary>
        /// Offset in the file where valid data begins.
        /// </summary>
        long DataStart { get; set; }  //The start of the valid data in the file
        int BadRecordCount { get; set; }
        System.Collections.Generic.IList<IDataRecordInfo> RecordList { get; set; }
    }
    
    //Just to demonstrate a way to enhance lower level functions
    public interface IDataRecordInfo
    {
		string Name { get; }
        /// <summary>
        /// Zero-based once output order has been assigned.
        /// </summary>
        int Index { get; set; }  //Meant to be zero-based when finished setting created output order
        long StartPos { get; set; }
        /// <summary>
        /// Expected to equal StartPos plus Length.
        /// </summary>
        long EndPos { get; set; } //Should be StartPos + Length
        int Length { get; set; }
        ILDRecord Record { get; set; } //Could store record type, probably should since caller has IDataFile if they want to output only partial in same order
    }

}
