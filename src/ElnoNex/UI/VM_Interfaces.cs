/*
 * Lets an object register and unregister TUpdater instances.
 */
using static ElnoNex.UI.TExtension;

namespace ElnoNex.UI
{
    public interface IHaveTUpdaterList
    {
        void AddToTUpdaterList(TUpdater tUpdater);
        void RemoveFromTUpdaterList(TUpdater tUpdater);
    }
}
