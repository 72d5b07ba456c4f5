/*
 * Abstract base for view models that combines ReactiveUI property notification and activation with
 * an MVVM Light messenger. The messenger is set at construction and falls back to the default
 * messenger whenever the stored one is null. Broadcast sends property-change messages through it,
 * and Cleanup unregisters the object from it. Dispose runs Cleanup once, while the finalizer only
 * marks the object disposed.
 */
using System;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Interface;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.MVVM {
    [DataContract]
    public abstract class ReactiveObservableBase : ReactiveObject, IActivatableReactiveObject {
        [IgnoreDataMember] 
        private IMessenger _messengerInstance;
        private bool _isDisposed;
        [IgnoreDataMember]
        public ViewModelActivator Activator { get; }

        protected ReactiveObservableBase() : this(Messenger.Default) {
        }

        protected ReactiveObservableBase(IMessenger messenger) {
            Activator = new ViewModelActivator();
            MessengerInstance = messenger;
        }

        [IgnoreDataMember]
        protected IMessenger MessengerInstance {
            // A null backing field yields Messenger.Default, so assigning null reverts to the
            // shared messenger instead of disabling messaging.
            get => _messengerInstance ?? Messenger.Default;
            set => _messengerInstance = value;
        }

        public virtual void Cleanup() {
            MessengerInstance?.Unregister(this);
        }

        protected virtual void Broadcast<T>(T oldValue, T newValue, string propertyName) {
            // The message carries this object as sender plus the old and new values, so receivers
            // can tell which property changed and how.
            PropertyChangedMessage<T> msg = new PropertyChangedMessage<T>(this, oldValue, newValue, propertyName);
            MessengerInstance?.Send(msg);
        }

        /// <summary>
        /// Dispose pattern design per Microsoft recommendation (comment per MS on weak referencing)
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing) {
            // The flag makes every Dispose call after the first a no-op.
            if (!_isDisposed) {
                // Cleanup runs only on explicit disposal, not from the finalizer.
                if (disposing) Cleanup();

                _isDisposed = true;
            }
        }

        ~ReactiveObservableBase() {
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            // Suppressing finalization stops the finalizer from later running Dispose(false) on an
            // object that is already disposed.
            GC.SuppressFinalize(this);
        }
    }
}
