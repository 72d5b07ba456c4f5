/*
 * Enumerations for an auto-off delay, the reason an audio stream was ended, and when a file opens
 * automatically.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum AutoOff
    {
        /// <summary>
        /// Never is 0 and the later members take 1 to 4 in declared order.
        /// </summary>
        Never = 0,
        Min5,
        Min10,
        Min30,
        Min60
    }

    public enum AudioStreamKillCause
    {
        Unknown = 0,
        SettingsChanged,
        StreamEndedNicely,
        StreamEndedBadly,
        ConnectionClosed,
    }

    public enum AutoOpenFile
    {
        Always = 0,
        Prompt,
        Never
    }
}
