/*
 * Marks a row and column in either a ladder rung grid or a text, tagged with the kind of source.
 * It converts implicitly from LadderPosition and TextPosition, and compares against both of them.
 * It formats itself one-based for display and zero-based for diagnostics. Equality needs row,
 * column and kind to match. Mixed comparisons succeed only for LADDER_ALL_RUNG against
 * LadderPosition, and only for TEXT against TextPosition.
 */
using System;

using UTILS;


namespace ElnoNex
{
  //this source is temporarily position of any arbitrary source, current requimrement is  that it has 'row' and 'col'
  public struct SourceReferencePosition
  {
    public enum SourceReferencePositionType { NOT_DEFINED, LADDER_ALL_RUNG, LADDER_BLOCK_RUNG, TEXT, invalid };

    public int Row  { get; private set; }
    public int Col  { get; private set; }
    public SourceReferencePositionType Type { get; private set; }

    public bool IsAllRungLadderPosition   => Type == SourceReferencePositionType.LADDER_ALL_RUNG;
    public bool IsBlockRungLadderPosition => Type == SourceReferencePositionType.LADDER_BLOCK_RUNG;
    public bool IsTextPosition   => Type == SourceReferencePositionType.TEXT;

    /// <summary>
    /// Only LADDER_ALL_RUNG, LADDER_BLOCK_RUNG and TEXT lie strictly between the two bounding enum
    /// values, and row and column must be non-negative; IsNotValid is the exact negation of this
    /// test.
    /// </summary>
    public bool IsValid    => ((Type > SourceReferencePositionType.NOT_DEFINED) && (Type < SourceReferencePositionType.invalid)) && (Row >= 0) && (Col >= 0);
    public bool IsNotValid => ((Type <= SourceReferencePositionType.NOT_DEFINED) || (Type >= SourceReferencePositionType.invalid)) || (Row < 0) || (Col < 0);

    public SourceReferencePosition(int r, int c, SourceReferencePositionType referenceType)
    {
      Row  = r;
      Col  = c;
      Type = referenceType;
    }

    public SourceReferencePosition(LadderPosition lp)  : this(lp.ir, lp.ic, SourceReferencePositionType.LADDER_ALL_RUNG) { }
    public SourceReferencePosition(TextPosition tp)    : this(tp.RowIdx, tp.CharIdx, SourceReferencePositionType.TEXT) { }

    /// <summary>
    /// Fails IsValid both through its NOT_DEFINED kind and through its negative row and column.
    /// </summary>
    public static SourceReferencePosition Invalid => new SourceReferencePosition(-1, -1, SourceReferencePositionType.NOT_DEFINED);

    /// <summary>
    /// Adds one to row and column for the user, so ladder Row 0, Col 2 prints "LP[R1, C3]";
    /// NOT_DEFINED and invalid both print with the ND prefix.
    /// </summary>
    public string ToStringUI()
    {
      if (Type == SourceReferencePositionType.LADDER_ALL_RUNG)   return $"LP[R{Row+1}, C{Col+1}]";
      if (Type == SourceReferencePositionType.LADDER_BLOCK_RUNG) return $"BP[R{Row+1}, C{Col+1}]";
      if (Type == SourceReferencePositionType.TEXT) return $"TP[R{Row+1}, C{Col+1}]";
      return $"ND[R{Row+1}, C{Col+1}]";
    }

    public override string ToString()
    {
      if (Type == SourceReferencePositionType.LADDER_ALL_RUNG)   return $"LP[R{Row}, C{Col}]";
      if (Type == SourceReferencePositionType.LADDER_BLOCK_RUNG) return $"BP[R{Row}, C{Col}]";
      if (Type == SourceReferencePositionType.TEXT) return $"TP[R{Row}, C{Col}]";
      return $"ND[R{Row}, C{Col}]";
    }

    /// <summary>
    /// A boxed LadderPosition or TextPosition is first converted by the implicit operators, so it
    /// can only equal a LADDER_ALL_RUNG or TEXT position respectively.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null) return false;
      if (obj is SourceReferencePosition) return Equals((SourceReferencePosition)obj);
      if (obj is LadderPosition) return Equals((SourceReferencePosition)(LadderPosition)obj);
      if (obj is TextPosition) return Equals((SourceReferencePosition)(TextPosition)obj);
      return false;
    }

    public bool Equals(SourceReferencePosition p)
    {
      return (Row == p.Row) && (Col == p.Col) && Type == p.Type;
    }

    /// <summary>
    /// Hashes may collide, which Equals resolves: ladder Row 1, Col 2 and Row 0, Col 12 both give
    /// 12.
    /// </summary>
    public override int GetHashCode()
    {
      if (IsAllRungLadderPosition)
        return 10 * Row + Col;

      // hash te negative numbers, to do not interfere with ladder  hashes
      if (IsTextPosition)
        return -(Row * 10007 + Col);

      // Covers block-rung, NOT_DEFINED and invalid kinds; Invalid (-1, -1) hashes to -1 here.
      return (Row + 1) * (21113) + Col;
    }

    public static bool operator ==(SourceReferencePosition p1, SourceReferencePosition p2)
    {
      return  p1.Row == p2.Row && p1.Col == p2.Col && p1.Type == p2.Type;
    }

    public static bool operator !=(SourceReferencePosition p1, SourceReferencePosition p2)
    {
      return !(p1 == p2);
    }

    public static bool operator ==(SourceReferencePosition srp, LadderPosition lp)
    {
      // A LADDER_BLOCK_RUNG position never equals a LadderPosition, even with the same row and
      // column.
      return (srp.IsAllRungLadderPosition && srp.Row == lp.ir && srp.Col == lp.ic);
    }

    public static bool operator !=(SourceReferencePosition srp, LadderPosition lp)
    {
      return !(srp == lp);
    }

    public static bool operator ==(LadderPosition lp, SourceReferencePosition srp)
    {
      return (srp.IsAllRungLadderPosition && srp.Row == lp.ir && srp.Col == lp.ic);
    }

    public static bool operator !=(LadderPosition lp, SourceReferencePosition srp)
    {
      return !(srp == lp);
    }

    public static bool operator ==(SourceReferencePosition srp, TextPosition tp)
    {
      return (srp.IsTextPosition && srp.Row == tp.RowIdx && srp.Col == tp.CharIdx);
    }

    public static bool operator !=(SourceReferencePosition srp, TextPosition tp)
    {
      return !(srp == tp);
    }

    public static bool operator ==(TextPosition tp, SourceReferencePosition srp)
    {
      return (srp.IsTextPosition && srp.Row == tp.RowIdx && srp.Col == tp.CharIdx);
    }

    public static bool operator !=(TextPosition tp, SourceReferencePosition srp)
    {
      return !(srp == tp);
    }

    /// <summary>
    /// Conversions always produce LADDER_ALL_RUNG or TEXT; a LADDER_BLOCK_RUNG position can only
    /// come from the three-argument constructor.
    /// </summary>
    public static implicit operator SourceReferencePosition(LadderPosition lp) => new SourceReferencePosition(lp.ir, lp.ic, SourceReferencePositionType.LADDER_ALL_RUNG);

    public static implicit operator SourceReferencePosition(TextPosition tp) => new SourceReferencePosition(tp.RowIdx, tp.CharIdx, SourceReferencePositionType.TEXT);
  }
}
