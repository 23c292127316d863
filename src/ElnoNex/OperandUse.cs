/*
 * Gives UI code a read-only view of an OperandUseInfoWritable: each property forwards to the
 * wrapped object, and event subscriptions attach to that object's PropertyChanged directly. With
 * no wrapped object, the view reports dead, null operand and collection, and -1 counts instead of
 * throwing.
 */
using System.Collections.ObjectModel;

using System.ComponentModel;

namespace ElnoNex
{
    /// <summary>
    /// This is the part of OperandUseInfoWritable visible to UI
    /// </summary>
    public class OperandUseInfo : INotifyPropertyChanged
    {
        private OperandUseInfoWritable ouiw_;

        internal OperandUseInfo(OperandUseInfoWritable ouiw)
        {
            this.ouiw_ = ouiw;
        }

        /// <summary>
        /// Builds a writable record for op with a null second argument and returns its ReadOnly
        /// view, or null if New returns null.
        /// </summary>
        public static OperandUseInfo Zero(PLC_Operand op)
        {
            return OperandUseInfoWritable.New(op, null)?.ReadOnly;
        }


        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Handlers go straight onto the writable object, so its change notifications reach UI
            // subscribers; with nothing wrapped, subscribing does nothing.
            add
            {
                if (ouiw_ != null)
                    ouiw_.PropertyChanged += value;
            }
            remove
            {
                if (ouiw_ != null)
                    ouiw_.PropertyChanged -= value;
            }
        }
        #endregion INotifyPropertyChanged Members

        public bool IsDead
        {
            get
            {
                return ouiw_ ?.IsDead ?? true;
            }
        }

        public PLC_Operand Operand
        {
            get
            {
                return ouiw_ ?.Operand;
            }
        }

        public ReadOnlyObservableCollection<OperandUseInfo.BlockAndOpIdx> UsedInBlocks
        {
            get
            {
                return ouiw_ ?.UsedInBlocks;
            }
        }

        public int UsedTimes
        {
            get
            {
                return ouiw_ ?.UsedTimes ?? -1;
            }
        }

        public int UsedTimesBeforeENDRung
        {
            get
            {
                return ouiw_ ?.UsedTimesBeforeENDRung ?? -1;
            }
        }
        
        /// <summary>
        /// Shows only the before-END count, so an empty view prints -1.
        /// </summary>
        public override string ToString()
        {
            return UsedTimesBeforeENDRung.ToString();
        }
        

        /// <summary>
        /// Pairs a Block with an index; the setters are private, so both values are fixed once
        /// constructed.
        /// </summary>
        public struct BlockAndOpIdx
        {
            public Block Block
            {
                get;
                private set;
            }
            public int Idx
            {
                get;
                private set;
            }
            public BlockAndOpIdx(int idx, Block blk)
            {
                Idx = idx;
                this.Block = blk;
            }

        }
    }
}
