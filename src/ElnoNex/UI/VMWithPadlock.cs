/*
 * Queues property-change names under padlock_ while values are set, and raises PropertyChanged
 * later from EmitEvents_Lock, after that method has released the lock. Derived classes call
 * NotPulbicSetProperty inside lock(padlock_) and then EmitEvents_Lock, or they pass their work to
 * LockDoActionAndAfterEmitEvents or LockDoFunctionAndAfterEmitEvents, which do both steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElnoNex.UI
{
    /// <summary>
    /// View-model base: properties are set inside padlock_, their PropertyChanged events are queued
    /// and raised later by EmitEvents_Lock(), outside the lock.
    /// </summary>
    public abstract class VMWithPadlock : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared with derived classes; C# locks are reentrant, so the setter can also be called
        /// inside an outer lock on this object.
        /// </summary>
        protected readonly object padlock_ = new object();

        /// <summary>
        /// Each name appears at most once until the next emit.
        /// </summary>
        private readonly List<string> changedProperties_ = new List<string>();

        /// <summary>
        /// Sets the value inside the lock and queues the change notification.
        /// </summary>
        protected bool NotPulbicSetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            lock (padlock_)
            {
                // An equal value queues nothing and returns false.
                if (EqualityComparer<T>.Default.Equals(field, value)) { return false; }

                field = value;
                // Several sets of one property before an emit give a single event.
                if (!changedProperties_.Contains(propertyName)) { changedProperties_.Add(propertyName); }
                return true;
            }
        }

        /// <summary>
        /// Raises the queued PropertyChanged events.
        /// </summary>
        protected void EmitEvents_Lock()
        {
            string[] names;
            lock (padlock_)
            {
                // The names are copied and cleared under the lock, so any sets during the events
                // are queued for the next emit.
                names = changedProperties_.ToArray();
                changedProperties_.Clear();
            }

            foreach (string name in names)
            {
                // Handlers run on the calling thread, one event per queued name, in the order the
                // names were first queued.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        protected void LockDoActionAndAfterEmitEvents(Action action)
        {
            lock (padlock_)
            {
                // A null action is allowed; pending events are still emitted.
                action?.Invoke();
            }
            EmitEvents_Lock();
        }

        protected T LockDoFunctionAndAfterEmitEvents<T>(Func<T> function)
        {
            T result = default(T);
            lock (padlock_)
            {
                // A null function returns default(T) after emitting.
                if (function != null) { result = function(); }
            }
            EmitEvents_Lock();
            return result;
        }

        protected void PropertyChangedRemoveAllEventSubscribers()
        {
            // Drops every handler at once, for example when the view model is discarded.
            PropertyChanged = null;
        }
    }
}
