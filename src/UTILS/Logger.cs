/*
 * Keeps an in-memory, size-capped list of log objects that WPF views can bind to, dropping the
 * oldest entries once the cap is exceeded. Changes to the list and settings happen under lock_.
 * PropertyChanged is raised after the lock is released, naming Logs whenever the list changed.
 * MainLogger gives one lazily created shared logger per log type, and a disabled logger makes Add
 * and AddErrorList ignore input.
 */
namespace UTILS
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Text;
    using System.Windows.Data;

    public class Logger<LOG_CLASS> : INotifyPropertyChanged where LOG_CLASS : class
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public const int DefaultMaxNumberOfLogs = 10000;

        public static Logger<LOG_CLASS>  MainLogger
        {
            get 
            {
                // Static fields are separate for each LOG_CLASS, so each closed logger type gets
                // its own main logger; the lock keeps two threads from both creating one.
                lock (mainLock_)
                {
                    if (null == mainLogger_)
                    {
                        mainLogger_ = new Logger<LOG_CLASS>();
                    }
                    return mainLogger_;
                }
            }
        }

        public Logger()
        {
            logList_ = new List<LOG_CLASS>();
            // Registering lock_ with WPF lets bound views read the list while other threads add to
            // it under the same lock. The call sits in its own non-inlined method so the WPF
            // reference is resolved only when that method is called, inside this try.
            try { EnableCollectionSynchronization(); }
            catch (System.IO.FileNotFoundException) { }   // no WPF (Mono): no views to synchronize with
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void EnableCollectionSynchronization()
        {
            BindingOperations.EnableCollectionSynchronization(logList_, lock_);
        }

        public Logger(int maxNumberOfLogs)
            : this()
        {
            // Zero or negative values are ignored, and the default cap of DefaultMaxNumberOfLogs
            // stays.
            if (maxNumberOfLogs > 0)
            {
                maxNumberOfLogs_ = maxNumberOfLogs;
            }
        }

        public int MaxNumberOfLogs
        { 
            get { return maxNumberOfLogs_; }
            set
            {
                var isUpdated = false;
                lock (lock_)
                {
                    if ((value < 1) || (maxNumberOfLogs_ == value))
                    {
                        return;
                    }
                    maxNumberOfLogs_ = value;
                    // Lowering the cap trims the oldest entries at once: 12 logs with a new cap of
                    // 10 removes the first 2.
                    if (logList_.Count > maxNumberOfLogs_)
                    {
                        logList_.RemoveRange(0, logList_.Count - maxNumberOfLogs_);
                        isUpdated = true;
                    }
                }
                NotifyPropertyChanged("MaxNumberOfLogs");
                if (isUpdated)
                {
                    NotifyPropertyChanged("Logs");
                }
            }
        }

        public bool IsEnabled
        {
            get { return !isDisabled_; }
            set
            {
                lock (lock_)
                {
                    // isDisabled_ holds the inverse of IsEnabled, so being unequal to value means
                    // the state already matches; enabling an enabled logger returns with no event.
                    if (isDisabled_ != value)
                    {
                        return;
                    }
                    isDisabled_ = !value;
                }
                NotifyPropertyChanged("IsEnabled");
            }
        }

        public IReadOnlyList<LOG_CLASS> Logs
        { 
            get
            {
                lock (lock_)
                {
                    // Returns a read-only view over the live list, not a copy, so later additions
                    // show through it.
                    return logList_?.AsReadOnly();
                }
            }
        }

        public void Add(LOG_CLASS log)
        {
            lock (lock_)
            {
                if (isDisabled_ || (null == log))
                {
                    return;
                }
                logList_.Add(log);
                // The list never exceeds the cap between calls, so this removes at most the single
                // oldest entry.
                if(logList_.Count > maxNumberOfLogs_)
                {
                    logList_.RemoveRange(0, logList_.Count - maxNumberOfLogs_);
                }
            }
            NotifyPropertyChanged("Logs");
        }

        public void AddErrorList(IReadOnlyList<LOG_CLASS> logs)
        {
            lock (lock_)
            {
                if (isDisabled_ || null == logs || logs.Count < 1)
                {
                    return;
                }
                if (null == logList_)
                {
                    logList_ = new List<LOG_CLASS>();
                }
                // When the batch alone exceeds the cap, the existing logs are cleared first, and
                // the trim below keeps only the newest part of the batch. Example: cap 3 and a
                // batch of 5 keeps the batch's last 3.
                if (logs.Count > maxNumberOfLogs_)
                {
                    logList_.Clear();
                    logList_.AddRange(logs);
                }
                else
                {
                    logList_.AddRange(logs);
                }
                if (logList_.Count > maxNumberOfLogs_)
                {
                    logList_.RemoveRange(0, logList_.Count - maxNumberOfLogs_);
                }
            }
            NotifyPropertyChanged("Logs");
        }

        public void ClearLogs()
        {
            lock (lock_)
            {
                logList_.Clear();
            }
            NotifyPropertyChanged("Logs");
        }

        public override string ToString()
        {
            // Capacity is a rough guess of 128 characters per line, counting the header and one
            // spare line.
            StringBuilder sb = new StringBuilder((logList_.Count + 2) * 128);
            lock (lock_)
            {
                // maxNumberOfLogs = 999 --> formatIdx = "{0:000}"
                string formatIdx = new string('0', Math.Max(Utils.LOG10(maxNumberOfLogs_), 0) + 1);

                sb.AppendFormat("LOGS[{0}] at {1}{2}", logList_.Count, DateTime.Now.ToString("yyyy-MM-dd_hh:mm:ss.fff"), Environment.NewLine);
                string format = "log[{0:" + formatIdx + "}]: {1}{2}";
                int idx = 0;
                foreach (var log in logList_)
                {
                    if(null == log)
                    {
                        // Null entries still take an index and print as null, so the indexes match
                        // list positions.
                        sb.AppendFormat(format, idx++, "null", Environment.NewLine);
                        continue;
                    }
                    sb.AppendFormat(format, idx++, log.ToString(), Environment.NewLine);
                }
            }
            return sb.ToString();
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static readonly object mainLock_ = new object();
        private static Logger<LOG_CLASS> mainLogger_;

        private List<LOG_CLASS> logList_;
        private int maxNumberOfLogs_ = DefaultMaxNumberOfLogs;
        private bool isDisabled_;
        private readonly object lock_ = new object();
    }

}
