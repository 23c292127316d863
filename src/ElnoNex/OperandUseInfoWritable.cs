/*
 * Records every block and operand index where one PLC operand is used, and exposes a read-only
 * view of that record to the UI. New builds the object, wraps its private list in a read-only
 * collection and creates the OperandUseInfo wrapper. Add and Remove change the list, but the
 * counts raise PropertyChanged only when NotifyChanged is called. PrepareToDie detaches the object
 * and empties it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace ElnoNex
{
    /// <summary>
    /// Where one operand is used; OperandUsageMonitor writes it, the UI sees it through OperandUseInfo
    /// </summary>
    public class OperandUseInfoWritable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private OperandUsageMonitor oum_;
        private ObservableCollection<OperandUseInfo.BlockAndOpIdx> usedInBlocks_ = new ObservableCollection<OperandUseInfo.BlockAndOpIdx>();

        private OperandUseInfoWritable() { }

        public static OperandUseInfoWritable New(PLC_Operand op, OperandUsageMonitor oum)
        {
            // A null operand gives a null result instead of an object.
            if (op == null) { return null; }
            var ouiw = new OperandUseInfoWritable() { Operand = op, oum_ = oum };
            // The wrapper shares the private list, so later Add and Remove calls show through it.
            ouiw.UsedInBlocks = new ReadOnlyObservableCollection<OperandUseInfo.BlockAndOpIdx>(ouiw.usedInBlocks_);
            ouiw.ReadOnly = new OperandUseInfo(ouiw);
            return ouiw;
        }

        public OperandUseInfo ReadOnly { get; private set; }

        public bool IsDead { get; private set; }

        public PLC_Operand Operand { get; private set; }

        public ReadOnlyObservableCollection<OperandUseInfo.BlockAndOpIdx> UsedInBlocks { get; private set; }

        public int UsedTimes { get { return usedInBlocks_.Count; } }

        public int UsedTimesBeforeENDRung
        {
            get
            {
                // With no monitor (for example after PrepareToDie) or a negative END row, every
                // use counts; with END at row 5 and uses in rows 2, 5 and 7, the result is 1.
                int end = oum_?.LowestBlockRungIdxOfEND ?? -1;
                return end < 0 ? UsedTimes : usedInBlocks_.Count(b => b.Block.BlockRow_ < end);
            }
        }

        internal void Add(OperandUseInfo.BlockAndOpIdx bo)
        {
            usedInBlocks_.Add(bo);
        }

        internal void Remove(Block blk)
        {
            // The matches are copied with ToList first, because removing items while enumerating
            // the live collection would throw.
            foreach (var bo in usedInBlocks_.Where(b => b.Block == blk).ToList())
            {
                usedInBlocks_.Remove(bo);
            }
        }

        internal void NotifyChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsedTimes)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsedTimesBeforeENDRung)));
        }

        public void PrepareToDie()
        {
            IsDead = true;
            oum_ = null;
            usedInBlocks_.Clear();
            // Dropping every handler stops any later notification from reaching subscribers.
            PropertyChanged = null;
        }
    }
}
