/*
 * Wraps a Dictionary as an ObservableCollection of KVP items so that a view can bind to and edit
 * the pairs. Each KVP raises PropertyChanged when its Key or Value actually changes. It supports
 * IEditableObject by backing up the value on BeginEdit and restoring it on CancelEdit. The wrapper
 * copies the dictionary's pairs once at construction and keeps the dictionary itself.
 * SendItemsToDictionary hands every item, with its flag, to ItemToDictionary.
 */
namespace UTILS
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;

    public class KVP<TKEY, TVALUE> : INotifyPropertyChanged, IEditableObject
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public KVP(KeyValuePair<TKEY, TVALUE> kvp)
        {
            key_ = kvp.Key;
            value_ = kvp.Value;
        }

        public KVP(KVP<TKEY, TVALUE> kvp)
        {
            key_ = kvp.Key;
            value_ = kvp.Value;
        }

        public KVP(TKEY key, TVALUE value)
        {
            key_ = key;
            value_ = value;
        }

        public TKEY Key
        {
            get { return key_; }
            protected set 
            {
                // Same null-then-Equals rule as ClassUtils.SetProperty: a null key matches only a
                // null value, and an equal key raises no event.
                if (null == key_)
                {
                    if (null == value)
                    {
                        return;
                    }
                }
                else if (key_.Equals(value))
                {
                    return;
                }
                key_ = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Key"));
            }
        }
        public TVALUE Value
        { 
            get { return value_; }
            set 
            {
                if (null == value_)
                {
                    if (null == value)
                    {
                        return;
                    }
                }
                else if (value_.Equals(value))
                {
                    return;
                }
                value_ = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
            }
        }

        /// <summary>
        /// Only the value is backed up, so CancelEdit restores Value and leaves Key as it is.
        /// </summary>
        public void BeginEdit()
        { bkpValue_ = value_; isEdit = true; }
        public void EndEdit()
        { isEdit = false; }
        public void CancelEdit()
        {
            if(isEdit)
            {
                // Restoring through the Value setter raises PropertyChanged only if the current
                // value differs from the backup; without a prior BeginEdit this branch is skipped.
                Value = bkpValue_;
                isEdit = false;
            }
        }

        private TKEY key_;
        private TVALUE value_;
        private TVALUE bkpValue_;
        private bool isEdit;
    }

    public partial class OCDictionaryWrapper<TKEY, TVALUE> : ObservableCollection<KVP<TKEY,TVALUE>>
    {
        protected OCDictionaryWrapper(Dictionary<TKEY, TVALUE> dict)
        {
            if(null == dict)
            {
                throw new System.ArgumentNullException("Dictionary can not be null!!!");
            }
            foreach (var kvp in dict)
            {
                // Filling Items, the inner list, bypasses ObservableCollection.Add, so no
                // CollectionChanged events fire while the wrapper is built.
                Items.Add(new KVP<TKEY, TVALUE>(kvp));
            }
            dict_ = dict;
        }
        public static OCDictionaryWrapper<TKEY, TVALUE> Wrap(Dictionary<TKEY, TVALUE> dict)
        {
            if (null == dict)
            {
                // Returns null instead of throwing, so only derived classes calling the protected
                // constructor reach its null check.
                return null;
            }
            return new OCDictionaryWrapper<TKEY, TVALUE>(dict);
        }
        public Dictionary<TKEY, TVALUE> WrappedDictionary { get { return dict_; } }

        public void SendItemsToDictionary(bool doAddNewItems)
        {
            foreach(var kvp in Items)
            {
                ItemToDictionary(kvp, doAddNewItems);
            }
        }

        private Dictionary<TKEY, TVALUE> dict_;
    }

}
