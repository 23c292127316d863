/*
 * Wraps one timer instruction from a PLC program. The private constructor accepts an instruction
 * only when its type is in PLC_Instruction.GroupTimer_ and its first operand value lies in 0..99.
 * A rejected instruction leaves every property null or -1, and New then returns null. An accepted
 * instruction gets a T operand with the same number and keeps the instruction's text. Equality and
 * hashing both go through the wrapped instruction.
 */
using System;
using System.Linq;
using UTILS;

namespace ElnoNex.UI
{
    public class PLCTimerInfo
    {
        public string                      Text            { get; }
        public PLC_Instruction?            TimerInstruction{ get; }
        public PLC_Operand?                OperandT        { get; }
        /// <summary>
        /// A missing instruction reports InsType.invalid rather than null.
        /// </summary>
        public PLC_Instruction.InsType     TimerType       { get => TimerInstruction?.Type_ ?? PLC_Instruction.InsType.invalid; }
        public int                         TimerNumber     { get; }

        private PLCTimerInfo(PLC_Instruction? timerInstruction)
        {
            PLC_Instruction.InsType? insType_ = timerInstruction?.Type_;
            if(insType_ == null) { insType_ = PLC_Instruction.InsType.invalid;}

            // A missing instruction or first operand gives -1, which then fails the interval
            // check. An operand of 100 is rejected the same way.
            int timerNumber = timerInstruction?.Oper1_?.Value_ ?? -1;
            if (   Utils.IsNotInInterval(timerNumber, 0, 99)
                || ! PLC_Instruction.GroupTimer_.Contains((PLC_Instruction.InsType)insType_))
            {
                TimerInstruction    = null;
                Text                = null;
                OperandT            = null;
                TimerNumber         = -1;
                return;
            }

            TimerInstruction    = timerInstruction;
            OperandT            = new PLC_Operand(PLC_Operand.OpType.T, timerNumber, islong:false, isFromChars:false);
            Text                = timerInstruction?.ToString();
            TimerNumber         = timerNumber;
        }

        /// <summary>
        /// Only accepted instructions come back from here, so callers never get an instance whose
        /// TimerInstruction is null.
        /// </summary>
        public static PLCTimerInfo? New(PLC_Instruction? timerInstruction)
        {
            PLCTimerInfo timerInfo = new (timerInstruction);
            return timerInfo?.TimerInstruction != null  ?   timerInfo
                                                        :   null;
        }

        public override bool Equals(object? obj)
        {
            if(obj is not PLCTimerInfo ti)    { return false;}
            return PLC_Instruction.Equals(TimerInstruction, ti.TimerInstruction);
        }
        public bool Equals(PLCTimerInfo? ti)
        {
            if (ti == null) { return false; }
            return PLC_Instruction.Equals(TimerInstruction, ti.TimerInstruction);
        }
        public override int GetHashCode()
        {
            // The hash comes from the instruction; if that is null it falls back to the
            // complemented text hash, and then to 0.
            return TimerInstruction?.GetHashCode() ?? ~Text?.GetHashCode() ?? 0;
        }
    }

}
