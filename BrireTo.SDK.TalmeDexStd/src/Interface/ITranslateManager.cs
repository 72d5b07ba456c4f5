/*
 * Declares the contract for a disposable translator that turns a data file of a chosen translate
 * type into a reply plus a list of records, reporting progress through an event while it works.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.TalmeDexStd.Interface
{
    public interface ITranslateManager : IDisposable
    {
        #region events

        event EventHandler<ProgressEventArgs> OnTranslateProgress;

        #endregion events

        #region methods

        /// <summary>
        /// The reply and the record list travel together in one tuple, so callers inspect Item1
        /// before trusting Item2.
        /// </summary>
        Tuple<ServiceReply, IList<ILDRecord>> TranslateBinaryData(
            TranslateType type,
            string fileName,
            bool propsOnly,
            bool autoMerge,
            bool overallOnly,
            bool getOptionsFromUser = false);

        #endregion methods
    }
}
