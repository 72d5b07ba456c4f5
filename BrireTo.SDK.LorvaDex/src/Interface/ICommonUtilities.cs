/*
 * Bundles the shared services components draw on: environment, logging, data stores, async
 * waiting, dispatcher access and the persistence manager exposed as Options.
 */
using System;
using UTIL = BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ICommonUtilities
    {
        ILdEnvironment Environment { get; }
        UTIL.ILogProvider LogProvider { get; }
        IDataStoreProvider DataStoreProvider { get; }
        IAsyncConditional AsyncConditional { get; }
        UTIL.IDispatcherHelper DispatcherHelper { get; }
        IPersistenceManager Options { get; }
    }
}
