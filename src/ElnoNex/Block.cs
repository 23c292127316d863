/*
 * Models one cell of a ladder rung. A Block holds a type from the blockInfo_ table, a column, an
 * optional PLC_Instruction, optional text, and selection and wire-down flags, and it checks its
 * column and instruction against that table whenever it is created or changed. Instructions that
 * span several vertically stacked cells are grouped by the nested MultiBlock, which turns its
 * member blocks into MB cells with HEAD, optional IN, SPACER and TAIL roles that all share one
 * instruction object. Blocks and multiblock definitions (MBDefine) convert to and from byte lists
 * through ToBin and NewFromBin. A block is retired with PrepareToDie rather than disposal, and
 * IsDead both reports that state and finishes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ElnoNex
{
    using UTILS;

    /// <summary>
    /// New and both Modify overloads refuse the MB type, so a block only becomes MB through
    /// MultiBlock, which sets the multiblock fields directly.
    /// </summary>
    public class Block : ICanPrepareToDie, ICanBeSelected, ICanDoBin
    {
        /// <summary>
        /// Per-type rules: vCols is the inclusive column range a block of this type may sit in, and
        /// vits lists the instruction types it may carry.
        /// </summary>
        public struct BlockInfo // none of the above should be modified so we can let this type be exposed as structure and not a class
        {
            public BlockType blkt;
            public Range vCols; // both ends are valid
            /// <summary>
            /// For WIRE this is left null, which checkValidInsTypeForBlockType reads as "no
            /// instruction allowed". For EMPTY it is a one-element array holding the default
            /// InsType value.
            /// </summary>
            public PLC_Instruction.InsType[] vits; // not important which is set as a first element
            public EnJpText comment;
        }
        /// <summary>
        /// The numeric values index blockInfo_ directly and are written as one byte by ToBin, so
        /// the values and the table order must stay in step.
        /// </summary>
        public enum BlockType : int
        {
            // number of columns is 10
            EMPTY = 0,
            CL = 1,
            CLB = 2,
            CT = 3,
            CTB = 4,
            FE = 5,
            FEB = 6,
            INS = 7,
            ILC = 8,
            MB = 9,
            RE = 10,
            REB = 11,
            WIRE = 12,
            END = 13,
            /// <summary>
            /// Has no blockInfo_ entry, so every lookup is guarded by a check against this value;
            /// PrepareToDie stores it to mark a block as dead.
            /// </summary>
            invalid = 14, // also used as maximum
        }

        /// <summary>
        /// Role of a cell inside a MultiBlock. ToBin packs it into two bits of the flags byte, so
        /// all four values must stay within 0..3.
        /// </summary>
        public enum BlockMBType : int
        {
            // mutliblock types
            HEAD = 0,
            /// <summary>
            /// Middle input, used only by instructions that need more than two blocks.
            /// </summary>
            IN = 1,
            TAIL = 2,
            /// <summary>
            /// Filler cell between the roles, and also the role of every non-MB block.
            /// </summary>
            SPACER = 3
        }

        /// <summary>
        /// Entries are listed in BlockType order, so blockInfo_[(int)t] is the entry for t. For
        /// example, a CT block may sit only in columns 0..8 and may carry AND, LD or OR.
        /// </summary>
        public static readonly Block.BlockInfo[] blockInfo_ = new Block.BlockInfo[]{ // Defines basic properties for all block types.  
          new Block.BlockInfo() { blkt = Block.BlockType.EMPTY, vCols = new Range{ from = 0, to = Ladder.IdxLastCol }, vits = new PLC_Instruction.InsType[1], comment = new EnJpText("Empty", "空白") },
          new Block.BlockInfo() { blkt = Block.BlockType.CL, vCols = new Range{ from = Ladder.IdxLastCol, to = Ladder.IdxLastCol }, vits = new PLC_Instruction.InsType[1] { PLC_Instruction.InsType.OUT }, comment = new EnJpText("Coil", "出力コイル") },
          new Block.BlockInfo() { blkt = Block.BlockType.CLB, vCols = new Range{ from = Ladder.IdxLastCol, to = Ladder.IdxLastCol }, vits = new PLC_Instruction.InsType[1] { PLC_Instruction.InsType.OUB }, comment = new EnJpText("CoilBar", "反転出力コイル") },
          new Block.BlockInfo() { blkt = Block.BlockType.CT, vCols = new Range{ from = 0, to = 8 }, vits = new PLC_Instruction.InsType[3]{ PLC_Instruction.InsType.AND, PLC_Instruction.InsType.LD, PLC_Instruction.InsType.OR }, comment = new EnJpText("Contact", "入力接点") },
          new Block.BlockInfo() { blkt = Block.BlockType.CTB, vCols = new Range{ from = 0, to = 8 }, vits = new PLC_Instruction.InsType[3]{ PLC_Instruction.InsType.ANB, PLC_Instruction.InsType.LDB, PLC_Instruction.InsType.ORB }, comment = new EnJpText("ContactBar", "反転入力接点") },
          new Block.BlockInfo() { blkt = Block.BlockType.FE, vCols = new Range{ from = 0, to = 8 }, vits = new PLC_Instruction.InsType[3]{ PLC_Instruction.InsType.ANF, PLC_Instruction.InsType.LDF, PLC_Instruction.InsType.ORF }, comment = new EnJpText("FallingEdge", "立ち下がりエッジ接点") },
          new Block.BlockInfo() { blkt = Block.BlockType.FEB, vCols = new Range{ from = 0, to = 8 }, vits = new PLC_Instruction.InsType[3]{ PLC_Instruction.InsType.ANFB, PLC_Instruction.InsType.LDFB, PLC_Instruction.InsType.ORFB }, comment = new EnJpText("FallingEdgeBar", "反転立ち下がりエッジ接点") },
          new Block.BlockInfo() { blkt = Block.BlockType.INS, vCols = new Range{ from = 1, to = Ladder.IdxLastCol }, vits = new PLC_Instruction.InsType[6]{ PLC_Instruction.InsType.ADD, PLC_Instruction.InsType.DIV, PLC_Instruction.InsType.LDA, PLC_Instruction.InsType.MOV, PLC_Instruction.InsType.MUL, PLC_Instruction.InsType.SUB }, comment = new EnJpText("Instruction", "命令") },
          new Block.BlockInfo() { blkt = Block.BlockType.ILC, vCols = new Range{ from = Ladder.IdxLastCol, to = Ladder.IdxLastCol }, vits = new PLC_Instruction.InsType[14]{ PLC_Instruction.InsType.CMP, PLC_Instruction.InsType.CNT, PLC_Instruction.InsType.DEC, PLC_Instruction.InsType.DIFD, PLC_Instruction.InsType.DIFU, PLC_Instruction.InsType.INC, PLC_Instruction.InsType.PLS, PLC_Instruction.InsType.RES, PLC_Instruction.InsType.SET, PLC_Instruction.InsType.STA, PLC_Instruction.InsType.TMH, PLC_Instruction.InsType.TMI, PLC_Instruction.InsType.TMR, PLC_Instruction.InsType.TMS }, comment = new EnJpText("Instruction (Last Column Only)", "命令（最後の列のみ）") },
          new Block.BlockInfo() { blkt = Block.BlockType.MB, vCols = new Range{ from = Ladder.IdxLastCol, to = Ladder.IdxLastCol }, vits = new PLC_Instruction.InsType[2]{ PLC_Instruction.InsType.JOG, PLC_Instruction.InsType.KEEP}, comment = new EnJpText("Multi-block Instruction", "マルチブロック命令") },
          new Block.BlockInfo() { blkt = Block.BlockType.RE, vCols = new Range{ from = 0, to = 8 }, vits = new PLC_Instruction.InsType[3]{ PLC_Instruction.InsType.ANP, PLC_Instruction.InsType.LDP, PLC_Instruction.InsType.ORP }, comment = new EnJpText("RaisingEdge", "立ち上がりエッジ接点") },
          new Block.BlockInfo() { blkt = Block.BlockType.REB, vCols = new Range{ from = 0, to = 8 }, vits = new PLC_Instruction.InsType[3]{ PLC_Instruction.InsType.ANPB, PLC_Instruction.InsType.LDPB, PLC_Instruction.InsType.ORPB }, comment = new EnJpText("RaisingEdgeBar", "反転立ち上がりエッジ接点") },
          new Block.BlockInfo() { blkt = Block.BlockType.WIRE, vCols = new Range{ from = 0, to = Ladder.IdxLastCol }, comment = new EnJpText("Wire", "電線") },
          new Block.BlockInfo() { blkt = Block.BlockType.END, vCols = new Range{ from = Ladder.IdxLastCol, to = Ladder.IdxLastCol }, vits = new PLC_Instruction.InsType[1] { PLC_Instruction.InsType.END }, comment = new EnJpText("End of program", "プログラムの終了") }
        };

        /// <summary>
        /// Owning rung. The row is read through it, so a detached block reports row -1.
        /// </summary>
        protected BlockRung rung_;
        protected BlockType blkt_;
        protected PLC_Instruction ins_;
        /// <summary>
        /// Set only by MultiBlock; non-null means this cell belongs to that multiblock.
        /// </summary>
        protected MultiBlock mb_;
        protected bool selected_;
        /// <summary>
        /// Meaningful only below the last column; every setter clamps it to false at
        /// Ladder.IdxLastCol.
        /// </summary>
        protected bool wireRightSideDown_;
        protected string text_;
        protected int col_ = -1; // specifies the column *inside* its rung. After changing this ensure that rung knows about that the change
        /// <summary>
        /// Every non-MB block keeps SPACER here; NewFromBin rejects any other role on a non-MB
        /// type.
        /// </summary>
        protected BlockMBType blkMBt_ = BlockMBType.SPACER;

        private Block() { }
        /// <summary>
        /// Returns null instead of throwing when blkt is MB or out of range, when col is outside
        /// the type's vCols, or when ins does not fit the type. For example, CT at column 9 fails
        /// because CT allows only 0..8. The row is not stored here; it comes from br.
        /// </summary>
        public static Block New(BlockRung br, int col, Block.BlockType blkt, bool hasWireRightSideDown = false, PLC_Instruction ins = null)
        {
            // MB is refused because only MultiBlock.New can build multiblock cells with their
            // shared instruction and roles.
            if ((int)blkt < 0 || blkt == Block.BlockType.MB || (int)blkt >= (int)Block.BlockType.invalid)
                return null;
            Range vCols = Block.blockInfo_[(int)blkt].vCols;
            if (!vCols.IsValueInRange(col))
                return null;
            if (!Block.checkValidInsTypeForBlockType(blkt, ins))
                return null;
            return new Block()
            {
                blkt_ = blkt,
                col_ = col,
                // row must be set separately by br
                rung_ = br,
                ins_ = ins,
                mb_ = null,
                wireRightSideDown_ = (hasWireRightSideDown && col < Ladder.IdxLastCol),
                blkMBt_ = BlockMBType.SPACER,
                selected_ = false,
            };
        }

        /// <summary>
        /// A block is alive while its type is a real table entry. If it is marked invalid but still
        /// holds leftover state, the getter cleans it up by calling PrepareToDie again before
        /// reporting true.
        /// </summary>
        public bool IsDead // mostly replacement for IDisposable as IDisposable does not work well in ObserveableCollection
        {
            get
            {
                if ((int)blkt_ < 0 || (int)blkt_ >= (int)BlockType.invalid)
                {
                    if (text_ != null || ins_ != null || mb_ != null || blkt_ != BlockType.EMPTY || blkMBt_ != BlockMBType.SPACER)
                    {
                        PrepareToDie();
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// doEmpty(false, true) detaches only this cell when it is a SPACER, but dismantles the
        /// whole multiblock when the cell is HEAD, IN or TAIL. The type is set to invalid last,
        /// because doEmpty itself sets it back to EMPTY.
        /// </summary>
        public void PrepareToDie()
        {
            doEmpty(false, true);
            rung_ = null;
            blkt_ = BlockType.invalid;
        }

        // ICanDoBin
		// has to serialize:
		// Block.BlockType blkt_;
		// int col_ = -1;
        // uint8 BlockMBType blkMBt_ default BlockMBType.SPACER
        // bool wireRightSideDown_
        // bool selected_ = false;
		// PLC_Instruction ins_;
        // string text_ default null
        //
		// order is like this:
		// byte blkt from type
		// byte col, unless -1, in which case write 0xFF
		// byte FlagsByte3
        //		[7-5] NOT USED			- 0
		//		[4-3] enum blkMBt_	(2 bits)
		// 		[2] bit hasText			- !IsNullOrEmpty(text_)
		//		[1] bit selected_		- selected_  
		//		[0] bit wireRightSideDown - wireRightSideDown_
		// if hasText then
		//		- string text_
		// if (blkt == BlockType.EMPTY || blkt == BlockType.WIRE)
		//		return
		// else if (ins_ == null)
		//		internal error, every other block type must carry an instruction, thus return null
		// ins_.toBin()


	    // ICanDoBin
		public List<byte> ToBin()
		{
			// Returns null for a dead block, for a non-EMPTY, non-WIRE block without an
			// instruction, or when the instruction serializes to nothing. For example, a selected
			// CT block at column 3 with no text writes 3, 3, 0x02 and then the instruction bytes.
			if (this.IsDead)
                return null;
            List<byte> alb = new List<byte>(32);
            {
                byte b = (byte)blkt_;
                alb.Add(b);
            }
            {
                // 255 marks an unset column (-1); NewFromBin maps it back.
                byte b = (col_ < 0 ? (byte)255 : (byte)col_);
                alb.Add(b);
            }
            bool hasText = (text_ != null && text_.Length > 0);
            {
                // Example: an MB TAIL cell (role 2) with text and nothing else gives (2 << 3) | 4
                // = 20.
                byte b = (byte)(((int)blkMBt_ << 3) | (hasText ? 4 : 0) | (selected_ ? 2 : 0) | (wireRightSideDown_ ? 1 : 0));
                alb.Add(b);
            }
            if (hasText)
            {
                Utils.AddString(alb, text_);
            }
            // Only these two types may be written without an instruction.
            if ((blkt_ == BlockType.EMPTY) || (blkt_ == BlockType.WIRE))
            {
                return alb;
            }
            else if (ins_ == null)
            {
                return null;
            }
            List<byte> alb2 = ins_.ToBin();
            if (alb2 == null || alb2.Count < 1)
                return null;
            alb.AddRange(alb2);
            return alb;
		}

		// ICanDoBin
		public BinDataType GetBinDataType()
		{
			return BinDataType.BLOCK;
		}

		// ICanDoBin
		// NewFromBin should not check for any beginning or ending ranges from binData
		// user of this function with substantial FromBin data had to perform checks before calling this / constructor / static ctor New
		// index gets the new value pointing to the next data after currect - so that multiple data items can be parsed in a row
		public static Block NewFromBin(List<byte> binData, ref int index)
		{
            // Needs at least three bytes from index on: type, column and flags. index moves
            // forward only on success, so a failed parse leaves it where it was and the caller can
            // report the position.
            if (binData == null || index < 0 || binData.Count <= index + 2 || binData[index] >= (int)BlockType.invalid)
                return null;
            BlockType bl_from = (BlockType)binData[index];
            int col_from = binData[index + 1];
            if (col_from == 255)
                col_from = -1;
            // Shifting out the three low flag bits leaves the role plus the unused bits 5-7. Any
            // set unused bit makes the value exceed 3, so the data is rejected. For example, 0x1C
            // gives 3 (SPACER) with the text bit set.
            int flags = binData[index + 2] >> 3;
            if (flags < 0 || flags > 3)
                return null;
            BlockMBType blk_mbt = (BlockMBType)flags;
            // Only an MB cell may carry a HEAD, IN or TAIL role.
            if (blk_mbt != BlockMBType.SPACER && bl_from != BlockType.MB)
                return null;
            flags = binData[index + 2];
            bool hasText = (flags & 4) == 4;
            bool selected_from = (flags & 2) == 2;
            // The wire-down flag is dropped for a block in the last column, matching the clamp in
            // the setters.
            bool wire_down_from = (flags & 1) == 1 && col_from < Ladder.IdxLastCol;
            string txt_from = null;
            // i1 is a working cursor, copied into index only when the whole block parsed.
            int i1 = index + 3;
            if (hasText)
            {
                if (!Utils.GetString(binData, out txt_from, ref i1))
                    return null;
            }
            if ((bl_from == BlockType.EMPTY) || (bl_from == BlockType.WIRE))
            {
                // mb_ is never restored here; the multiblock links are rebuilt separately, for
                // example through MultiBlock.NewOnPresetBlocks.
                Block blk1 = new Block()
                {
                    blkt_ = bl_from,
                    col_ = col_from,
                    rung_ = null, // must be set by rung after creation
                    ins_ = null, // very important to set this to null
                    mb_ = null,
                    wireRightSideDown_ = wire_down_from,
                    blkMBt_ = blk_mbt,
                    selected_ = selected_from,
                    text_ = txt_from,
                };
                index = i1;
                return blk1;
            }
            else
            {
                // Every type except EMPTY and WIRE must be followed by a parseable instruction.
                PLC_Instruction ins_from = PLC_Instruction.NewFromBin(binData, ref i1);
                if (ins_from == null)
                    return null; // let it fail
                Block blk2 = new Block()
                {
                    blkt_ = bl_from,
                    col_ = col_from,
                    rung_ = null, // must be set by rung after creation
                    ins_ = ins_from, // very important to set this to ins_from
                    mb_ = null,
                    wireRightSideDown_ = wire_down_from,
                    blkMBt_ = blk_mbt,
                    selected_ = selected_from,
                    text_ = txt_from,
                };
                index = i1;
                return blk2;
            }
		}
		
		// ICanDoBin
        // this version checks that all of binData was consumed
		public static Block NewFromBin(List<byte> binData)
		{
            // Succeeds only when exactly one block fills the whole list; trailing bytes count as
            // an error.
            if (binData == null || binData.Count < 1)
                return null;
            int index = 0;
            Block blk = NewFromBin(binData, ref index);
            if (blk == null || index != binData.Count)
                return null;
            return blk;
		}


        /// <summary>
        /// Sets only this block's own flag; the rung's selection is combined in IsSelected.
        /// </summary>
        public void Select()
        {
            selected_ = true;
        }
        public void Deselect()
        {
            selected_ = false;
        }

		public bool IsSelected 
		{
            // A block counts as selected when it or its whole rung is selected. Deselecting the
            // block therefore has no visible effect while the rung stays selected.
            get { 
                if (rung_ == null)
                    return selected_;
                return selected_ || rung_.IsSelected;
            }
			set {
				if (value)
                    Select();
                else
                    Deselect();
			}
		}
		public BlockRung Rung_
        {
            get
            {
                return rung_;
            }
            set
            {
                rung_ = value;
            }
        }
		/// <summary>
		/// Both row properties come from the rung; a detached block gives -1.
		/// </summary>
		public int Row_
		{
			get {
				if (rung_ != null)
					return rung_.Row_;
				return -1;
			}
		}

		public int BlockRow_ { 
			get {
				if (rung_ != null)
					return rung_.BlockRow_;
				return -1;
			}
		}
		
		public int Col_ { 
			get {
				return col_;
			}
            // Ignored on a dead block, which also keeps blkt_ from being invalid when it indexes
            // the table. An out-of-range value stores -1 instead of failing: for a CT block, 8 is
            // kept but 9 becomes -1. The rung is not told about the change.
            set
            {
                if (IsDead)
                    return;
                if (!Block.blockInfo_[(int)blkt_].vCols.IsValueInRange(value))
                    col_ = -1;
                else
                    col_ = value; // make sure you also call rung.ColChanged after this
            }
		}

		/// <summary>
		/// Gives (-1, -1) when the block is detached or its column is unset, so callers can test
		/// one value.
		/// </summary>
		public LadderPosition Pos_ { 
			get {
				if (rung_ == null || col_ < 0)
					return new LadderPosition(-1, -1);
				return new LadderPosition(rung_.Row_, col_);
			}
		}
		
		/// <summary>
		/// May be shared: multiblock cells all point at the same instruction, and Modify(Block)
		/// copies the reference.
		/// </summary>
		public PLC_Instruction Ins_ { 
			get {
				return ins_;
			}
		}

		public MultiBlock MB_ { 
			get {
				return mb_;
			}
		}
		
		public string Text_ { 
			get {
				return text_;
			}
			set {
				text_ = value;
			}
		}

		public Block.BlockType BlockType_ { 
			get {
				return blkt_;
			}
		}

		public Block.BlockMBType BlockMBType_ { 
			get {
				return blkMBt_;
			}
		}

		public bool IsEmpty_ {
			get {
                return blkt_ == BlockType.EMPTY;
			}
		}

		/// <summary>
		/// A selected or wire-down EMPTY cell, or one with text, still carries information and is
		/// not default.
		/// </summary>
		public bool IsDefault_ {  // for reading purposes, this block does not contain any info
			get {
				if (selected_ || wireRightSideDown_)
					return false;
				if (text_ != null && text_.Length > 0)
					return false;
                return blkt_ == BlockType.EMPTY;
			}
		}

		/// <summary>
		/// An MB cell whose multiblock has been dismantled has already been reset to EMPTY, so both
		/// conditions normally agree.
		/// </summary>
		public bool IsMultiBlock_ {
			get {
				return  blkt_ == BlockType.MB && mb_ != null;
			}
		}
		
		public bool IsWireRightSideDown_ {
			get {
				return wireRightSideDown_;
			}
			set {
				wireRightSideDown_ = (value && col_ < Ladder.IdxLastCol);
			}
		}

		public bool HasWireIn {
			get {
                // EMPTY (0) and invalid (14) fall outside the CL..END span and never have a wire
                // in. An MB cell takes input at HEAD, IN and TAIL but not at a SPACER.
                return Utils.IsInInterval(blkt_, BlockType.CL, BlockType.END) && (blkt_ != BlockType.MB || blkMBt_ != BlockMBType.SPACER);
			}
		}
		
		public bool HasWireOut {
			get {
                // Of all the MB cells, only HEAD has an output.
                return Utils.IsInInterval(blkt_, BlockType.CL, BlockType.END) && (blkt_ != BlockType.MB || blkMBt_ == BlockMBType.HEAD);
			}
		}

		/// <summary>
		/// Every check runs before doEmpty, so a false result leaves the block untouched. Changing
		/// an MB cell dismantles its whole multiblock, because doEmpty is called with true. The
		/// wire-down flag and the selection are kept.
		/// </summary>
		public bool Modify(Block.BlockType blkt, PLC_Instruction ins = null, string text = null)
        {
            if ((int)blkt < 0 || blkt == Block.BlockType.MB || (int)blkt >= (int)Block.BlockType.invalid)
                return false;
            Range vCols = Block.blockInfo_[(int)blkt].vCols;
            if (!vCols.IsValueInRange(col_))
                return false;
            if (!Block.checkValidInsTypeForBlockType(blkt, ins))
                return false;

			doEmpty(true, false);

            blkt_ = blkt;
            ins_ = ins;
			text_ = text;
			return true;
		}

		/// <summary>
		/// Copies type, instruction reference, text and the clamped wire-down flag from blk into
		/// this block's own column; blk's column and selection are not copied. The RetCode tells
		/// which check failed, and on any failure nothing is changed.
		/// </summary>
		public RetCode Modify(Block blk) {
			if (blk == null)
				return RetCode.NO_BLOCK;
            if ((int)blk.blkt_ < 0 || blk.blkt_ == Block.BlockType.MB || (int)blk.blkt_ >= (int)Block.BlockType.invalid)
                return RetCode.INV_PARAM;
            Range vCols = Block.blockInfo_[(int)blk.blkt_].vCols;
            if (!vCols.IsValueInRange(col_))
				return RetCode.INV_COL;
			if (!Block.checkValidInsTypeForBlockType(blk.blkt_, blk.ins_))
                return RetCode.INV_BLOCK;
			doEmpty (true, false);
			blkt_ = blk.blkt_;
			ins_ = blk.ins_;
			text_ = blk.text_;
            wireRightSideDown_ = (blk.wireRightSideDown_ && col_ < Ladder.IdxLastCol);
            return RetCode.OK;
		}

        /// <summary>
        /// Resets the cell to EMPTY. If it belongs to a multiblock, a SPACER is only removed from
        /// the member list unless KillMultiblock is set, while a HEAD, IN or TAIL cell always
        /// dismantles the whole group, since that group could not stay valid without it. Selection
        /// is kept; the wire-down flag is cleared only when clearWireDown is set.
        /// </summary>
        public void doEmpty(bool KillMultiblock, bool clearWireDown)
        {
            
			if (mb_ != null)
			{
				if (KillMultiblock || blkMBt_ != BlockMBType.SPACER)
				{
					mb_.PrepareToDie();
				}
				else
				{
					mb_.RemoveSpacerBlock(this);
				}
				mb_ = null;
			}
			ins_ = null;
			blkt_ = BlockType.EMPTY;
            blkMBt_ = BlockMBType.SPACER;
			if (clearWireDown)
				IsWireRightSideDown_ = false;
			text_ = null;
        }

		/// <summary>
		/// Priority: the block's own text, then the label of the first operand from olm, then
		/// defaultComment. A label is looked up only when there is at least one operand, or more
		/// than one only for timer-group instructions and CNT.
		/// </summary>
		public string GetBlockComment(OperandLabelManager olm, string defaultComment = null)
		{
			if (text_ != null && text_.Length > 0)
				return text_; // probably not so common
			if (olm == null || ins_ == null)
				return defaultComment;
            if (!ins_.IsValid_)
                return defaultComment;
            if (ins_.NumOfOperands_ < 1 || (ins_.NumOfOperands_ > 1 && !PLC_Instruction.GroupTimer_.Contains(ins_.Type_) && ins_.Type_ != PLC_Instruction.InsType.CNT))
                return defaultComment;
            return OperandLabelManager.GetOperandLabel(olm, ins_.Type_, ins_.Oper1_, 0, defaultComment);
        }
        #region DebugOutput
        public override string ToString()
		{
			if (this.IsDead)
				return "Block is dead!";
			StringBuilder sb = new StringBuilder();
			// Row comes from the rung and is -1 when detached.
			sb.AppendFormat("B[{0},{1}]{{{2}; {3}; ", this.Row_, this.col_, this.blkt_, this.ins_ == null ? "noI" : ((byte)ins_.Type_ == 0 || (byte)ins_.Type_ >= 49) ? ins_.Type_.ToString() : ins_.ToString());
			sb.AppendFormat("{0}; {1}; ", this.selected_ ? "SEL" : "noS", this.wireRightSideDown_ ? "WRD" : "noW");
			sb.AppendFormat("{0}; {1}; ", this.blkMBt_, this.mb_ == null ? "noMB" : this.mb_.ToString());
			sb.AppendFormat("{0}}}", this.text_ == null ? "noTXT" : string.Format("\"{0}\"", this.text_));
			return sb.ToString();
		}
        #endregion DebugOutput
        /// <summary>
        /// An instruction passes only if its type appears in the block type's vits. A type whose
        /// vits is null or empty, such as WIRE, passes only with ins null. Null ins is also
        /// accepted for EMPTY and END. For example, CT with LD passes, CT with null fails, and WIRE
        /// with any instruction fails.
        /// </summary>
        protected static bool checkValidInsTypeForBlockType(Block.BlockType blkt, PLC_Instruction ins)
        {
            if ((int)blkt < 0 || (int)blkt >= (int)BlockType.invalid)
                return false;
            PLC_Instruction.InsType[] its = Block.blockInfo_[(int)blkt].vits;
            if (its == null || (its != null && its.Length < 1))
            {
                if (ins != null)
                    return false;
            }
            if (its != null)
            {
                if (ins == null && blkt != BlockType.EMPTY && blkt != BlockType.END) // END can be null here
                    return false;
                if (ins != null)
                {
                    foreach (var it1 in its)
                    {
                        if (it1 == ins.Type_)
                            return true;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compact description of a multiblock (block count, middle-input offset, head position and
        /// instruction), sufficient to rebuild it at HEAD's position.
        /// </summary>
        public class MBDefine : ICanDoBin
        {
            public int nOfBlocks;
            /// <summary>
            /// Row offset of the IN cell from HEAD, or -1 when the instruction needs only two
            /// blocks.
            /// </summary>
            public int idxOfMiddleInput;
            public LadderPosition HeadPos;
            public PLC_Instruction ins;

			// ICanDoBin
			// has to serialize:
			// int nOfBlocks;
			// int idxOfMiddleInput;
			// LadderPosition HeadPos;
			// PLC_Instruction ins;
			public List<byte> ToBin()
            {
                // Refuses groups of fewer than two blocks and instructions that are not multiblock
                // ones.
                if (nOfBlocks < 2 || ins == null)
                    return null;
                if (!ins.IsMultiBlock_)
                    return null;

				List<byte> alb = new List<byte>();
				alb.Add(0); // first byte is always a total right length of data bytes
				Utils.AddInt(alb, nOfBlocks);
				Utils.AddInt(alb, idxOfMiddleInput);
                Utils.AddPosition(alb, HeadPos);
                List<byte> alb1 = ins.ToBin();
                if (alb1 == null)
                    return null;
				alb.AddRange(alb1);
				// The length must fit in the leading byte, so a definition whose bytes exceed 255
				// cannot be written.
				if (alb.Count > Byte.MaxValue) // got too many bytes?
					return null;
				alb[0] = (byte)alb.Count;
				return alb;
			}

			// ICanDoBin
			public BinDataType GetBinDataType()
			{
				return BinDataType.MULTIBLOCK_DEFINE;
			}

			// ICanDoBin
			public static MBDefine NewFromBin(List<byte> binData, ref int index)
			{
				// Header layout relative to index: the length byte, ints read at +1 and +5, the
				// position at +9, and the instruction starting at +14. The length byte must cover
				// at least that header and must not run past the list.
				if (binData == null || index < 0 || binData.Count <= index + 14)
					return null;
				int cbytes = (int) binData[index];
				if (cbytes < 14 || binData.Count < index + cbytes)
					return null;
				Int32 n;
				if (!Utils.GetInt(binData, out n, index + 1))
					return null;
				// n is also capped by the stored length.
				if (n < 2 || n > cbytes)
					return null;
                Int32 i1;
				if (!Utils.GetInt(binData, out i1, index + 5))
					return null;
				// A middle input must lie strictly before the tail: for n = 5, i1 may be -1..3.
				if (i1 < -1 || i1 >= n - 1)
					return null;
                LadderPosition headPos;
                if (!Utils.GetPosition(binData, out headPos, index + 9))
                    return null;
                int i2 = index + 14;
                PLC_Instruction ins = PLC_Instruction.NewFromBin(binData, ref i2);
                if (ins == null)
                    return null;
                if (!ins.IsMultiBlock_)
                    return null;
                int n1 = PLC_Instruction.GetNumOfReqBlocks(ins.Type_);
                // Two-block instructions must have no middle input (-1); longer ones need i1 of at
                // least 1, so the IN cell is never HEAD. With the earlier bound, n = 5 leaves
                // 1..3.
                if (n1 < 3 && i1 != -1)
                    return null;
                if (n1 > 2 && i1 < 1)
                    return null;
                MBDefine mbd = new MBDefine();
                if (mbd == null)
                    return null;
                mbd.HeadPos = headPos;
                mbd.nOfBlocks = n;
                mbd.ins = ins;
                mbd.idxOfMiddleInput = i1;
                // index advances past the instruction only on success.
                index = i2;
                return mbd;
			}

			// ICanDoBin
			// this version checks that all of binData was consumed
			public static MBDefine NewFromBin(List<byte> binData)
			{
				// Succeeds only when one definition fills the whole list.
				if (binData == null || binData.Count < 1)
					return null;
				int index = 0;
				MBDefine mbd = NewFromBin(binData, ref index);
				if (mbd == null || index != binData.Count)
					return null;
				return mbd;
			}
		}

        /// <summary>
        /// Groups vertically stacked MB cells that share one instruction. items_ is kept sorted by
        /// row, head_ and tail_ are its first and last cells, and middleIn_ is the optional IN
        /// cell. Each member's mb_ points back here.
        /// </summary>
        public class MultiBlock : ICanPrepareToDie, ICanBeSelected
        {
            List<Block> items_;
            Block head_;
            Block tail_;
            Block middleIn_;

            private MultiBlock() { }
            /// <summary>
            /// items must have increasing rows in one column (each is compared with items[0]) but
            /// need not be consecutive, and their count must reach the instruction's nblocks. Every
            /// item is emptied first, which also dismantles any multiblock it belonged to and
            /// clears its wire-down flag. For example, rows 4, 5, 6 with idxIN 1 give HEAD at 4, IN
            /// at 5 and TAIL at 6.
            /// </summary>
            public static MultiBlock New(List<Block> items, PLC_Instruction ins, int idxIN)
            {
                if (items == null || ins == null || !ins.IsValid_ || !ins.IsMultiBlock_ || items.Count < 2 || items.Count < PLC_Instruction.multiBlockInstructions_[ins.Type_].nblocks || items[0] == null)
                    return null;
                // Two-block instructions take no middle input, so idxIN is ignored for them.
                if (PLC_Instruction.multiBlockInstructions_[ins.Type_].nblocks == 2)
                    idxIN = -1;
                else if (idxIN < 1 || idxIN >= items.Count)
                    return null;
                Block prv = items[0];
                int r1 = prv.Row_;
                for (int i = 1; i < items.Count; i++)
                {
                    if (items[i] == null || items[i].Row_ <= r1)
                        return null;
                    r1 = items[i].Row_;
                    if (prv.col_ != items[i].col_)
                        return null;
                }
                MultiBlock mb = new MultiBlock();
                // Copied, so later changes to the caller's list do not affect the group.
                mb.items_ = items.ToList();
                if (mb.items_ == null || mb.items_.Count < PLC_Instruction.multiBlockInstructions_[ins.Type_].nblocks)
                    return null;

                for (int i = 0; i < mb.items_.Count; i++)
                {
                    prv = mb.items_[i];
                    prv.doEmpty(true, true);
                    prv.blkt_ = BlockType.MB;
                    prv.ins_ = ins;
                    prv.mb_ = mb;
                    prv.blkMBt_ = BlockMBType.SPACER;
                }
                // The IN role is set before HEAD and TAIL, so those two roles win if an index
                // falls on the first or last cell.
                if (idxIN > 0)
                {
                    mb.middleIn_ = mb.items_[idxIN];
                    mb.middleIn_.blkMBt_ = BlockMBType.IN;
                }
                mb.head_ = mb.items_[0];
                mb.head_.blkMBt_ = BlockMBType.HEAD;
                mb.tail_ = mb.items_.Last();
                mb.tail_.blkMBt_ = BlockMBType.TAIL;
                return mb;
            }
            /// <summary>
            /// Adopts blocks that already carry MB type, HEAD/TAIL roles and an instruction, for
            /// example after NewFromBin. The caller's list becomes items_ itself, not a copy. The
            /// validity check compares instructions by Equals and skips the mb_ and middle-input
            /// checks, since these links are only set afterwards. A second IN cell makes it fail.
            /// </summary>
            public static MultiBlock NewOnPresetBlocks(List<Block> blkList, PLC_Instruction ins, MBRowCheckMode CheckRows = MBRowCheckMode.STRICT)
            {
                if (blkList == null || ins == null || !ins.IsValid_ || !ins.IsMultiBlock_ || blkList.Count < 2 || blkList.Count < PLC_Instruction.multiBlockInstructions_[ins.Type_].nblocks || blkList[0] == null)
                    return null;
                MultiBlock mb = new MultiBlock();
                mb.items_ = blkList;
                mb.head_ = blkList[0];
                mb.tail_ = blkList.Last();
                if (!mb.IsValid(CheckRows, false, false, false))
                    return null;
                foreach (Block b1 in mb.items_)
                {
                    b1.ins_ = ins;
                    b1.mb_ = mb;
                    if (b1.BlockMBType_ == BlockMBType.IN)
                    {
                        if (mb.middleIn_ != null)
                            return null;
                        mb.middleIn_ = b1;
                    }
                }
                return mb;
            }

            /// <summary>
            /// Alive only while head_, tail_ and items_ are all set; a partial state is cleaned up
            /// before true is returned.
            /// </summary>
            public bool IsDead // mostly replacement for IDisposable as IDisposable does not work well in ObserveableCollection
            {
                get
                {
                    if (head_ == null || tail_ == null || items_ == null)
                    {
                        if (head_ != null || tail_ != null || items_ != null || middleIn_ != null)
                        {
                            PrepareToDie();
                        }
                        return true;
                    }
                    return false;
                }
            }
            /// <summary>
            /// Every member is turned back into an EMPTY, SPACER cell without instruction or
            /// multiblock link; text, selection and wire-down are left as they were. The list is
            /// cleared in place, which also empties a list passed to NewOnPresetBlocks.
            /// </summary>
            public void PrepareToDie()
            {
                if (items_ != null)
                {
                    foreach (Block b in items_)
                    {
                        if (b != null)
                        {
                            b.blkMBt_ = BlockMBType.SPACER;
                            b.blkt_ = BlockType.EMPTY;
                            b.ins_ = null;
                            b.mb_ = null;
                        }
                    }
                    items_.Clear();
                    items_ = null;
                }
                head_ = null;
                tail_ = null;
                middleIn_ = null;
            }
            public bool IsSelected
            {
                // True only when every member is selected; a dead group is never selected.
                get {
                    if (IsDead)
                        return false;
                    foreach (Block b in items_)
                    {
                        if (!b.selected_)
                            return false;
                    }
                    return true;
                }
                set {
                    if (value)
                        Select();
                    else
                        Deselect();
                }
            }
            public void Select()
            {
                if (IsDead)
                    return;
                foreach (Block b in items_)
                {
                    b.selected_ = true;
                }
            }
            public void Deselect()
            {
                if (IsDead)
                    return;
                foreach (Block b in items_)
                {
                    b.selected_ = false;
                }
            }

            public Block Head_
            {
                get {
                    if (IsDead)
                        return null;
                    return head_;
                }
            }


            public Block Tail_
            {
                get {
                    if (IsDead)
                        return null;
                    return tail_;
                }
            }


            public Block MiddleIn_
            {
                get {
                    if (IsDead)
                        return null;
                    return middleIn_;
                }
            }


            public IReadOnlyList<Block> Items_
            {
                get {
                    if (IsDead)
                        return null;
                    return items_.AsReadOnly();
                }
            }
            /// <summary>
            /// b must share HEAD's column and sit strictly between HEAD's and TAIL's rows. A block
            /// already in the group succeeds only if it is a SPACER. The list is re-sorted by row
            /// afterwards, so the order from head to tail holds.
            /// </summary>
            public bool InsertSpacerBlock(Block b)
            {
                if (IsDead)
                    return false;
                if (b == null || b.col_ != head_.col_)
                    return false;
                if (this.Contains(b))
                    return (b.blkMBt_ == BlockMBType.SPACER);
                int r1 = b.Row_;
                if (r1 <= head_.Row_ || r1 >= tail_.Row_)
                    return false;
                b.doEmpty(true, true);
                b.blkt_ = BlockType.MB;
                b.ins_ = head_.ins_;
                b.mb_ = this;
                b.blkMBt_ = BlockMBType.SPACER;
                items_.Add(b);
                items_.Sort((x, y) =>
                    x.Row_.CompareTo(y.Row_));

                return true;
            }
            /// <summary>
            /// Unsuitable or duplicate blocks are skipped, not rejected. It returns true only if at
            /// least one was added: with 3 members and 2 accepted blocks the count becomes 5 and
            /// the result is true.
            /// </summary>
            public bool InsertSpacerBlocks(List<Block> bl)
            {
                if (IsDead)
                    return false;
                if (bl == null)
                    return false;
                int inc = items_.Count;
                for (int i = 0; i < bl.Count; i++)
                {
                    Block b = bl[i];
                    if (b == null || b.col_ != head_.col_)
                        continue;
                    if (items_.Contains(b))
                        continue;
                    int r1 = b.Row_;
                    if (r1 <= head_.Row_ || r1 >= tail_.Row_)
                        continue;
                    b.doEmpty(true, true);
                    b.blkt_ = BlockType.MB;
                    b.ins_ = head_.ins_;
                    b.mb_ = this;
                    b.blkMBt_ = BlockMBType.SPACER;
                    items_.Add(b);
                }
                if (inc >= items_.Count)
                    return false;
                items_.Sort((x, y) =>
                    x.Row_.CompareTo(y.Row_));

                return true;
            }
            /// <summary>
            /// Only SPACER cells can leave; removing HEAD, IN or TAIL is refused because the group
            /// would become invalid. The removed block is left as an EMPTY cell.
            /// </summary>
            public bool RemoveSpacerBlock(Block b)
            {
                if (IsDead)
                    return false;
                int idx = items_.IndexOf(b);
                if (b == null || b.blkMBt_ != BlockMBType.SPACER || idx < 0)
                    return false;
                items_.RemoveAt(idx);
                b.blkt_ = BlockType.EMPTY;
                b.blkMBt_ = BlockMBType.SPACER;
                b.ins_ = null;
                b.mb_ = null;
                return true;
            }
            public bool Contains(Block b)
            {
                if (IsDead)
                    return false;
                if (b == null)
                    return false;
                if (items_.Contains(b))
                    return true;
                return false;
            }
            /// <summary>
            /// Passing the current instruction object succeeds without changes. Otherwise the new
            /// instruction must have the same type, and it then replaces the shared reference in
            /// every member.
            /// </summary>
            public bool ModifyInstruction(PLC_Instruction ins)
            {
                if (IsDead)
                    return false;
                if (ins == null)
                    return false;
                if (head_.ins_ == ins)
                    return true;
                if (head_.ins_.Type_ != ins.Type_)
                    return false;
                foreach (var v in items_)
                    v.ins_ = ins;
                return true;
            }
            /// <summary>
            /// Row modes: STRICT requires consecutive rows and a span equal to the member count,
            /// NO_CHECK skips rows, and any other mode only requires rows that increase and stay
            /// before the tail. The number of IN cells must equal nblocks - 2. The flags switch
            /// between reference and Equals comparison of instructions and turn the mb_ and
            /// middleIn_ checks on or off.
            /// </summary>
            public bool IsValid(MBRowCheckMode CheckRows = MBRowCheckMode.STRICT, bool checkInstructionReference = true, bool checkMultiblockReference = true, bool checkMiddleInput = true)
            {
                if (IsDead)
                    return false;
                if (head_.ins_ == null || !head_.ins_.IsMultiBlock_ || items_.Count < PLC_Instruction.multiBlockInstructions_[head_.ins_.Type_].nblocks)
                    return false;
                if (head_.blkMBt_ != BlockMBType.HEAD || tail_.blkMBt_ != BlockMBType.TAIL)
                    return false;
                int rPrev = head_.Row_;
                int rTail = tail_.Row_;
                int MiddleInCount = PLC_Instruction.multiBlockInstructions_[head_.ins_.Type_].nblocks - 2;
                if (checkMiddleInput && MiddleInCount > 0 && middleIn_ == null)
                    return false;

                int inCount = 0;
                for (int i = 0; i < items_.Count; i++)
                {
                    Block b = items_[i];
                    if (b == null || b.blkt_ != BlockType.MB)
                        return false;
                    if (checkMultiblockReference && this != b.mb_)
                        return false;
                    if (i != 0)
                    {
                        if (checkInstructionReference)
                        {
                            if (head_.ins_ != b.ins_)
                                return false;
                        }
                        else { 
                            if (!head_.ins_.Equals(b.ins_))
                                return false;
                        }
                        int r1 = b.Row_;
                        if (CheckRows != MBRowCheckMode.NO_CHECK)
                        {
                            if (r1 <= rPrev)
                                return false;
                            if (CheckRows == MBRowCheckMode.STRICT)
                            {
                                if (r1 != (rPrev + 1))
                                    return false;
                            }
                        }
                        // Only cells between head and tail are checked for role, so the IN count
                        // covers interior cells only.
                        if (i < items_.Count - 1)
                        {
                            if (CheckRows != MBRowCheckMode.NO_CHECK && r1 >= rTail)
                                return false;
                            if (b.blkMBt_ == BlockMBType.HEAD || b.blkMBt_ == BlockMBType.TAIL)
                                return false;
                            else if (b.blkMBt_ == BlockMBType.IN)
                            {
                                inCount++;
                                if (checkMiddleInput)
                                {
                                    if (b != middleIn_)
                                        return false;
                                }
                            }
                        }
                        rPrev = b.Row_;
                    }
                }
                if (inCount != MiddleInCount)
                    return false;
                if (CheckRows == MBRowCheckMode.STRICT)
                {
                    // Example: HEAD at row 10 and TAIL at row 13 need exactly 13 - 10 + 1 = 4
                    // members.
                    if ((tail_.Row_ - head_.Row_ + 1) != items_.Count)
                        return false;
                }
                return true;
            }
            /// <summary>
            /// Returns null when an instruction needing more than two blocks has no IN cell. The
            /// middle offset counts rows from HEAD: HEAD at row 7 and IN at row 9 give 2.
            /// </summary>
            public MBDefine GetMBDefine()
            {
                if (IsDead)
                    return null;
                MBDefine mbd = new MBDefine();
                mbd.HeadPos = Head_.Pos_;
                mbd.ins = Head_.ins_;
                mbd.nOfBlocks = items_.Count;
                mbd.idxOfMiddleInput = -1;
                if (PLC_Instruction.GetNumOfReqBlocks(mbd.ins.Type_) > 2)
                {
                    if (middleIn_ == null)
                        return null;
                    mbd.idxOfMiddleInput = middleIn_.Row_ - head_.Row_;
                }
                return mbd;
            }
            public override string ToString()
            {
                if (IsDead)
                    return "Multi-Block is dead!";
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("MB{{{0}; ", head_.ins_ == null ? "noHEAD" : ((byte)head_.ins_.Type_ == 0 || (byte)head_.ins_.Type_ >= 49) ? head_.ins_.Type_.ToString() : head_.ins_.ToString());
                // Spacers are counted per segment, with c moving from the part before IN to the
                // part after it. For example, members H, S, S, I, S, T print as H-2S-I-1S-T.
                int[] spCounts = new int[2];
                int c = 0;
                for (int i = 0; i < items_.Count; i++)
                {
                    Block b = items_[i];
                    if (b.blkMBt_ == BlockMBType.HEAD)
                    {
                        sb.Append('H');
                    }
                    else if (b.blkMBt_ == BlockMBType.TAIL)
                    {
                        if (spCounts[c] > 0)
                            sb.AppendFormat("-{0}S", spCounts[c]);
                        sb.Append("-T");
                    }
                    else if (b.blkMBt_ == BlockMBType.IN)
                    {
                        if (spCounts[c] > 0)
                            sb.AppendFormat("-{0}S", spCounts[c]);
                        sb.Append("-I");
                        c++;
                    }
                    else if (b.blkMBt_ == BlockMBType.SPACER)
                    {
                        spCounts[c]++;
                    }
                }
                // The trailing V or F shows the result of a full STRICT validity check.
                sb.AppendFormat("; N={0}; Hr={1}, Tr={2}, {3}}}", items_.Count, head_.Row_, tail_.Row_, IsValid(MBRowCheckMode.STRICT, true, true, true) ? 'V' : 'F');
                return sb.ToString();
            }
        }
    }
}
