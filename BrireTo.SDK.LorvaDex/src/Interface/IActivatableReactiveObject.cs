using System;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// A reactive object with an activator that is cleaned up when disposed.
    /// </summary>
    public interface IActivatableReactiveObject : IReactiveObject, IActivatableViewModel, IDisposable
    {
    }

    /// <summary>
    /// The meter model an adapter talks to.
    /// </summary>
    public interface IMeterModel
    {
    }

    /// <summary>
    /// Properties read from a meter.
    /// </summary>
    public interface IMetaProperties
    {
    }

    /// <summary>
    /// Marks a binary layout that is read from a byte array.
    /// </summary>
    public interface ISupportByteArrayConversion
    {
    }
}
