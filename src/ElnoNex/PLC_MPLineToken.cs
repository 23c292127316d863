using System;

using UTILS;


namespace ElnoNex
{
  public class PLC_MPLineToken
  {
    public enum Type { EMPTY, INS_TYPE, OPERAND, COMMENT, invalid, UNDEFINED = EMPTY };

    public Type Type_ { get; protected set; }
    public string TokenText_ { get; protected set; }
    public string Comment_ { get; protected set; }
    public PLC_Instruction.InsType InsType_ { get; protected set; } = PLC_Instruction.InsType.invalid;
    public PLC_Operand Operand_ { get; protected set; }

    // (tokenText == null) means that no real token was found, but this LadderMPElement is necessary to maintain a valid text structure (the left side of the comment)
    // if tokenText is not null, it can consist of 'white spaces' only (neccessary only for calculating comment row position)
    // the instruction and operand can be null (valid cases)
    public PLC_MPLineToken(Type expectedType, string tokenText)
    {
      TokenText_ = tokenText;

      if (expectedType == Type.COMMENT && tokenText != null)
      {
        Comment_ = tokenText;
        Type_    = Type.COMMENT;
        return;
      }

      // Null or empty text leaves Type_ at its default EMPTY, which is the same value as
      // UNDEFINED.
      if (string.IsNullOrEmpty(tokenText))
        return;

      if (expectedType == Type.INS_TYPE)
      {
        InsType_ = PLC_Instruction.GetInsType(tokenText);
        // Only instruction types from LD to ORPB are accepted. Outside that range InsType_ still
        // holds the looked-up value, but the token is invalid.
        Type_    = (InsType_.IsInInterval(PLC_Instruction.InsType.LD, PLC_Instruction.InsType.ORPB) ? Type.INS_TYPE : Type.invalid);
        return;
      }

      if (expectedType == Type.OPERAND)
      {
        Operand_ = PLC_Operand.GetNewOperand(tokenText);
        Type_    = ((Operand_?.IsValidForRead() ?? false) ? Type.OPERAND : Type.invalid);
        return;
      }

      Type_ = Type.invalid;
    }

    public PLC_MPLineToken(string tokenText, bool isComment)
    {
      TokenText_ = tokenText;

      if (isComment && tokenText != null)
      {
        Comment_ = tokenText;
        Type_    = Type.COMMENT;
        return;
      }

      // The lookups below use the converted text, while TokenText_ keeps the raw text.
      string dispTokenText = (tokenText != null ? PLC_DisplayCharOperations.ToSmartPLC_DiplayCodeStringFromOperandString(tokenText, forward: false) : null);
      if (string.IsNullOrEmpty(dispTokenText))
        return;

      // Without an expected type, the text is tried as an instruction first, then as an operand.
      InsType_ = PLC_Instruction.GetInsType(dispTokenText);
      if (InsType_.IsInInterval(PLC_Instruction.InsType.LD, PLC_Instruction.InsType.ORPB))
      {
        Type_ = Type.INS_TYPE;
        return;
      }

      // Clearing the instruction type means an operand token never reports one.
      InsType_ = PLC_Instruction.InsType.invalid;
      Operand_ = PLC_Operand.GetNewOperand(dispTokenText);
      if (Operand_?.IsValidForRead() ?? false)
      {
        Type_ = Type.OPERAND;
        return;
      }

      Operand_ = null;
      Type_     = Type.invalid;
    }
  }
}
