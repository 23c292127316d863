/*
 * Exposes an OperandUsageMonitor through a wrapper that offers only queries and change events, so
 * callers can observe operand usage without reaching its mutating members. New wraps a non-null
 * monitor, and each member forwards to it. The null-conditional members fall back to "dead", -1 or
 * null when no monitor is held. Event subscriptions are attached directly to the wrapped monitor's
 * events rather than stored here.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections.Generic;

namespace ElnoNex
{
    public class OperandUsageMonitorReadOnly : System.Collections.Specialized.INotifyCollectionChanged, System.ComponentModel.INotifyPropertyChanged
    {
        //==============================================================
        // プロパティ
        //==============================================================

        //------------------------------
        // インスタンス
        //------------------------------

        // 本体
        private OperandUsageMonitor oum_;

        /// <summary>
        /// Handlers go straight onto the wrapped monitor's own event, so unsubscribing needs the
        /// same delegate instance that was subscribed; with no monitor held, both add and remove
        /// are silently ignored.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                if (oum_ != null)
                {
                    oum_.CollectionChanged += value;
                }
            }
            remove
            {
                if (oum_ != null)
                {
                    oum_.CollectionChanged -= value;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (oum_ != null)
                {
                    oum_.PropertyChanged += value;
                }
            }
            remove
            {
                if (oum_ != null)
                {
                    oum_.PropertyChanged -= value;
                }
            }
        }



        //==============================================================
        // メソッド
        //==============================================================

        protected OperandUsageMonitorReadOnly(OperandUsageMonitor oum)
        {
            oum_ = oum;
        }

        /// <summary>
        /// Returns null instead of a wrapper when given null, so callers must check the result
        /// before use.
        /// </summary>
        public static OperandUsageMonitorReadOnly New(OperandUsageMonitor oum)
        {
            if (oum == null) { return null; }
            return new OperandUsageMonitorReadOnly(oum);
        }

        public bool IsDead
        {
            get
            {
                // With no monitor held this reports true, treating an absent monitor the same as a
                // dead one.
                return oum_?.IsDead ?? true;
            }
        }

        public OperandUseInfo this[PLC_Operand op]
        {
            get
            {
                return oum_[op];
            }
        }
        /// <summary>
        /// 最も行番号の小さいEND命令の行番号(0起算)（無ければ -1）
        /// </summary>
        public int LowestRungIdxOfEND
        {
            get
            {
                return oum_?.LowestRungIdxOfEND ?? -1;
            }
        }
        public int LowestBlockRungIdxOfEND
        {
            get
            {
                return oum_?.LowestBlockRungIdxOfEND ?? -1;
            }
        }

        /// <summary>
        /// Returns null when no monitor is held; otherwise hands back whatever list the wrapped
        /// monitor returns for that operand type.
        /// </summary>
        public List<OperandUseInfo> GetListOfUsed(PLC_Operand.OpType opt)
        {
            return oum_?.GetListOfUsed(opt);
        }

        public Dictionary<PLC_Operand, OperandUseInfo> GetDictionaryOfUsed(PLC_Operand.OpType opt)
        {
            return oum_?.GetDictionaryOfUsed(opt);
        }
    }
}
