/*
 * A disposable contract with a settable Header and Nickname string.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILegacyCompliant : IDisposable
    {
        string Header { get; set; }
        string Nickname { get; set; }
    }
}
