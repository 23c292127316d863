/*
 * Keeps an index for a ladder program from each operand address to the blocks and operand
 * positions that use it, plus the set of END blocks. AddBlock stores each block's operand list in
 * blocks_ and counts every entry in used_. RemoveBlock replays that stored list, so it undoes
 * exactly what was added even if the block's instruction has changed since. Every change sets
 * changed_, and notify turns it into per-operand notifications, two PropertyChanged events and one
 * Reset. The *NotifyOnce methods raise notifyOnceDepth_ so that nested work notifies once, at the
 * outermost end. After PrepareToDie the collections are null, the mutators do nothing and the
 * queries return null or -1.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace ElnoNex
{
    /// <summary>
    /// ラダーの各ブロックで使われているオペランド（デバイス）と END 命令の位置を監視する
    /// Counts where each operand is used in the ladder and where the first END is.
    /// </summary>
    public class OperandUsageMonitor : INotifyCollectionChanged, INotifyPropertyChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An operand is a key only while at least one block uses it. When its use count falls
        /// below 1, RemoveBlock drops the entry and calls PrepareToDie on it.
        /// </summary>
        private Dictionary<PLC_Operand, OperandUseInfoWritable> used_ = new Dictionary<PLC_Operand, OperandUseInfoWritable>();
        /// <summary>
        /// Holds, per block, the (operand, operand index) pairs it added. Blocks that stop early in
        /// AddBlock (invalid instruction, non-head MB part) are not keys, so AddBlock accepts them
        /// again later.
        /// </summary>
        private Dictionary<Block, List<KeyValuePair<PLC_Operand, int>>> blocks_ = new Dictionary<Block, List<KeyValuePair<PLC_Operand, int>>>();
        private HashSet<Block> ends_ = new HashSet<Block>();
        private int notifyOnceDepth_;
        /// <summary>
        /// Set by any change and cleared by notify, so a notify with nothing changed raises no
        /// events.
        /// </summary>
        private bool changed_;

        public OperandUsageMonitor()
        {
            ReadOnly = OperandUsageMonitorReadOnly.New(this);
        }

        public OperandUsageMonitorReadOnly ReadOnly { get; private set; }

        public bool IsDead { get { return used_ == null; } }

        public OperandUseInfo this[PLC_Operand op]
        {
            get
            {
                if (op == null || IsDead) { return null; }
                // An operand that no block uses still gets an info object with zero uses. Null
                // comes only from a null operand or a dead monitor.
                return used_.TryGetValue(op, out OperandUseInfoWritable ouiw) ? ouiw.ReadOnly : OperandUseInfo.Zero(op);
            }
        }

        /// <summary>
        /// 最も行番号の小さいEND命令の行番号(0起算)（無ければ -1）
        /// </summary>
        public int LowestRungIdxOfEND
        {
            get { return ends_ == null || ends_.Count < 1 ? -1 : ends_.Min(b => b.Row_); }
        }

        public int LowestBlockRungIdxOfEND
        {
            get { return ends_ == null || ends_.Count < 1 ? -1 : ends_.Min(b => b.BlockRow_); }
        }

        public List<OperandUseInfo> GetListOfUsed(PLC_Operand.OpType opt)
        {
            return used_?.Where(kv => kv.Key.Type_ == opt).OrderBy(kv => kv.Key.Value_).Select(kv => kv.Value.ReadOnly).ToList();
        }

        public Dictionary<PLC_Operand, OperandUseInfo> GetDictionaryOfUsed(PLC_Operand.OpType opt)
        {
            return used_?.Where(kv => kv.Key.Type_ == opt).ToDictionary(kv => kv.Key, kv => kv.Value.ReadOnly);
        }

        public void AddBlock(Block blk)
        {
            // A block already in blocks_ is ignored, so adding the same block twice does not
            // double its counts.
            if (IsDead || blk == null || blk.IsDead || blocks_.ContainsKey(blk)) { return; }

            if (blk.BlockType_ == Block.BlockType.END)
            {
                ends_.Add(blk);
                changed_ = true;
            }

            PLC_Instruction ins = blk.Ins_;
            // Only the HEAD part of a multi-block is indexed, so KEEP or JOG is counted once
            // rather than once per part.
            if (ins == null || !ins.IsValid_ || (blk.BlockType_ == Block.BlockType.MB && blk.BlockMBType_ != Block.BlockMBType.HEAD))
            {
                notify();
                return;
            }

            var ops = new List<KeyValuePair<PLC_Operand, int>>();
            IReadOnlyList<PLC_Operand> opList = ins.GetOperands();
            for (int i = 0; i < opList.Count; i++)
            {
                // GetTimerCounterHackOperand may swap the operand according to the instruction
                // type and index. N operands are constants and are never indexed.
                PLC_Operand op = opList[i]?.GetTimerCounterHackOperand(ins.Type_, i, false);
                if (op == null || op.Type_ == PLC_Operand.OpType.N) { continue; }

                // A long operand takes two addresses, so both are recorded: a long operand at
                // value 10 adds 10 and 11, each with the same operand index i.
                ops.Add(new KeyValuePair<PLC_Operand, int>(new PLC_Operand(op.Type_, op.Value_), i));
                if (op.IsLong_) { ops.Add(new KeyValuePair<PLC_Operand, int>(new PLC_Operand(op.Type_, op.Value_ + 1), i)); }
            }
            blocks_[blk] = ops;

            foreach (var kv in ops)
            {
                if (!used_.TryGetValue(kv.Key, out OperandUseInfoWritable ouiw))
                {
                    ouiw = OperandUseInfoWritable.New(kv.Key, this);
                    used_[kv.Key] = ouiw;
                }
                ouiw.Add(new OperandUseInfo.BlockAndOpIdx(kv.Value, blk));
                changed_ = true;
            }
            notify();
        }

        public void RemoveBlock(Block blk, bool doNotify)
        {
            if (IsDead || blk == null) { return; }

            if (ends_.Remove(blk)) { changed_ = true; }

            if (blocks_.TryGetValue(blk, out var ops))
            {
                blocks_.Remove(blk);
                foreach (var kv in ops)
                {
                    if (!used_.TryGetValue(kv.Key, out OperandUseInfoWritable ouiw)) { continue; }
                    ouiw.Remove(blk);
                    if (ouiw.UsedTimes < 1)
                    {
                        used_.Remove(kv.Key);
                        ouiw.PrepareToDie();
                    }
                }
                changed_ = true;
            }
            // With doNotify false, the change stays pending in changed_ until a later notify.
            if (doNotify) { notify(); }
        }

        public void AddBlockListNotifyOnce(IEnumerable<Block> blkList)
        {
            // AddBlock's own notify calls return early while the depth is raised, and notifyOnce
            // sends one notification after the whole list.
            notifyOnce(() => { foreach (Block b in blkList) { AddBlock(b); } });
        }

        public void RemoveBlockListNotifyOnce(IEnumerable<Block> blkList)
        {
            notifyOnce(() => { foreach (Block b in blkList) { RemoveBlock(b, true); } });
        }

        public void AddBlockRungListNotifyOnce(IEnumerable<BlockRung> brList)
        {
            // Nesting works because the depth is a counter: the inner AddBlockListNotifyOnce only
            // lowers it back to 1, so its notify stays silent.
            notifyOnce(() => { foreach (BlockRung br in brList) { AddBlockListNotifyOnce(br.GetBlockList()); } });
        }

        public void RemoveBlockRungListNotifyOnce(IEnumerable<BlockRung> brList)
        {
            notifyOnce(() => { foreach (BlockRung br in brList) { RemoveBlockListNotifyOnce(br.GetBlockList()); } });
        }

        // monitors again all blocks of the rungs
        public void DoMonitNotifyOnce(IEnumerable<BlockRung> brList)
        {
            notifyOnce(() =>
            {
                // Clears and re-adds inside one notifyOnce, so listeners see one Reset instead of
                // an empty state followed by the new one.
                clearAll();
                AddBlockRungListNotifyOnce(brList);
            });
        }

        public void Clear()
        {
            if (IsDead) { return; }
            clearAll();
            notify();
        }

        public void PrepareToDie()
        {
            if (IsDead) { return; }
            clearAll();
            // Setting used_ to null is what makes IsDead true. The events are cleared so listeners
            // are no longer referenced.
            used_ = null;
            blocks_ = null;
            ends_ = null;
            CollectionChanged = null;
            PropertyChanged = null;
        }

        private void clearAll()
        {
            foreach (var ouiw in used_.Values) { ouiw.PrepareToDie(); }
            used_.Clear();
            blocks_.Clear();
            ends_.Clear();
            // Marks a change even when everything was already empty, so Clear on a live monitor
            // notifies whenever no batch is open.
            changed_ = true;
        }

        private void notifyOnce(System.Action action)
        {
            if (IsDead) { return; }
            notifyOnceDepth_++;
            try { action(); }
            finally { notifyOnceDepth_--; }
            notify();
        }

        private void notify()
        {
            if (notifyOnceDepth_ > 0 || !changed_ || IsDead) { return; }
            changed_ = false;

            foreach (var ouiw in used_.Values) { ouiw.NotifyChanged(); }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LowestRungIdxOfEND)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LowestBlockRungIdxOfEND)));
            // Reset is used because the changes are not itemized, so listeners have to reread the
            // whole collection.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
