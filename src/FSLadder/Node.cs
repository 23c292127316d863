/*
 * Numbers the electrical nodes of a ladder diagram and attaches output instructions to them. set()
 * first finds the END row and checks that outputs sit only in the rightmost column. It then merges
 * wired points with a union-find that has one point per cell's right edge plus one for the left
 * bus. Groups touching at least two relay terminals become numbered nodes. Each rightmost-column
 * instruction joins its left node, and a separate node is created when that node is the bus or
 * feeds a contact. The lookup methods read this shared static state, so they reflect the most
 * recent set() call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElnoNex.Properties;

namespace ElnoNex
{
    /// <summary>
    /// 節点：線でつながった点の集まり。idx_ = 0 は左の母線。
    /// 接点（Relay）の左右の端と、出力命令（最右列）の左の端を結ぶ。
    /// 出力命令がつながる節点は、その命令のニーモニックを返す（getPLC）。
    /// </summary>
    public class Node
    {
        public static int endRow_;                              // 変換する行数（ENDの行まで）
        public static bool flgEnd_;                             // ENDがある
        public static List<Node> coilLst_ = new List<Node>();   // 出力命令がつながる節点
        public static List<int> dmyLst_ = new List<int>();      // 出力命令のない終点（KEEP/JOGの最後でない入力）

        /// <summary>
        /// Parent index per point: cell (r, c) has point r*10+c, and the last slot is the left bus.
        /// </summary>
        private static int[] uf_ = new int[0];                  // 点の集まり（union-find）
        private static int bus_;                                // 左の母線の点
        /// <summary>
        /// Maps a union-find root to its Node; roots with fewer than two terminals have no entry.
        /// </summary>
        private static Dictionary<int, Node> rootNode_ = new Dictionary<int, Node>();
        private static int cntNode_;

        /// <summary>
        /// 0 for the bus, then ascending numbers in point order, then numbers for nodes split off
        /// for outputs.
        /// </summary>
        public int idx_;
        private List<Block> outputs_ = new List<Block>();

        private Node(int idx)
        {
            idx_ = idx;
        }

        public static void clrEndFlg()
        {
            flgEnd_ = false;
        }

        #region Node.set()
        /// <summary>
        /// ラダー全体の節点に番号を付け、出力命令を節点に結ぶ。配線の誤りはerrMsgExceptionで知らせる。
        /// </summary>
        public static void set()
        {
            coilLst_.Clear();
            dmyLst_.Clear();
            rootNode_.Clear();
            endRow_ = Block.MAX_ROW;
            flgEnd_ = false;
            // The scan stops at the first END. Without one, endRow_ stays MAX_ROW and every row is
            // converted.
            for (int r = 0; r < Block.MAX_ROW && !flgEnd_; r++)
            {
                for (int c = 0; c < 10 && !flgEnd_; c++)
                {
                    if (Block.getBlock(r, c).getIns() == "END")
                    {
                        endRow_ = r;
                        flgEnd_ = true;
                    }
                }
            }
            // inspection() reads endRow_, so it must run after the END scan.
            inspection();

            // 線でつながった点をまとめる
            bus_ = endRow_ * 10;
            uf_ = new int[bus_ + 1];
            for (int i = 0; i < uf_.Length; i++)
                uf_[i] = i;
            for (int r = 0; r < endRow_; r++)
            {
                for (int c = 0; c < 10; c++)
                {
                    Block blk = Block.getBlock(r, c);
                    // A horizontal line joins the left neighbour's right edge to this cell's right
                    // edge; in column 0 the left side is the bus.
                    if (blk.isHorLine())
                        union(point(r, c - 1), point(r, c));
                    // Vertical links stay within rows before endRow_, so the END row never joins
                    // the network.
                    if (blk.isRightDown_ && r + 1 < endRow_)
                        union(point(r, c), point(r + 1, c));
                    if (blk.isRightUp_ && r > 0)
                        union(point(r, c), point(r - 1, c));
                }
            }

            // 接点の左右と出力命令の左を数え、2つ以上の端を結ぶ集まりだけを節点にする
            Dictionary<int, int> terms = new Dictionary<int, int>();
            HashSet<int> relayIn = new HashSet<int>();
            // Counts terminals per root.
            Action<int> addTerm = p => { int root = find(p); terms[root] = terms.ContainsKey(root) ? terms[root] + 1 : 1; };
            for (int r = 0; r < endRow_; r++)
            {
                for (int c = 0; c < 10; c++)
                {
                    Block blk = Block.getBlock(r, c);
                    if (!blk.isRelay())
                        continue;
                    // A contact in columns 0-8 adds its left and right edges, while a
                    // rightmost-column output adds only its left side, point(r, 8).
                    if (c < 9)
                    {
                        addTerm(point(r, c - 1));
                        addTerm(point(r, c));
                        // Roots that feed a contact's left side; outputs found on these nodes are
                        // moved to a new node later.
                        relayIn.Add(find(point(r, c - 1)));
                    }
                    else
                        addTerm(point(r, 8));
                }
            }
            // The bus is always node 0, even when nothing connects to it.
            rootNode_[find(bus_)] = new Node(0);
            cntNode_ = 1;
            // Ascending point order numbers the groups by their smallest point, i.e. top to
            // bottom, then left to right.
            for (int p = 0; p < bus_; p++)
            {
                int root = find(p);
                int n;
                // A group with only one terminal is a dead end and gets no node, so getNode
                // returns null there.
                if (!rootNode_.ContainsKey(root) && terms.TryGetValue(root, out n) && n >= 2)
                    rootNode_[root] = new Node(cntNode_++);
            }

            // 出力命令を節点に結ぶ。接点が続く節点や母線からは、ダミーの連なりで別の節点に分ける。
            Dictionary<Node, List<Block>> outs = new Dictionary<Node, List<Block>>();
            for (int r = 0; r < endRow_; r++)
            {
                Block blk = Block.getBlock(r, 9);
                if (!blk.isRelay())
                    continue;
                Node nd = getNode(point(r, 8));
                // An output whose left side reaches no numbered node is reported as a
                // disconnection.
                if (nd == null)
                    throw new errMsgException(3, Resources.Node_inspection_Disconnection, blk.StrIns_[1] + Resources.RgList_makePLC_LeftSideDisconnection, blk);
                if (!outs.ContainsKey(nd))
                    outs[nd] = new List<Block>();
                outs[nd].Add(blk);
            }
            // Processing in node order makes the numbers given to split nodes repeatable.
            foreach (var kv in outs.OrderBy(x => x.Key.idx_))
            {
                Node target = kv.Key;
                // Outputs on the bus, or on a node that also feeds a contact, get a fresh node. A
                // RelayGroup links the original node to it through the first output block. The new
                // node is not added to rootNode_, so point lookups still give the original node.
                if (target.idx_ == 0 || relayIn.Contains(rootNode_.First(x => x.Value == target).Key))
                {
                    target = new Node(cntNode_++);
                    RelayGroup.rgLst_.Add(new RelayGroup(kv.Key.idx_, target.idx_, kv.Value[0]));
                }
                target.outputs_.AddRange(kv.Value);
                // A node whose outputs emit no mnemonic, such as only non-final KEEP/JOG inputs,
                // is kept as a dummy.
                if (target.getPLC() != "")
                    coilLst_.Add(target);
                else
                    dmyLst_.Add(target.idx_);
            }
        }

        /// <summary>
        /// 出力命令は最右列だけ、最右列は出力命令だけ
        /// </summary>
        private static void inspection()
        {
            for (int r = 0; r < endRow_; r++)
            {
                for (int c = 0; c < 10; c++)
                {
                    Block blk = Block.getBlock(r, c);
                    if (!blk.isRelay())
                        continue;
                    // isCoilCnt decides whether the instruction counts as an output.
                    bool isOut = RelayGroup.isCoilCnt(blk);
                    if (c < 9 && isOut)
                        throw new errMsgException(1, Resources.Node_set_ContactDisorder, Resources.RelayGroup_makeAndGrp_CoilAsContact, blk);
                    if (c == 9 && !isOut)
                        throw new errMsgException(2, Resources.Node_set_ContactDisorder, Resources.frmBase_addInstructionWithDialog_ContactsCanNotBeMostRight, blk);
                }
            }
        }
        #endregion

        /// <summary>
        /// 節点につながる出力命令のニーモニック（KEEP/JOGは最後の入力の段で出す）
        /// </summary>
        public string getPLC()
        {
            // Only unlinked outputs and the bottom one of a linked group contribute. Each adds "@"
            // + instruction + " " + operand, so two outputs A 1 and B 2 give "@A 1@B 2". The
            // result is an empty string when none qualify.
            return string.Concat(outputs_.Where(b => b.Linked_.parentChild_ == ParentChild.unlinked || b.Linked_.isBottom())
                                         .Select(b => "@" + b.getIns() + " " + b.getOpr()));
        }

        /// <summary>
        /// 接点の[0]左、[1]右の節点（つながっていなければnull）
        /// </summary>
        public static Node[] getRelayNode(Block blk)
        {
            int r = blk.getRow(), c = blk.getCol();
            // Blocks at or below endRow_ have no points, so both entries are null.
            if (r >= endRow_)
                return new Node[2];
            return new Node[] { getNode(point(r, c - 1)), getNode(point(r, c)) };
        }

        /// <summary>
        /// ブロックの右端の節点番号
        /// </summary>
        public static int getIdx(string blockName)
        {
            Block blk = Block.getLastBlock(blockName);
            // Comment rows, unknown names and blocks past END all give UNDEFINED.
            if (blk == null || blk is CommentRow || blk.getRow() >= endRow_)
                return RelayGroup.UNDEFINED;
            Node nd = getNode(point(blk.getRow(), blk.getCol()));
            return nd == null ? RelayGroup.UNDEFINED : nd.idx_;
        }

        /// <summary>
        /// 節点idxにあって条件に合うブロック（afterがあればその後から探す）
        /// </summary>
        public static Block getIdxBlock(Func<Block, bool> match, int idx, Block after)
        {
            // With after given, the search starts at the cell following it, and after itself is
            // never returned. If after is not within the rows before endRow_, the result is null.
            bool found = after == null;
            for (int r = 0; r < endRow_; r++)
            {
                for (int c = 0; c < 10; c++)
                {
                    Block blk = Block.getBlock(r, c);
                    if (!found)
                    {
                        found = blk == after;
                        continue;
                    }
                    // Compares the node of the block's right edge.
                    Node nd = getNode(point(r, c));
                    if (nd != null && nd.idx_ == idx && match(blk))
                        return blk;
                }
            }
            return null;
        }

        public static bool isCoil(int idx, bool withDummy)
        {
            // withDummy also accepts nodes whose outputs emit no mnemonic.
            return coilLst_.Any(n => n.idx_ == idx) || (withDummy && dmyLst_.Contains(idx));
        }

        public static Node getCoilFromIdx(int idx)
        {
            return coilLst_.FirstOrDefault(n => n.idx_ == idx);
        }

        public static bool isUpDn(Bias dir)
        {
            return dir == Bias.upper || dir == Bias.lower;
        }

        /// <summary>
        /// 接点の右が左の母線につながっている（短絡）
        /// </summary>
        public static bool shortLeft(ref Block errBlk)
        {
            // A short is reported when any non-dummy RelayGroup has idxOut_ 0. errBlk is changed
            // only in that case.
            RelayGroup rg = RelayGroup.rgLst_.FirstOrDefault(x => x.idxOut_ == 0 && !x.isDmy());
            if (rg == null)
                return false;
            errBlk = rg.getErrBlock(Bias.none);
            return true;
        }

        #region private
        // 行rの列cのブロックの右端の点（c = -1は左の母線）
        private static int point(int r, int c)
        {
            // Example: row 2, column 3 is point 23, and column -1 is the bus point.
            return c < 0 ? bus_ : r * 10 + c;
        }

        private static int find(int p)
        {
            // Path halving: each step points p at its grandparent, which shortens later finds.
            while (uf_[p] != p)
            {
                uf_[p] = uf_[uf_[p]];
                p = uf_[p];
            }
            return p;
        }

        private static void union(int a, int b)
        {
            int ra = find(a), rb = find(b);
            // The root of a is attached under the root of b; no ranking is used.
            if (ra != rb)
                uf_[ra] = rb;
        }

        private static Node getNode(int p)
        {
            // The range check makes lookups return null instead of throwing when made before set()
            // or beyond the table.
            if (p < 0 || p >= uf_.Length)
                return null;
            Node nd;
            return rootNode_.TryGetValue(find(p), out nd) ? nd : null;
        }
        #endregion
    }
}
