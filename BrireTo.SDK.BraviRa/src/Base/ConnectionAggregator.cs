/*
 * Groups connections by their integer Id. Each Id keeps at most one connection per ConnectionType,
 * and the entry whose type sorts first is the active one. FoundConnection and LostConnection
 * change these groups under one lock and raise ConnectionChange only when an Id's active
 * connection changes. Replaced or removed connections are disposed after that event. The single-Id
 * lookups read without taking the lock, while RemoveAllExcept, RefreshAllConnections and
 * enumeration first snapshot the outer dictionary under the lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.BraviRa.Base
{
    public class ConnectionAggregator : IEnumerable<ILDConnection>
    {
        /// <summary>
        /// Holds one Id's connections keyed by ConnectionType. Active is the entry with the
        /// smallest key, or null when the group is empty.
        /// </summary>
        private class ConnectionAggregate : SortedDictionary<ConnectionType, ILDConnection>
        {
            public ILDConnection Active => (Count > 0) ? this.FirstOrDefault().Value : null;
        }

        private readonly ILogFile _log;
        /// <summary>
        /// Keyed by connection Id. LostConnection leaves an emptied group here, so its Id stays
        /// present with a null Active.
        /// </summary>
        private ConcurrentDictionary<int, ConnectionAggregate> _connections = new ConcurrentDictionary<int, ConnectionAggregate>();
        private object _lock = new object();
        /// <summary>
        /// Raised inside the lock, so handlers run while _lock is held and before any replaced
        /// connection is disposed.
        /// </summary>
        public event EventHandler<ConnectionAggregationEventArgs> ConnectionChange;

        public ConnectionAggregator(ILogProvider logProvider)
        {
            _log = logProvider.GetLog(LogType.Connection);
        }

        public void FoundConnection(ILDConnection conn)
        {
            // The log line tolerates a null conn, but conn.Id below then throws, and the catch
            // logs it.
            _log.Write(LogLevel.Debug, () => $"ConnectionAggregator: FoundConnection():  Id: {conn?.Id}");

            lock (_lock)
            {
                try
                {
                    var id = conn.Id;
                    var updated = _connections.GetOrAdd(id, (i) => new ConnectionAggregate());
                    // Captured before the change so the active connection can be compared by
                    // reference afterwards.
                    var oldActive = updated.Active;

                    if (updated.TryGetValue(conn.ConnectionType, out var oldValue))
                    {
                        // If the same instance is already stored, nothing changes and nothing is
                        // disposed.
                        if (oldValue != conn)
                        {
                            updated[conn.ConnectionType] = conn;
                        }
                    }
                    else
                    {
                        updated.Add(conn.ConnectionType, conn);
                    }

                    // Example: Id 5 holds only type B. Adding type A, which sorts before B, makes
                    // A active and raises Old=B, New=A. Adding a type that sorts after B raises
                    // nothing. Replacing the active entry with a new instance also raises an
                    // event.
                    if (!ReferenceEquals(oldActive, updated.Active))
                    {
                        ConnectionChange?.Invoke(this, new ConnectionAggregationEventArgs
                        {
                            Id = id,
                            NewConnection = updated.Active,
                            OldConnection = oldActive
                        });
                    }

                    // Disposed only after handlers have seen the change, and never when the same
                    // instance was passed in again.
                    if (oldValue != null && oldValue != conn)
                    {
                        oldValue.Dispose();
                    }
                }
                catch (Exception ex)
                {
					// Exceptions, including those thrown by ConnectionChange handlers, are logged
					// and not rethrown.
					_log.Error(ex, LogLevel.Error);
                }
            }
        }

        public void LostConnection(ILDConnection conn)
        {
            _log.Write(LogLevel.Debug, $"ConnectionAggregator: LostConnection(): Id: {conn?.Id}");

            if (conn != null)
            {
                lock (_lock)
                {
                    try
                    {
                        var id = conn.Id;
                        // For an unknown Id nothing is disposed or raised; only a console message
                        // is written.
                        if (_connections.TryGetValue(id, out var updated))
                        {
                            var oldActive = updated.Active;
                           
                            if (updated.TryGetValue(conn.ConnectionType, out var oldValue))
                            {
                                // Removes whatever is stored under that type, whether or not it is
                                // the same instance as conn.
                                updated.Remove(conn.ConnectionType);
                            }
                            else
                            {
                                Console.WriteLine($"The connection {conn.ModelKey} being removed does not exist in the list");
                            }
                            // Example: removing the active type A while B remains promotes B
                            // (Old=A, New=B). Removing the last entry gives New=null.
                            if (!ReferenceEquals(oldActive, updated.Active))
                            {
                                ConnectionChange?.Invoke(this, new ConnectionAggregationEventArgs
                                {
                                    Id = id,
                                    NewConnection = updated.Active,
                                    OldConnection = oldActive
                                });
                            }
                            else
                            {
                                Console.WriteLine("The old active and new active are the same");
                            }

                            // Both the stored instance and the passed conn are disposed after the
                            // event. conn is disposed even when its type was not in the group.
                            if (oldValue != null)
                            {
                                oldValue.Dispose();
                            }

                            if (conn != null)
                            {
                                conn.Dispose();
                            }
                        }
                        else
                        {
                            Console.WriteLine($"The connection list for {conn.ModelKey} does not exist");
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, LogLevel.Error);
                        Console.WriteLine(ex.ToFullExceptionString(Int32.MaxValue));
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown Id or an emptied group.
        /// </summary>
        public ILDConnection GetConnection(int id)
        {
            ILDConnection ret = null;
            if (_connections.TryGetValue(id, out var cs))
            {
                ret = cs.Active;
            }

            return ret;
        }

        /// <summary>
        /// Returns the connection for exactly this type, or null if the Id or the type is absent.
        /// </summary>
        public ILDConnection GetConnection(int id, ConnectionType connType)
        {
            ILDConnection ret = null;
            if (_connections.TryGetValue(id, out var cs))
            {
                cs.TryGetValue(connType, out ret);
            }

            return ret;
        }

        /// <summary>
        /// With keepers null every connection is removed; otherwise only connections whose ConnKey
        /// is listed survive.
        /// </summary>
        public void RemoveAllExcept(IEnumerable<string> keepers = null)
        {
            var toRemove = new List<ILDConnection>();
            List<KeyValuePair<int, ConnectionAggregate>> connAlias = null;
            lock (_lock)
            {
                connAlias = _connections.ToList();
            }
            // Only the outer pairs were copied, so the inner groups are walked outside the lock.
            foreach (var c in connAlias)
            {
                foreach (var cs in c.Value)
                {
                    if (keepers == null || !keepers.Contains(cs.Value.ConnKey))
                    {
                        toRemove.Add(cs.Value);
                    }
                }
            }

            // Removal happens after collection, so LostConnection never changes a group while it
            // is being iterated.
            foreach (var remConn in toRemove)
            {
                LostConnection(remConn);
            }
        }

        /// <summary>
        /// Returns a new list of all of the Id's connections in type order; it is empty for an
        /// unknown Id.
        /// </summary>
        public IEnumerable<ILDConnection> GetRoutesForConnection(int id)
        {
            var conns = new List<ILDConnection>();

            if (_connections.TryGetValue(id, out var cs))
            {
                conns.AddRange(cs.Values);
            }

            return conns;
        }

        /// <summary>
        /// Replays each current active connection to one handler as newly found, with OldConnection
        /// null. It does not raise ConnectionChange.
        /// </summary>
        public void RefreshAllConnections(EventHandler<ConnectionAggregationEventArgs> handler)
        {
            _log.Write(LogLevel.Debug, $"ConnectionAggregator: RefreshAllConnections(): handler is null: {handler == null}");

            if (handler != null)
            {
                List<KeyValuePair<int, ConnectionAggregate>> connAlias = null;
                lock (_lock)
                {
                    connAlias = _connections.ToList();
                }

                foreach (var conn in connAlias)
                {
                    var cActive = conn.Value.Active;

                    // Empty groups are skipped.
                    if (cActive != null)
                    {
                        handler(this, new ConnectionAggregationEventArgs
                        {
                            Id = cActive.Id,
                            NewConnection = cActive,
                            OldConnection = null
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The active connections are copied into a list under the lock, so enumeration works on
        /// that snapshot.
        /// </summary>
        public IEnumerator<ILDConnection> GetEnumerator()
        {
            lock (_lock)
            {
                return new GenericEnumerator<ILDConnection>(_connections.Select(x => x.Value.Active).Where(c => c != null).ToList());
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
