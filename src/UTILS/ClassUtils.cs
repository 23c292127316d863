/*
 * Extension helpers for objects that raise PropertyChanged. The SetProperty overloads compare the
 * stored value with the new one, write it only when they differ, then raise PropertyChanged with
 * the given name. One overload lets a callback veto the change, and TrySetPropertyNoEmit writes
 * without raising anything. The RemoveAllEventSubscribers overloads detach every delegate from a
 * handler field passed by ref.
 */
namespace UTILS
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;

    public static class ClassUtils
    {
        public static bool SetProperty<T>(this INotifyPropertyChanged sender, ref T propData, T newValue, string propertyName, PropertyChangedEventHandler propertyChanged)
        {
            // A null stored value counts as equal only to a null new value. Otherwise equality
            // comes from propData.Equals, so reference types without an override compare by
            // identity. Setting "a" over "a" returns false and raises nothing.
            if (null == propData)
            {
                if(null == newValue)
                {
                    return false;
                }
            }
            else if (propData.Equals(newValue))
            {
                return false;
            }
            propData = newValue;
            // The event fires after the field is written, so handlers reading the property see the
            // new value. True means a write happened.
            propertyChanged?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public static bool SetProperty<T>(this INotifyPropertyChanged sender, ref T propData, T newValue, string propertyName, PropertyChangedEventHandler propertyChanged, Func<T,bool> doChangingAction)
        {
            if (null == propData)
            {
                if (null == newValue)
                {
                    return false;
                }
            }
            else if (propData.Equals(newValue))
            {
                return false;
            }
            // The callback runs only when the values differ, and before the write. If it returns
            // false, the field is left unchanged and no event is raised.
            if (false == doChangingAction(newValue))
            {
                return false;
            }
            propData = newValue;
            propertyChanged?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public static bool TrySetPropertyNoEmit<T>(this INotifyPropertyChanged sender, ref T propData, T newValue)
        {
            if (null == propData)
            {
                if (null == newValue)
                {
                    return false;
                }
            }
            else if (propData.Equals(newValue))
            {
                return false;
            }
            // Uses the same comparison as SetProperty, but the caller must raise any notification
            // itself.
            propData = newValue;
            return true;
        }

        // PropertyChangedEventHandlerのすべてのハンドラーを消去する方法
        // https://www.it-swarm.dev/ja/c%23-3.0/propertychangedeventhandlerのすべてのハンドラーを消去する方法/957463157/
        // eventHandler += handler;
        // を実行すると、eventHandler == handlerではなく、
        // !eventHandler.GetInvocationList().Any() == true となる前提の解消法として
        // eventHandler -= handler とすれば eventHandler.GetInvocationList().Any()でEventHandlerがなくなる前提
        public static void RemoveAllEventSubscribers(ref PropertyChangedEventHandler eh)
        {
            // The invocation list is captured before the loop, so removals from eh do not affect
            // the array being iterated. A handler subscribed twice appears twice and is removed
            // twice. Once every entry is gone, eh is null. A null eh does nothing.
            var subscribersArray = eh?.GetInvocationList();
            if (null != subscribersArray)
            {
                foreach (Delegate d in subscribersArray)
                {
                    eh -= (PropertyChangedEventHandler)d;
                }
            }
        }

        public static void RemoveAllEventSubscribers(ref NotifyCollectionChangedEventHandler eh)
        {
            // Same pattern for collection-changed handlers.
            var subscribersArray = eh?.GetInvocationList();
            if (null != subscribersArray)
            {
                foreach (Delegate d in subscribersArray)
                {
                    eh -= (NotifyCollectionChangedEventHandler)d;
                }
            }
        }

        public static void RemoveAllEventSubscribers(ref EventHandler eh)
        {
            // Same pattern for plain EventHandler fields.
            var subscribersArray = eh?.GetInvocationList();
            if (null != subscribersArray)
            {
                foreach (Delegate d in subscribersArray)
                {
                    eh -= (EventHandler)d;
                }
            }
        }

        public static void RemoveAllEventSubscribers<T>(ref EventHandler<T> eh)
        {
            // Same pattern for generic EventHandler fields.
            var subscribersArray = eh?.GetInvocationList();
            if (null != subscribersArray)
            {
                foreach (Delegate d in subscribersArray)
                {
                    eh -= (EventHandler<T>)d;
                }
            }
        }
    }
}
