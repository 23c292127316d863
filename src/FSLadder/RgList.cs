/*
 * Turns a ladder diagram's relay groups into PLC instruction text and saves it to a file. makePLC
 * first calls makeRgLL, which wraps every group of rgLst in its own RgList inside the static pool
 * rgLL_. anlOrl then repeatedly merges parallel lists (ORL) and series lists (ANL) until nothing
 * changes, parse marks each group's instruction states, and a set of wiring checks throws
 * errMsgException on faults. makePLC then walks from the left bus, emitting stack instructions
 * (MPS/MRD/MPP) where a line branches, and appends the text to strProg_. The static rgLL_, mpsLst_
 * and strProg_ persist between runs, so init clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using ElnoNex.Properties;

namespace ElnoNex
{
	/// <summary>
	/// A chain of relay groups merged into one block; the first group's idxIn_ and the last group's
	/// idxOut_ are the block's two end nodes.
	/// </summary>
	public class RgList : List<RelayGroup> {
		static List<RelayGroup> rgLst = RelayGroup.rgLst_;
		/// <summary>
		/// The pool of blocks not yet merged or emitted. Every merge removes the absorbed block and
		/// every emit removes the emitted one, so real groups left here at the end were never
		/// reached from the left bus.
		/// </summary>
		static List<RgList> rgLL_ = new List<RgList>();
		/// <summary>
		/// Input nodes that have already emitted a stack instruction; cnvProg turns the first one
		/// seen at a node into MPS.
		/// </summary>
		static List<int> mpsLst_ = new List<int>();
		/// <summary>
		/// Nodes where two or more non-duplicate groups start (fbLst_) or end (rbLst_), ignoring
		/// the block's own input node; filled by makeFbRbLst.
		/// </summary>
		List<int> fbLst_ = new List<int>();
		List<int> rbLst_ = new List<int>();
		/// <summary>
		/// The first group index that tailAnl counts relays from; each tailAnl call moves it past
		/// the tail it closed.
		/// </summary>
		int outFrom_;
		/// <summary>
		/// The accumulated program, with '@' before each instruction and '$' marking where a
		/// pending ANL may be spliced in.
		/// </summary>
		static string strProg_;
	
		/// <summary>
		/// Each block starts as a single group, so idxIn and idxOut never index an empty list.
		/// </summary>
		private RgList(RelayGroup rg) {
			Add(rg);
			outFrom_ = 0;
		}

		/// <summary>
		/// Absorbs successor blocks as ANL for as long as exactly one pool block starts at this
		/// block's output, removing each one from the pool.
		/// </summary>
		private RgList integrate(){
			List<RgList> list = rgLL_.FindAll(next=>next.idxIn() == idxOut());
			while (list.Count() == 1) {
				RgList nxt = list.ToList().First();
				anl(nxt);
				rgLL_.Remove(nxt);
				list = rgLL_.FindAll(next=>next.idxIn() == idxOut());
			}
			return this;
		}

		public int idxIn() {return base[0].idxIn_;}
		public int idxOut() {return base[Count - 1].idxOut_;}

		void orl(RgList next) {
			 // LD when next's first group does not feed its second (or next has only one group)
			 // and next[0].isOR(Prog.AND) is false; otherwise the join is an ORL.
			 Prog ins = (next.Count() == 1 || next[0].idxOut_ != next[1].idxIn_)
			        && !next[0].isOR(Prog.AND) ? Prog.LD : Prog.ORL;
			append(next, ins);
		}

		void anl(RgList next, bool isMps = false) {
			// makePLC asks for MPS when the junction fans out to several branches.
			Prog ins = isMps ? Prog.MPS : Prog.ANL;
			append(next, ins);
		}

		/// <summary>
		/// Scans backward from last for the group where an ANL block begins. A group not marked AND
		/// or OR is returned at once. At the bottom of an AND run, the scan remembers the run's
		/// input node and returns the first earlier group whose output reaches that node. At the
		/// bottom of an OR run, it returns the run's start once an earlier group sharing the run's
		/// output node is found. Returns 0 if nothing matches.
		/// </summary>
		int getBtmIdx(int last) {
			bool fltrAnd = false;
			bool fltrOr = false;
			int idxOut_ = -1;
			int nextOutIdx = -1;
			for (int i = last; i >= 0; i--) {
				if (fltrAnd || fltrOr) {	// fltrAnd || fltrOr = true
					if(fltrAnd && base[i].idxOut_ == idxOut_)
						return i;
					if (fltrOr && base[i].idxOut_ == idxOut_)
						return nextOutIdx;
				}
				else {	// fltrAnd || fltrOr = false
					if( base[i].cont(Prog.AND) ) {
						if(! base[i-1].cont(Prog.AND)) {//if at bottom of series
							fltrAnd = true;
							idxOut_ = base[i].idxIn_;
						}
					}
					else if (base[i].cont(Prog.OR) ) {
						if(! base[i-1].cont(Prog.OR)) {
							fltrOr = true;
							idxOut_ = base[i].idxOut_;
							nextOutIdx = i;
						}
					}
					else {
						return i;
					}
				}
			}
			return 0;
		}

		bool noFb_mulAnl(ref int fstAnl) {
			// Groups that share the block's input node but not its output; parallel ones are
			// removed as the walk visits them.
			List<RelayGroup> ro = this.Where(r=>r.idxIn_ == base[0].idxIn_ && r.idxOut_ != base[0].idxOut_).ToList();

			for (int i = 1; i < Count; i++) {	// search fbLst_.Contains(rg.idxIn_) forward & backward
				RelayGroup rgBef = base[0], rg = base[i];
				// Alternates between following a series link (isAndF) and a parallel OR link
				// (isOrF) while the link kind keeps matching fwd; fstAnl tracks the furthest group
				// reached.
				for (bool fwd = isAndF(rgBef, rg); isAndF(rgBef, rg) == fwd && isOrF(rgBef, rg) != fwd; fwd  = !fwd) {
					fstAnl = IndexOf(rg);
					rgBef = rg;
					if (fwd) {
						rg = this.Where(r=>isOrF(rgBef, r)).FirstOrDefault();
					}
					else {
						ro.RemoveAll(r=>r.isPara(rg));
						while (i < Count - 1 && rg.isPara(base[i+1]))
							rgBef = base[fstAnl = ++i];
						rg = this.Where(r=>isAndF(rgBef, r)).FirstOrDefault();
						// The walk stops where the current group feeds more than one group.
						if(this.Where(r=>rgBef.outIn(r)).Count() > 1)
							goto brk;
					}
					if(rg == null)
						goto brk;
				}
			}
		brk:
			bool oFb = ro.Count()==0
					   && fstAnl != Count -1 && base[fstAnl].outIn(base[fstAnl + 1]);
			return oFb;
		}

		/// <summary>
		/// Picks the group that receives the ANL of a branching block: the scan starts from the
		/// walk's end point when noFb_mulAnl holds, otherwise from the last group.
		/// </summary>
		int anlG1stIdx() {
			int fstAnl = 0;
			int top = noFb_mulAnl(ref fstAnl) ? fstAnl : Count - 1;
			return getBtmIdx(top);
		}

		/// <summary>
		/// Marks how next joins this block, then moves next's groups here and drops next from the
		/// pool.
		/// </summary>
		void append(RgList next, Prog ins) {
			List<RelayGroup> nxt = next.Where(r => r.idxIn_ == idxOut()).ToList();
			bool isBranch = nxt.Count()>1;
			bool isBranchHead = next[0].isOR(Prog.OR);
			// When an ANL enters a fork or an OR head, the first group needs an LD to open the
			// block, and the ANL goes where the block closes (anlG1stIdx for a fork).
			if(ins == Prog.ANL && (isBranch || isBranchHead) ) { // double anl ?
				if(next[0].state_.Count() ==  0)				 // for 1st or null
					next[0].addState(Prog.LD);
				int nAnl = isBranch ? next.anlG1stIdx() : 0;
				next[nAnl].addState(Prog.ANL);
			}
			else if(ins == Prog.ANL) {
				next[0].addState(next[0].cont(Prog.OR) ? Prog.ANL : Prog.AND);
			}
			else if(ins == Prog.ORL && !next.isPara(0,false) ) {
				next[next.Count-1].addState(ins);
			}
			else {
				next[0].addState(ins);
			}
			AddRange(next);
			rgLL_.Remove(next);
		}

		/// <summary>
		/// Collects branch nodes by grouping on input (isFb) or output. Exact duplicates (same in
		/// and out) count once, so a node is kept only with at least two distinct paths. Example:
		/// three groups into node 7, two of them 5→7: 3 minus 1 duplicate = 2, kept. Two groups
		/// that are both 5→7: 2 minus 1 = 1, dropped.
		/// </summary>
		void makeFbRbLst(bool isFb) {
			Func<RelayGroup, int> idI = r => r.idxIn_;
			Func<RelayGroup, int> idO = r => r.idxOut_;
			List<IGrouping<int, RelayGroup>> grp
				= (from r in this where r.idxIn_ != base[0].idxIn_ group r by (isFb ? r.idxIn_ : r.idxOut_))
					 .Where(g => g.Count() > 1).ToList();
			Dictionary<int,int> idxCnt = new Dictionary<int, int>();
			grp.ForEach(r => idxCnt[r.Key] = r.Count());
			foreach (IGrouping<int, RelayGroup> g in grp) {
				int pc = g.GroupBy(r=>new { r.idxIn_, r.idxOut_ }).Sum(gp=>gp.Count()-1);
				
				if(pc < 0)
					throw new ArgumentException(Resources.RgList_makeFbRbLst_ParallelError);

				if(idxCnt[g.Key] - pc < 2)
					idxCnt.Remove(g.Key);
			}

			if(isFb)
			    fbLst_ = idxCnt.Keys.ToList();
			else
				rbLst_ = idxCnt.Keys.ToList();
		}

		/// <summary>
		/// Sort key: the input node times 1024 plus the first group's row/column number, e.g. input
		/// 3 and number 5 give 3077.
		/// </summary>
		int getRowCol() { return (base[0].idxIn_ << 10) + base[0].getRowColNum(); }

		/// <summary>
		/// Concatenates cnvProg's text for each group. If a stack block is still open at the last
		/// group, its closing ANL goes before a full calc group's text, replaces the '$' in a half
		/// calc group's text, or is appended at the end.
		/// </summary>
		string getPLC(Prog ins) {
			string strP = "";
			if (ins == Prog.MRD || ins == Prog.MPP)
				base[0].addState(ins);
			List<Prog>[] insLA = new List<Prog>[Count];
			for (int i = 0; i < Count; i++) {
				insLA[i] = base[i].state_;
			}
			bool flgMps = false;
			bool flgAnl = false;
			for (int i = 0; i < Count; i++) {
				string sP = cnvProg(insLA, i, ref flgMps);
				if (i != insLA.Length - 1) {
					strP +=  sP;
				} else if (flgMps && base[i].isCalc_ == Calc.TRUE) {
					strP += tailAnl(Count - 1) + sP;
					flgAnl = true;
				} else if (flgMps && base[i].isCalc_ == Calc.HALF) {
						strP += sP.Replace("$", tailAnl(Count - 1));
						flgAnl = true;
				} else {
					strP += sP;
				}
			}
			if (flgMps && !flgAnl)
				strP += tailAnl(Count - 1);
			return strP;
		}

		string tailAnl(int tail) {
			RelayGroup rgTl = base[tail];
			bool crt = rgTl.cont(Prog.MPS) ? rgTl.cntRly_ <= 1
						: this.Where(r=> outFrom_ <= IndexOf(r) && IndexOf(r) <= tail).Sum(r=>r.cntRly_) <= 1;
			bool add = rgTl.state_.Count() >= 1 && (rgTl.state_[0] == Prog.ORL && rgTl.cont(Prog.ANL));
			outFrom_ = tail + 1;
			return (crt || add) ? "" : "@ANL";
		}
		
		string cnvProg(List<Prog>[] insLA, int i, ref bool flgMps) {
			List<Prog> insL = insLA[i];
			string strP = "";
			RelayGroup rg = base[i];
			
			bool flgM = insL.Contains(Prog.MPS);
			bool flgR = insL.Contains(Prog.MRD);
			bool flgP = insL.Contains(Prog.MPP);
			// The first stack instruction at a node must push, so it becomes MPS and the node is
			// recorded.
			if( (flgM || flgR || flgP)
			   && !mpsLst_.Contains(rg.idxIn_) ) {
				flgM = true;
				flgR = flgP = false;
				mpsLst_.Add(rg.idxIn_);
			}

			if(flgM)
				strP ="@MPS";
			else if (flgR)
				strP ="@MRD";
			else if (flgP)
				strP ="@MPP";
			if(rg.isCalc_ == Calc.TRUE)
				strP += rg.strPlc_;
			else if (flgM && insL.Contains(Prog.NONE))
				strP += rg.bArwStr(Prog.AND);
			else if (insL.Contains(Prog.LD))
				strP += rg.bArwStr(Prog.LD);
			else if (insL.Contains(Prog.OR))
				strP += rg.bArwStr(Prog.OR);
			else if (insL.Contains(Prog.AND))
				strP += rg.bArwStr(Prog.AND);
			for (int j = 0; j < insL.Count(); j++) {
				if (insL[j] == Prog.ANL) strP +="@ANL";
				if (insL[j] == Prog.ORL) strP +="@ORL";
			}

			// Before the next group pushes again, the open block is closed with its ANL.
			if(i < Count-1 && base[i+1].cont(Prog.MPS) && (flgMps || flgM)) {
				strP += tailAnl(i);
				flgMps = false;
			}
			
			if( (flgM || flgR || flgP) && base[i].isCalc_ != Calc.TRUE)
				flgMps = true;
			return strP;
		}


		/// <summary>
		/// True when group i's output feeds group next's input; the last group never connects.
		/// </summary>
		bool conne(int i, int next = -1) {
			if(next == -1)
				next = i + 1;
			return i == Count-1 ? false : base[i].idxOut_ == base[next].idxIn_;
		}

		/// <summary>
		/// Moves group i's ANL forward onto the next group in series when that group's input is not
		/// a merge node in rbLst_. Parallel groups in between are skipped and lose their ANL/ORL.
		/// The move repeats from the receiving group if it already held an ANL or ORL.
		/// </summary>
		void forwardAnl(int i, bool once = false){
			if( ! base[i].cont(Prog.ANL) && ! base[i].cont(Prog.ORL) || i == Count-1)
				return;
			int nxt = i+1;
			if(conne(i, nxt) && ! rbLst_.Contains(base[nxt].idxIn_) || once)
				goto CHK;
			return;
			
		NXT:
			
			if(base[nxt].cont(Prog.ANL))
				base[nxt].state_.Remove(Prog.ANL);
			if(base[nxt].cont(Prog.ORL))
				base[nxt].state_.Remove(Prog.ORL);
			nxt++;
		CHK:
			if (isPara(nxt, true) && nxt < Count-1 && conne(i, nxt)) // err if end Para
				goto NXT;
			
			bool hasAnl = base[nxt].cont(Prog.ANL) || base[nxt].cont(Prog.ORL);
			if(base[i].cont(Prog.ANL)) {
				base[nxt].addState(Prog.ANL);
				base[i] .delState(Prog.ANL);
			}
			if(hasAnl && ! once)
				forwardAnl(nxt);
		}

		void parse() {
			// Both branch lists must exist before forwardAnl reads them.
			makeFbRbLst(true);
			makeFbRbLst(false);
			for (int i = 0; i < Count; i++) {
				if (fbLst_.Contains(base[i].idxIn_))
					forwardAnl(i);
				// A single-relay group with LD, AND or no state becomes LDA when it starts at a
				// branch node or is a single parallel contact, otherwise AND. For the first group,
				// "branch" means the input is the left bus (0) or the output is not a coil.
				bool addErrState = base[i].cntRly_ == 1 && (base[i].state_.Any(s=>s==Prog.LD || s==Prog.AND) || base[i].state_.Count() == 0);
				if ( addErrState ) {
					bool fb = fbLst_.Contains(base[i].idxIn_);
					if (i == 0)
						fb = base[i].idxIn_ == 0 || !Node.isCoil(base[i].idxOut_, true);
					bool sngPara = isPara(i, false);
					base[i].addState( (fb || sngPara) ? Prog.LDA : Prog.AND);
				}
				if (base[i].cntRly_ == 1 && Count == 1)
					base[i].addState(Prog.NONE);

				// Every non-dummy group needs an opening state, LD by default; dummy groups emit
				// nothing.
				if (!base[i].state_.Any(r => r == Prog.LD || r == Prog.AND || r == Prog.OR) && !base[i].isDmy())
					base[i].addState(Prog.LD);
				if(base[i].isDmy())
					base[i].state_.Clear();
			}
		}

		/// <summary>
		/// True when group i (not first) starts at the block's input, or is parallel to i+1 and
		/// ends at the block's output; with sngOr, i+1 must also be a single relay.
		/// </summary>
		bool isPara(int i, bool sngOr) {
			if (Count == 1 || i == Count - 1)
				return false;
			bool idxI = i != 0 && base[i].idxIn_ == idxIn();
			bool doubleO = base[i].isPara(base[i + 1]) && base[i].idxOut_ == idxOut();
			bool snglOr = sngOr ? base[i+1].cntRly_ == 1 : true;
			return (idxI || doubleO) && snglOr;
		}

		/// <summary>
		/// Resets the static state shared between runs, including the global group list.
		/// </summary>
		public static void init() {
			strProg_ = "";
			mpsLst_.Clear();
			rgLL_.Clear();
			Node.clrEndFlg();
			RelayGroup.rgLst_.Clear();
		}


		public static void makePLC(string fName, bool debug = false) {
			makeRgLL();
			Stack<List<List<RgList>>> stk = new Stack<List<List<RgList>>>();
			// Lines start at blocks on the left bus (node 0), taken in row/column order.
			List<RgList> rgLLHead = rgLL_.Where(r => r.idxIn() == 0).OrderBy(rl=>rl.getRowCol()).ToList();
			for (int i = 0; i < rgLLHead.Count; i++) {
				RgList head = rgLLHead[i];
				List<RgList> nxtLst = rgLL_.Where(rl => head.idxOut() == rl.idxIn()).OrderBy(rl=>rl.getRowCol()).ToList();
				while(nxtLst.Count > 0) {
					RgList nxt = nxtLst[0];
					// At a fork, the first branch is absorbed with MPS. The remaining branches and
					// every pool block downstream of them are recorded level by level into a tree,
					// which is pushed for later output.
					if(nxtLst.Count() > 1) {
						List<List<RgList>> tree = new List<List<RgList>>();
						nxtLst.Remove(nxt);
						Action<List<RgList>> setTree = null;
						setTree = fb => {
							tree.Add(fb);
							// Finds pool blocks whose input equals the output of any block on the
							// current level.
							IEnumerable<RgList> ans = rgLL_.SelectMany(a=>fb, (a,b)=>new {a, b}).Where(a => a.b.idxOut() == a.a.idxIn()).Select(a=>a.a);
							if(ans.Count() > 0)
								setTree(ans.ToList());
						};
						setTree(nxtLst);
						stk.Push(tree);
						head.anl(nxt, true);
					}
					else {
						head.anl(nxt);
					}
					nxtLst = rgLL_.Where(r => r.idxIn() == head.idxOut()).OrderBy(r => r.getRowCol()).ToList();
				}
				
				// Validates a finished block, then appends its text and the coil text at its
				// output node. Errors are raised for an arrow group after the first group, a lone
				// dummy not under MRD/MPP, a calc tail without LDA, CMP without LDA, a calc
				// without STA, and STA without a calc.
				Action<RgList, Prog> outputProg = (Rgl, ins) => {
					IEnumerable<RelayGroup> s = Rgl.Where(r => r.isArw_ && Rgl.IndexOf(r) > 0);
					if(s.Count() > 0)
						throw new
							errMsgException(28, Resources.Node_set_SmartPLCspecNG,
							                Resources.RgList_makePLC_LDPLDFCanNotBeOR, s.Last().getErrBlock(Bias.none));
					if(Rgl.Count() == 1 && Rgl[0].isDmy() && ins != Prog.MPP && ins != Prog.MRD)
						throw new errMsgException(8, Resources.Node_set_ContactDisorder,
							Resources.RgList_makePLC_NoRealayOnLineFromLeftBus, Rgl[0].getErrBlock(Bias.left));
					RelayGroup lastRg = Rgl[Rgl.Count() - 1];
					bool flgLDA = lastRg.isCalc_ == Calc.TRUE && !lastRg.strPlc_.Substring(0, 4).Equals("@LDA");
					bool flgMID = lastRg.isCalc_ == Calc.HALF && !lastRg.strPlc_.Contains("@LDA");
					if(flgLDA || flgMID)
						throw new errMsgException(34, Resources.Node_set_ConnectionError,
						                          Resources.RgList_makePLC_NoLDAInOperationInstruction, lastRg.getErrBlock(Bias.right));
					string subProg = "";
					if(Node.isCoil(Rgl.idxOut(), false))
						subProg = Node.getCoilFromIdx(Rgl.idxOut()).getPLC();
					strProg_ += Rgl.getPLC(ins) + subProg;
					rgLL_.Remove(Rgl);
					if(subProg.Length < 4) return;
					string cmd = subProg.Substring(0,4);
					if(cmd.Equals("@CMP")) {
						if(! lastRg.strPlc_.Contains("@LDA"))
							throw new errMsgException(36, Resources.Node_set_ConnectionError,
							                          Resources.RgList_makePLC_CMPnoLDA,
							                          lastRg.getErrBlock(Bias.right));
					}
					else if (lastRg.isCalc_ != Calc.FALSE && ! cmd.Equals("@STA")) {
						throw new errMsgException(35, Resources.Node_set_ConnectionError,
						                          Resources.RgList_makePLC_OperInstrNoSTA,
						                          lastRg.getErrBlock(Bias.right));
					}  else if( cmd.Equals("@STA") && lastRg.isCalc_ == Calc.FALSE ){
						throw new errMsgException(37, Resources.Node_set_ConnectionError,
						                          Resources.RgList_makePLC_STAnoOperInstr,
						                          lastRg.getErrBlock(Bias.right));
					}
				};
				outputProg(head, Prog.LD);
				// Trees are popped newest first. Each level's blocks are emitted with MRD and the
				// last with MPP; a block's children on the next level follow it immediately and
				// are removed so they are not emitted twice.
				while (stk.Count() > 0) {
					List<List<RgList>> tree = stk.Pop();
					for (int j = 0; j < tree.Count; j++) {
						Action<List<RgList>> treeSeek = null;
						treeSeek = lves => {
							for (int k = 0; k < lves.Count; k++) {
								outputProg(lves[k], k == lves.Count-1 ? Prog.MPP : Prog.MRD);
								if(j < tree.Count-1){
									List<RgList> jk = tree[j+1].Where(r => lves[k].idxOut() == r.idxIn() ).OrderBy(r => r.getRowCol()).Select(r => r).ToList();
									if(jk.Count() > 0) {
										treeSeek(jk);
										foreach(RgList cr in jk) {
											tree[j+1].Remove(cr);
										}
									}
								}
							}
						};
						treeSeek(tree[j]);
					}
				}

			}
			if (Node.flgEnd_)
				strProg_ += "@END";
			// Real groups still in the pool were never reached from the left bus.
			if (rgLL_.Any(rl => rl.Any(r => !r.isDmy()))) {
				RelayGroup rEr = rgLL_.First().First();
				throw new errMsgException(9, Resources.Node_inspection_Disconnection,
				                          rEr.getBlock(Bias.left).StrIns_[1] + Resources.RgList_makePLC_LeftSideDisconnection,
				                          rEr.getErrBlock(Bias.left));
			}
			// debug is passed as withoutDialog, so the file is written to the settings path.
			fileSavePLC(fName, debug);
		}

		/// <summary>
		/// Builds and merges the pool, then rejects inputs that are never outputs, blocks looping
		/// onto one node, dead-end outputs, group pairs running in opposite directions, and
		/// branches into a coil or dummy node that another path reaches from elsewhere.
		/// </summary>
		static void makeRgLL() {	// rgList_ -> rgLL_
			RelayGroup.fOR();
			rgLL_.Clear();
			rgLst.ForEach(r => rgLL_.Add(new RgList(r)));
			anlOrl();
			rgLL_.ForEach(r => r.parse());
			debugRgLL("after parse  rgLL");

			System.Collections.Generic.IEnumerable<int> idxInA
				= rgLst.Where(r => r.idxIn_ > 0 && !r.isDmy())
					.OrderBy(r => r.idxIn_).Select(r => r.idxIn_)
					.ToList().Distinct();
			System.Collections.Generic.IEnumerable<int> idxOut
				= rgLst.OrderBy(r => r.idxOut_).Select(r => r.idxOut_)
					.ToList().Distinct();
			var onlyIn = idxInA.Where(x=> ! idxOut.Contains(x)).OrderBy(x=>x);
			
			if(onlyIn.Count() > 0)
				throw new
					errMsgException(25, Resources.Node_set_ConnectionError,
					                Resources.RgList_makeRgLL_ConntactInReverseDirection, rgLst.Find(r=>r.idxIn_ == onlyIn.First()).getErrBlock(Bias.none));

			foreach (RgList rl in rgLL_) {
				if(rl.idxIn() == rl.idxOut())
					throw new
						errMsgException(10, Resources.RgList_makeRgLL_ShortCircuit, Resources.RgList_makeRgLL_ThereIsShortCircuit,
						                Node.getIdxBlock(bk => bk.isHorLine(), rl.idxIn(), null));
				if(!Node.isCoil(rl.idxOut(), true)
				   && !rgLst.Any(r => r.idxIn_ == rl.idxOut())) {
					Block blk = rl.Last().getErrBlock(Bias.none);
					throw new
						errMsgException(11, Resources.Node_inspection_Disconnection, blk.StrIns_[1] + Resources.RgList_makeRgLL_RightSideDisconnection,
						                RelayGroup.getErrBlock(blk, Bias.right));
				}
			}
			List<RelayGroup> shrtCir
				= rgLst.FindAll(rA => rgLst.Any(rB => rA.idxIn_ == rB.idxOut_ && rA.idxOut_ == rB.idxIn_));
			if(shrtCir.Count() > 0) {
				throw new
					errMsgException(24, Resources.RgList_makeRgLL_ShortCircuit, Resources.RgList_makeRgLL_ShortCircuitInVicinity,
					                shrtCir.Last().getErrBlock(Bias.none));
			}

			List<int> cIdx = new List<int>();
			cIdx.AddRange(Node.coilLst_.Select(n=>n.idx_));
			cIdx.AddRange(Node.dmyLst_);
			cIdx = cIdx.Distinct().ToList();
			cIdx.Sort();
			List<RelayGroup> rgOut
			= rgLst.FindAll(r => cIdx.Contains(r.idxOut_) && r.idxIn_ > 0);
			List<RelayGroup> rgBranch
				= rgLst.FindAll(r => rgOut.Any(ro => ro.idxIn_ == r.idxIn_ && r.cntRly_ > 0));
			foreach(RelayGroup rb in rgBranch) {
				List<RelayGroup> rgBPrar
					= rgLst.FindAll(rl => rl.idxOut_ == rb.idxOut_ && rl.idxIn_ != rb.idxIn_
					                && ! rgLL_.Find(r=>r.Contains(rb)).Contains(rl));
				if(rgBPrar.Count() > 0) {
					throw new
						errMsgException(30, Resources.RgList_makeRgLL_ConversionError, Resources.RgList_makeRgLL_BranchInORL,
						                rb.getErrBlock(Bias.none));
				}
			}
		}

		/// <summary>
		/// Alternates the parallel and series merges until a full pass changes nothing; each merge
		/// removes one block from rgLL_.
		/// </summary>
		static void anlOrl() {
			int cng = 1;
			debugRgLL("before ANL ORL");
			while(cng > 0) {
				cng = orl();
				debugRgLL("after ORL");
				cng += anl();
				debugRgLL("after ANL");
			}
		}

		/// <summary>
		/// A node that is the input of exactly one block and the output of exactly one block is a
		/// series junction. Example: A (1→4) and B (4→9) make A absorb B, giving 1→9.
		/// </summary>
		static int anl() {
			int[] inIdxA
				= (from x in rgLL_ group x by x.idxIn() into g where g.Count() == 1 select g.First().idxIn()).ToArray();
			int[] idxOutA
				= (from x in rgLL_ group x by x.idxOut() into g where g.Count() == 1 select g.First().idxOut()).ToArray();
			List<int> idxList = new List<int>();
			Array.ForEach(inIdxA, n => {
			              	if(idxOutA.Contains(n))
			              		idxList.Add(n);});
			int cnt = idxList.Count();
			idxList.OrderBy(n=>getRowCol(n)).ToArray();
			for (int i = cnt-1; i >= 0; i--) {
				RgList rlOut = rgLL_.First(rl => rl.idxOut() == idxList[i]);
				RgList rlIn = rgLL_.First(rl => rl.idxIn() == idxList[i]);
				rlOut.anl(rlIn);
			}
			return cnt;
		}

		/// <summary>
		/// Blocks sharing both end nodes are parallel; the earliest by getRowCol absorbs the others
		/// as LD or ORL.
		/// </summary>
		static int orl() {
			int cng = 0;
			var rgLG
				= from r in rgLL_ group r by new { idxIn = r.idxIn(), idxOut = r.idxOut() };
			foreach (var ig in rgLG) {
				if(ig.Count() >= 2) {
					List<RgList> rgs = ig.OrderBy(num=>num.getRowCol()).ToList();
					RgList h = rgs[0];
					for (int i = 1; i < rgs.Count; i++) {
						h.orl(rgs[i]); cng++;
					}
				}
			}
			return cng;
		}

		/// <summary>
		/// Returns 0 when no pool block has that end node.
		/// </summary>
		static int getRowCol(int idx, bool isIn = true) {
			RgList rl = rgLL_.FirstOrDefault(l=>(isIn ? l.idxIn(): l.idxOut()) == idx);
			return rl != null ? rl.getRowCol() : 0;
		}

		public static void debugRgLL(string strTitle = "") {
			if (strTitle == "") strTitle = "debug rgLL_";
			for (int i = 0; i < rgLL_.Count; i++) {
				for (int j = 0; j < rgLL_[i].Count; j++) {
					string k = " ";
					foreach (Prog p in rgLL_[i][j].state_)
						k += p.ToString() + ", ";
					RelayGroup.debugRg(rgLL_[i][j], k);
				}
			}
		}
		
		public static void fileSavePLC(string fName, bool withoutDialog = false) {
			fName = fName == "" ? "program" : fName;
			string fPla;
			if(withoutDialog) {
				fPla = Settings.Default.PassSetting + @"\" + fName + ".txt";
			}
			else
				fPla = frmBase.getPath(true, "", fName + ".txt");
			if(fPla == "")
				return;
			StreamWriter fStr = new StreamWriter(fPla, false, System.Text.Encoding.GetEncoding("shift_jis"));
			fStr.Write(strProg_.TrimStart('@').Replace("$","").Replace("@","\r\n"));
			fStr.Close();
		}

		/// <summary>
		/// rg continues in series from rgOut and is not OR-connected.
		/// </summary>
		static bool isAndF(RelayGroup rgOut, RelayGroup rg) {
			return rgOut.outIn(rg) && ! rg.isConOR();
		}
		/// <summary>
		/// rg shares rgOut's output and is a single-relay OR or carries ORL.
		/// </summary>
		static bool isOrF(RelayGroup rgOut, RelayGroup rg) {
			return rgOut.outOut(rg) && ( rg.cont(Prog.OR) && rg.cntRly_ == 1 || rg.cont(Prog.ORL) );
		}
		
	}
}
