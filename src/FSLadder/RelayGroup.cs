/*
 * Builds the series chains of relay contacts in a ladder circuit and turns each chain into
 * instruction text. set scans each row of the Block grid from the left. For every relay block that
 * starts a chain, makeAndGrp follows horizontal lines rightward and adds each further contact
 * through setValue until a vertical branch or column 9 ends the chain. It then checks both end
 * nodes and stores the group in the shared static list rgLst_. fOR runs on that list afterwards,
 * folding parallel single-contact groups into OR groups, and failures are raised as
 * errMsgException carrying an error number and the Block to point at.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ElnoNex.Properties;

namespace ElnoNex
{
    /// <summary>
    /// 連なり
    /// </summary>
    public class RelayGroup
    {
        /// <summary>
        /// Shared result list: makeAndGrp appends finished groups, and fOR replaces merged entries
        /// in place and removes absorbed ones.
        /// </summary>
        public static List<RelayGroup> rgLst_ = new List<RelayGroup>();
        /// <summary>
        /// Output-type instructions; isCoilCnt treats these as coils, and makeAndGrp rejects them
        /// in the middle of a contact chain. Entry 3 ("CNT") is also matched as a prefix.
        /// </summary>
        private static readonly string[] OUT_STR = { "OUT", "OUB", "END", "CNT", "TMR", "TMH", "TMS", "TMI", "MOV", "STA", "INC", "DEC", "CMP", "DIFU", "DIFD", "KEEP", "SET", "RES", "PLS", "JOG" };
        /// <summary>
        /// Calculation instructions: getCalcOper writes them as "@" + instruction + operand instead
        /// of AND/OR text, and getCalc marks the group through isCalc_.
        /// </summary>
        public static readonly string[] CALC = { "LDA", "ADD", "SUB", "MUL", "DIV" };
        /// <summary>
        /// Names of the blocks in this group, left to right, each BSTR_LEN characters long and
        /// joined by "_", so name k starts at offset k*13.
        /// </summary>
        private string strBlk_;
        public const int UNDEFINED = -1;
        /// <summary>
        /// Length of one block name; getBlock(string) reads the row from characters 6–8 and the
        /// column from character 10 onward.
        /// </summary>
        public const int BSTR_LEN = 12;

        public int idxIn_ { get; private set; }        // 左側data
        public int idxOut_ { get; private set; }       // 右側data
        public string strPlc_ { get; private set; }     // PLC命令の文字列
        public int cntRly_ { get; private set; }       // 段数
        public bool isB_ { get; private set; }        // B接点
        public bool isArw_ { get; private set; }       // 矢印接点
        /// <summary>
        /// Processing flags set by addState and delState; duplicates are allowed, and delState
        /// removes only one occurrence.
        /// </summary>
        public List<Prog> state_ = new List<Prog>();         // 現在処理状態
        public Calc isCalc_ { get; private set; }          // 演算子が含まれているか

        /// <summary>
        /// コンストラクタ
        /// Blockは真ん中からL0 に繋がっている前提
        /// </summary>
        /// <param name="blk"></param>
        private RelayGroup(Block blk)
        {
            // A plain contact gives " " + operand (" X001"), and bArwStr later prefixes "@LD",
            // giving "@LD X001"; a calculation block gives "@LDA " + operand.
            strPlc_ = getCalcOper(blk, " ");
            strBlk_ = blk.Name;
            // node[0] is the node on the left end and node[1] the one on the right; a missing node
            // becomes UNDEFINED, which makeAndGrp turns into a short-circuit or disconnection
            // error.
            Node[] node = Node.getRelayNode(blk);
            idxIn_ = (node[0] != null) ? node[0].idx_ : UNDEFINED;
            idxOut_ = (node[1] != null) ? node[1].idx_ : UNDEFINED;
            cntRly_ = 1;
            isB_ = getB_connection(blk);
            isArw_ = getArrow(blk);
            // isCalc_ still has its default here, and the block-less getCalc only reports TRUE
            // when strPlc_ starts with "@" followed by a CALC name.
            isCalc_ = getCalc();
        }

        /// <summary>
        /// 接点を持たないダミーの連なり
        /// </summary>
        public RelayGroup(int idxIn, int idxOut, Block blk)
        {
            // Dummy group: with cntRly_ 0, isDmy is true, and the merging constructor then takes
            // only its node and block names.
            idxIn_ = idxIn;
            idxOut_ = idxOut;
            strPlc_ = "";
            cntRly_ = 0;
            strBlk_ = blk.Name;
            isB_ = getB_connection(blk);
            isArw_ = getArrow(blk);
            isCalc_ = Calc.FALSE;
        }

        /// <summary>
        /// 二つの連なりを結合する
        /// </summary>
        public RelayGroup(RelayGroup rgLeft, RelayGroup rgRight, Prog ins)
        {
            idxIn_ = rgLeft.idxIn_;
            idxOut_ = rgRight.idxOut_;
            strPlc_ = rgLeft.strPlc_;
            isB_ = rgLeft.isB_;
            isArw_ = rgLeft.isArw_ || rgRight.isArw_;
            // A rising or falling edge contact (LDP/LDF) on the right side cannot be turned into
            // an OR branch.
            if (rgRight.isArw_)
            {
                throw new errMsgException(29, Resources.Node_set_SmartPLCspecNG, Resources.RgList_makePLC_LDPLDFCanNotBeOR, rgRight.getErrBlock());
            }
            if (!rgRight.isDmy())
            {
                if (ins != Prog.OR)
                {
                    throw new ArgumentException(Resources.RelayGroup_RelayGroup_InstructionError + "ins");
                }
                // Example: left " X001" and right " X002" give " X001@OR X002"; with a B contact
                // on the right the joiner is "@ORB ".
                strPlc_ = strPlc_ + rgRight.getAndOrStr(Prog.OR) + rgRight.strPlc_.Trim();
            }
            // The contact counts add up, so a merged pair has cntRly_ 2 and no longer qualifies
            // for fOR's single-contact test on its own.
            cntRly_ = rgLeft.cntRly_ + rgRight.cntRly_;
            strBlk_ = rgLeft.strBlk_ + "_" + rgRight.strBlk_;
            isCalc_ = Calc.FALSE;
        }

        // ANを作る際に次の接点用
        private void setValue(Block blk)
        {
            // Only the output node moves; the input node stays that of the chain's first contact.
            Node[] node = Node.getRelayNode(blk);
            idxOut_ = (node[1] == null) ? UNDEFINED : node[1].idx_;
            // Appends "@AND " + operand, or "@ANB " when this block is a B contact, e.g. " X001"
            // becomes " X001@AND X002"; calculation blocks append "@ADD …" instead.
            strPlc_ += getCalcOper(blk, getAndOrStr(Prog.AND, blk));
            // getCalc may insert "$" into strPlc_, so it must run after the append above; a block
            // reported as calculation does not raise cntRly_.
            Calc calc = getCalc(blk);
            if (calc == Calc.FALSE)
            {
                cntRly_++;
            }
            // Only the first non-FALSE result is kept, and once isCalc_ is set getCalc returns it
            // unchanged, so later blocks add no contacts to cntRly_.
            if (isCalc_ == Calc.FALSE)
            {
                isCalc_ = calc;
            }
            strBlk_ += "_" + blk.Name;
        }

        public string getInOut()
        {
            // Key used by fOR for grouping, e.g. input 3 and output 12 give "03_12"; the zero
            // padding makes string order match numeric order for 0–99.
            return idxIn_.ToString("00") + "_" + idxOut_.ToString("00");
        }

        /// <summary>
        /// 配置された最小の行と列を返す
        /// </summary>
        /// <returns>最小の行*10 + 列</returns>
        public int getRowColNum()
        {
            // Finds each "block" occurrence in the joined names and keeps the smallest
            // Block.getNumber value; it returns -1 when no name is found.
            string blkTxt = this.strBlk_;
            int i = blkTxt.IndexOf("block");
            int no = -1;
            while (blkTxt.Length > 0 && i >= 0)
            {
                string block = blkTxt.Substring(i, BSTR_LEN);
                blkTxt = blkTxt.Substring(BSTR_LEN);
                int rc = Block.getNumber(block);
                if(no == -1)
                {
                    no = rc;
                }
                else if(rc < no)
                {
                    no = rc;
                }
                i = blkTxt.IndexOf("block");
            }
            return no;
        }

        public bool isOR(Prog ins = Prog.OR)
        {
            if (ins == Prog.OR)
            {
                // Text test only: any "@OR"/"@ORB" already in strPlc_ counts, which is how fOR
                // recognises a group it has merged before.
                return (strPlc_.Contains("OR") || strPlc_.Contains("ORB"));
            }
            else if (ins == Prog.AND)
            {
                return (strPlc_.Contains("AND") || strPlc_.Contains("ANB"));
            }
            else
            {
                throw new ArgumentException(Resources.RelayGroup_isOR_UnsupportedInstruction);
            }
        }

        private string getAndOrStr(Prog ins, Block blk = null)
        {
            // Without a block the group's own B flag is used (OR joins in the merge constructor);
            // with one, that block's flag is used (AND in setValue).
            bool isB = (blk == null) ? this.isB_ : getB_connection(blk);
            switch (ins)
            {
                case Prog.OR: return "@" + (isB ? "ORB " : "OR ");
                case Prog.AND: return "@" + (isB ? "ANB " : "AND ");
            }
            return "";
        }

        public void delState(Prog ins)
        {
            // Removes one matching flag only if present.
            if (cont(ins))
            {
                state_.Remove(ins);
            }
        }

        public void addState(Prog ins)
        {
            state_.Add(ins);
        }

        public bool cont(Prog ins)
        {
            return state_.Contains(ins);
        }

        public bool isPara(RelayGroup next)
        {
            // True when both groups span the same node pair, i.e. they are parallel.
            return (idxIn_ == next.idxIn_ && idxOut_ == next.idxOut_);
        }

        public bool isDmy()
        {
            return cntRly_ == 0;
        }

        public bool outIn(RelayGroup next)
        {
            return idxOut_ == next.idxIn_;
        }

        public bool outOut(RelayGroup next)
        {
            return idxOut_ == next.idxOut_;
        }

        /// <summary>
        /// ANBかORBを入れる必要があるか
        /// </summary>
        /// <returns></returns>
        public bool isConOR()
        {
            // True when an OR was flagged through addState or already written into strPlc_.
            return (cont(Prog.OR) || isOR(Prog.OR));
        }

        private Calc getCalc(Block blk = null)
        {
            if (blk == null)
            {
                // Example: "@LDA …" yields TRUE because characters 1–3 are "LDA"; " X001…" yields
                // FALSE.
                return (strPlc_.ElementAt(0) == '@'
                     && CALC.Contains(strPlc_.Substring(1, 3)))
                     ? Calc.TRUE : Calc.FALSE;
            }
            if (isCalc_ != Calc.FALSE)
            {
                return isCalc_;
            }
            if (CALC.Contains(blk.getIns()))
            {
                // Puts "$" just before the "@" that getCalcOper wrote ahead of the first
                // occurrence of this instruction name, e.g. " X001@ADD …" becomes " X001$@ADD …".
                strPlc_ = strPlc_.Insert(strPlc_.IndexOf(blk.getIns()) - 1, "$");
                return Calc.HALF;
            }
            return Calc.FALSE;
        }

        public string bArwStr(Prog ins)
        {
            // Modifier chosen before the text: edge+B gives "F", edge gives "P", B gives "B",
            // plain AND gives "D"; so LD " X001" gives "@LD X001", AND gives "@AND X001", and a B
            // contact in OR gives "@ORB X001".
            string strBAndArw = (isArw_ ? (isB_ ? "F" : "P") : (isB_ ? "B" : (ins == Prog.AND ? "D" : ""))) + strPlc_;
            switch (ins)
            {
                case Prog.LD: return "@LD" + strBAndArw;
                case Prog.AND: return "@AN" + strBAndArw;
                case Prog.OR: return "@OR" + strBAndArw;
            }
            throw new ArgumentException(Resources.RelayGroup_bArwStr_InstructionNotSupported);
        }

        public string getBlkStr(Bias dir = Bias.left)
        {
            // A single contact, or the left end, uses the first name; otherwise the last BSTR_LEN
            // characters give the rightmost block.
            if (cntRly_ == 1 || dir == Bias.left)
            {
                return strBlk_.Substring(0, BSTR_LEN);
            }
            return strBlk_.Substring(strBlk_.Length - (BSTR_LEN));
        }

        public Block getErrBlock(Bias dir = Bias.none)
        {
            Block errBlk = (RelayGroup.getBlock(getBlkStr(Bias.left)));
            // Starts from the leftmost block and, if a direction is given, walks it with the
            // static overload.
            return dir== Bias.none ? errBlk : getErrBlock(errBlk, dir);
        }

        /// <summary>
        /// :左右横枠から繋がっているか
        /// </summary>
        /// <returns>true "間にNodeが無い",false "横枠"</returns>
        public bool isLleftBlkNode(Bias dir)
        {
            // The neighbour is taken from the leftmost block whatever the direction; an edge or a
            // relay counts as "no node between".
            Block wkBlk = this.getErrBlock().getNext(dir);

            if (wkBlk == null)
            {
                return true;
            }
            if (wkBlk.isRelay())
            {
                return true;
            }
            // An empty cell to the left or right means a plain side frame, while an empty cell
            // above or below falls through to the node lookup.
            if ((!Node.isUpDn(dir)) && wkBlk.isEmpty())
            {
                return false;
            }
            return Node.getIdx(wkBlk.Name) != UNDEFINED;
        }

        public Block getBlock(Bias dir = Bias.left)
        {
            return (getBlock(getBlkStr(dir)));
        }

        public Block getBlock(int idx)
        {
            // 13 is BSTR_LEN plus the "_" separator, so idx 2 reads the name starting at offset
            // 26.
            return (getBlock(strBlk_.Substring(idx * 13, BSTR_LEN)));
        }

        public static Block getErrBlock(Block blk, Bias dir)
        {
            // The column limit only applies to left (stop at column 0) and right (stop at column
            // 9); up and down walk until null or an empty block.
            Func<bool> tbl = () => true;
            if (dir == Bias.left)
            {
               tbl = () => blk.getCol() > 0;
            }
            if (dir == Bias.right)
            {
                tbl = () => blk.getCol() < 9;
            }
            while (blk != null && !blk.isEmpty() && tbl())
            {
                blk = blk.getNext(dir);
            }
            return blk;
        }

        #region Node_RelayGrpNode.cs
        public static void set()
        {
            for (int i = 0; i < Node.endRow_; i++)
            {
                // The row check stops the walk if getNext leaves row i; makeAndGrp moves relay by
                // ref to the block where the chain ended, so scanning resumes to its right.
                for (Block relay = Block.getBlock(i, 0); relay.getCol() < 9
                    && relay.getRow() == i; relay = relay.getNext(Bias.right, 1))
                {
                    if (relay.isRelay())
                    {
                        makeAndGrp(ref relay, true);
                    }
                }
            }
        }

        /// <summary> Coilか調べる </summary>
        /// <param name="blk">回路上のBlock</param>
        /// <returns>出力命令ならtrue</returns>
        public static bool isCoilCnt(Block blk)
        {
            string str = blk.getIns();
            // Any instruction starting with "CNT" is normalised to "CNT" before the membership
            // test.
            if (str.Length >= 3 && str.Substring(0, 3).Equals(RelayGroup.OUT_STR[3]))
            {
                str = OUT_STR[3];
            }
            return (OUT_STR.Contains(str));
        }
        #region Node_RelayGrpNode.makeGroupNode()
        /// <summary>
        /// Relayの連なりを求める
        /// </summary>
        /// <param name="blk"></param>
        /// <param name="isFst"></param>
        /// <param name="rg"></param>
        private static void makeAndGrp(ref Block blk, bool isFst = true, RelayGroup rg = null)
        {
            // First call of a chain: the group is built from the starting block; recursive calls
            // pass the same group and extend it through setValue.
            if (rg == null) // 初期化
            {
                rg = new RelayGroup(blk);
            }
            else
            {
                if (blk.isEmpty())
                {
                    throw new errMsgException(RelayGroup.BSTR_LEN, Resources.Node_inspection_Disconnection, Resources.Node_inspection_HorizontalDisconnection, blk);
                }
                if (isCoilCnt(blk))
                {
                    throw new errMsgException(13, Resources.Node_set_ContactDisorder, Resources.RelayGroup_makeAndGrp_CoilAsContact, blk);
                }
                rg.setValue(blk);
            }
            // The chain ends at a block with a branch going up or down, or at column 9.
            bool b = blk.isRightDown_ || blk.isRightUp_ || blk.getCol() == 9;
            if (!b)
            {
                blk = blk.getNext(Bias.right, 1);
                // Skips plain horizontal wire until column 9 or a wire cell that branches.
                while (blk.isHorLine() && blk.getCol() < 9 && !(blk.isRightDown_ || blk.isRightUp_))
                {
                    blk = blk.getNext(Bias.right, 1);
                }
                // Reads as (wire with branch) or column 9; if the walk stopped on anything else,
                // only a relay continues the chain.
                if (blk.isHorLine() && (blk.isRightDown_ || blk.isRightUp_) || blk.getCol() == 9)
                {
                    b = true;
                }
            }
            if (!b && blk.isRelay())
            {
                makeAndGrp(ref blk, false, rg);
            }
            // Only the outermost call validates and stores the group, once the whole chain is
            // built.
            if (isFst)
            {
                if (rg.idxIn_ == rg.idxOut_)
                {
                    throw new errMsgException(14, Resources.RgList_makeRgLL_ShortCircuit, Resources.RgList_makeRgLL_ThereIsShortCircuit, rg.getErrBlock());
                }
                // リレーブロックが左右の母線どちらにも繋がってい無ければエラー
                Action<int, Bias, int, int> tbl = (io, lr, sht, opn) =>
                {
                    // Takes the end block on side lr; if the cell to its right is empty, the
                    // vertical direction of its branch is checked instead. Either outcome throws:
                    // a short circuit numbered sht or a disconnection numbered opn.
                    Block ngBlk = rg.getBlock(lr);
                    Bias dir = lr;
                    if(ngBlk.getNext(Bias.right,1).isEmpty())
                    {
                        dir = ngBlk.isRightUp_ ? Bias.up : Bias.down;
                    }
                    if (rg.isLleftBlkNode(dir))
                    {
                        throw new errMsgException(sht, Resources.RgList_makeRgLL_ShortCircuit, rg.getBlock(lr).StrIns_[1]+ Resources.RelayGroup_makeAndGrp_ShortCircuitInVicinity, ngBlk.getNext(dir));
                    }
                    throw new errMsgException(opn, Resources.Node_inspection_Disconnection, rg.getBlock(lr).StrIns_[1] + Resources.RelayGroup_makeAndGrp_of + ((lr == Bias.left) ? Resources.RelayGroup_makeAndGrp_Left : Resources.RelayGroup_makeAndGrp_Right) + Resources.RelayGroup_makeAndGrp_Disconnection, rg.getErrBlock(lr));
                };
                // The output end is checked first, so a group with both nodes missing reports
                // errors 15/16.
                if (rg.idxOut_ == UNDEFINED)
                {
                    tbl(rg.idxOut_, Bias.right, 15, 16);
                }
                if (rg.idxIn_ == UNDEFINED)
                {
                    tbl(rg.idxIn_, Bias.left, 17, 18);
                }
                rgLst_.Add(rg);
                debugRg(rg);
            }
        }
        #endregion
        #region Node_RelayGrpNode.fOR()
        public static void fOR()
        {
            Queue<RelayGroup> rgd = new Queue<RelayGroup>();
            // Groups share a key exactly when their input and output nodes match; the groups are
            // sorted by the padded key.
            var grpRgLst = rgLst_.GroupBy(x => x.getInOut()).OrderBy(grp => grp.Key);
            // 並列の個数を数えて並列なら左のリレーとOR命令から出力先を取る
            foreach (var grp in grpRgLst)
            {
                RelayGroup fst = grp.First();
                foreach (RelayGroup org in grp)
                {
                    // Merges when the member is a single contact and the running group is either a
                    // single contact or an earlier merge result. Example: three parallel single
                    // contacts A, B and C become one group " A@OR B@OR C", and B and C are
                    // removed.
                    if (fst != org && org.cntRly_ == 1 && (fst.cntRly_ == 1 || fst.isOR(Prog.OR)))
                    {
                        RelayGroup group = new RelayGroup(fst, org, Prog.OR);
                        // The merged group takes the first member's slot so the list order is
                        // kept.
                        rgLst_[rgLst_.IndexOf(fst)] = group;
                        rgd.Enqueue(org);
                        fst = group;
                    }
                    else
                    {
                        fst = org;
                    }
                }
                // Absorbed members leave rgLst_ only after their group has been scanned.
                while (rgd.Count() > 0)
                {
                    rgLst_.Remove(rgd.Dequeue());
                }
            }
            Block errBlk = null;
            // After merging, the left bus is checked for a short circuit through Node.shortLeft,
            // which also reports the offending block.
            bool isErr = Node.shortLeft(ref errBlk);
            if (isErr)
            {
                throw new errMsgException(19, Resources.RgList_makeRgLL_ShortCircuit, Resources.RelayGroup_fOR_ShortCircuitWithLeftBus, errBlk);
            }
            debugTite("ORの後");
            debugRgAll();
        }
        #endregion
        #endregion

        private static bool getB_connection(Block blk)
        {
            // Instructions treated as B contacts; LDF is both an edge and a B contact, so bArwStr
            // writes it as "F".
            string[] arry = { "LDB", "LDF", "ANB", "ORB" };
            string strIns = blk.getIns();
            foreach (string i in arry)
            {
                if (i == strIns)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool getArrow(Block blk)
        {
            string[] arry = { "LDP", "LDF" };
            string strIns = blk.getIns();
            return (strIns == arry[0] || strIns == arry[1]);
        }

        private static string getCalcOper(Block blk, string strAndOr)
        {
            if (CALC.Contains(blk.getIns()))
            {
                // Calculation blocks keep their own instruction, e.g. "@ADD " + operand, and
                // ignore the AND/OR text passed in.
                return "@" + blk.getIns() + " " + blk.getOpr();
            }
            return strAndOr + blk.getOpr();
        }

        public static Block getBlock(string strBlk)
        {
            // Fixed positions inside a BSTR_LEN-character name: the row from characters 6–8 and
            // the column from character 10 to the end.
            int row = int.Parse(strBlk.Substring(6, 3));
            int col = int.Parse(strBlk.Substring(10));
            return Block.getBlock(row, col);
        }

        #region 実機用のもの
        public static void debugTite(string strTitle = "")
        {
            if (strTitle == "")
            {
                strTitle = "RelayGroup";
            }
        }

        public static void debugRg(RelayGroup rg, string strLastCol = "")
        { }

        public static void debugRgAll()
        {
            // Passes each group in rgLst_ to debugRg in list order.
            rgLst_.ForEach((RelayGroup rg) =>
            {
                debugRg(rg);
                return;
            });
        }
        #endregion
    }

    /// <summary>
    /// Error carrying the block to highlight in blk_ besides the text message.
    /// </summary>
    [Serializable]
    public class errMsgException : Exception
    {
        public Block blk_ { get; private set; }

        public errMsgException()
        {
            this.blk_ = null;
        }
        /// <summary>
        /// The message is three lines joined by "\r\n": the error number, the error type and the
        /// detail text, each after its resource label.
        /// </summary>
        public errMsgException(int num, string errStr, string message, Block blk = null)
            : base(Resources.errMsgException_errMsgException_ErrorNumber + num.ToString() + "\r\n"
                 + Resources.errMsgException_errMsgException_ErrorType + errStr + "\r\n" + Resources.errMsgException_errMsgException_Message + message)
        {
            this.blk_ = blk;
        }
        public errMsgException(string message, Exception inner) : base(message, inner)
        {
            blk_ = null;
        }
        protected errMsgException(
           SerializationInfo info,
           StreamingContext context) { }
    }
}
