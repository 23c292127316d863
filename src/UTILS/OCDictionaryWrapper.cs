namespace UTILS
{
    public partial class OCDictionaryWrapper<TKEY, TVALUE>
    {
        // writes the item's value into the wrapped dictionary; a key not yet there is added only if doAddNewItems
        public void ItemToDictionary(KVP<TKEY, TVALUE> kvp, bool doAddNewItems = true)
        {
            if (null == kvp || null == kvp.Key)
            {
                return;
            }
            if (doAddNewItems || dict_.ContainsKey(kvp.Key))
            {
                dict_[kvp.Key] = kvp.Value;
            }
        }
    }
}
