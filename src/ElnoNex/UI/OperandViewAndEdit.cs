using System.ComponentModel;

namespace ElnoNex.UI
{
    /// <summary>
    /// One operand row of the instruction palette (UILdwInsPalette): the operand text (Value) and its label.
    /// While the row is edited (IsValueAndLabelLocked == false) the label follows the operand typed in Value;
    /// when the row is locked again the label is written to the OperandLabelManager.
    /// </summary>
    public class OperandViewAndEdit : INotifyPropertyChanged
    {
        protected OperandLabelManager olm_;
        protected PLC_Instruction.InsType insType_;
        protected PLC_Operand operand_;
        protected string value_ = "";
        protected string label_ = "";
        protected bool isValid_;
        protected bool isLocked_ = true;

        protected OperandViewAndEdit(int idx, OperandLabelManager olm, PLC_Instruction.InsType it)
        {
            Idx = idx;
            olm_ = olm;
            insType_ = it;
            isValid_ = validate();
        }

        public static OperandViewAndEdit NewOperandViewAndEdit(int idx, OperandLabelManager olm, PLC_Instruction.InsType it)
        {
            return idx < 0 ? null : new OperandViewAndEdit(idx, olm, it);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Index of the operand in the instruction (0..2)</summary>
        public int Idx { get; }

        public PLC_Instruction.InsType InstructionType { get { return insType_; } }

        /// <summary>Operand text, e.g. X0, DM10L, #100</summary>
        public string Value
        {
            get { return value_; }
            set
            {
                value = value ?? "";
                if (value == value_) return;
                value_ = value;
                PLC_Operand op = PLC_Operand.GetNewOperand(PLC_DisplayCharOperations.ToSmartPLC_DiplayCodeStringFromOperandString(value_, false));
                bool isNewOperand = !PLC_Operand.Equals(op, operand_);
                operand_ = op;
                OnPropertyChanged(nameof(Value));
                updateIsValid();
                if (isNewOperand && !isLocked_)
                    SetLabelFromOperand(false);
            }
        }

        /// <summary>Label of the operand (from/to the OperandLabelManager)</summary>
        public string Label
        {
            get { return label_; }
            set
            {
                value = value ?? "";
                if (value == label_) return;
                label_ = value;
                OnPropertyChanged(nameof(Label));
            }
        }

        public bool IsValid { get { return isValid_; } }

        /// <summary>false while the row is edited; locking it writes the label to the OperandLabelManager</summary>
        public bool IsValueAndLabelLocked
        {
            get { return isLocked_; }
            set
            {
                if (value == isLocked_) return;
                isLocked_ = value;
                if (isLocked_)
                    storeLabel();
                OnPropertyChanged(nameof(IsValueAndLabelLocked));
            }
        }

        public void SetOperand(PLC_Operand op)
        {
            operand_ = op;
            value_ = op?.ToString() ?? "";
            OnPropertyChanged(nameof(Value));
            updateIsValid();
            SetLabelFromOperand(false);
        }

        /// <summary>op: the operand of this row, null if the instruction has no operand at Idx. false if the text is no operand.</summary>
        public bool GetOperand(out PLC_Operand op)
        {
            if (Idx >= PLC_Instruction.GetNumOfOperands(insType_))
            {
                op = null;
                return true;
            }
            op = operand_;
            return op != null;
        }

        public void SetInstructionType(PLC_Instruction.InsType it)
        {
            if (it == insType_) return;
            insType_ = it;
            OnPropertyChanged(nameof(InstructionType));
            updateIsValid();
            SetLabelFromOperand(false);
        }

        /// <summary>Shows the label the OperandLabelManager has for the operand.</summary>
        public void SetLabelFromOperand(bool onlyIfLocked)
        {
            if (onlyIfLocked && !isLocked_) return;
            Label = getLabelOfOperand() ?? "";
        }

        protected string getLabelOfOperand()
        {
            if (operand_ == null || Idx >= PLC_Instruction.GetNumOfOperands(insType_)) return null;
            return OperandLabelManager.GetOperandLabel(olm_, insType_, operand_, Idx, null);
        }

        protected void storeLabel()
        {
            string oldLabel = getLabelOfOperand();
            if (oldLabel == null || oldLabel == label_) return;
            OperandLabelManager.SetOperandLabel(olm_, insType_, operand_, Idx, label_);
        }

        protected bool validate()
        {
            if (Idx >= PLC_Instruction.GetNumOfOperands(insType_)) return true;
            return PLC_Instruction.ValidateOperand(insType_, operand_, Idx) == PLC_Instruction.PLCInsRetCode.OK;
        }

        protected void updateIsValid()
        {
            bool valid = validate();
            if (valid == isValid_) return;
            isValid_ = valid;
            OnPropertyChanged(nameof(IsValid));
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
