/*
 * Observer that stores a name, a ShowDebug flag and a class-and-key string given at construction.
 * OnNext and OnCompleted do nothing, and OnError calls ToFullExceptionString on the error, passing
 * int.MaxValue.
 */
using System;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Reactive {
    public class DebugObserver<T> : IObserver< T > {
        readonly private string _name;
        public bool ShowDebug { get; }
        public string ClassAndKey { get; }

        public DebugObserver(string name, bool showDebug, string classAndKey) {
            _name = name;
            ShowDebug = showDebug;
            ClassAndKey = classAndKey;
        }

        public void OnNext(T value) {
        }

        public void OnError(Exception ex) {
            ex.ToFullExceptionString(int.MaxValue);
        }

        public void OnCompleted() {
        }
    }
}
