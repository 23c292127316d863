using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UTILS;

namespace ElnoNex {
	/// <summary>
	/// คลาสทำหน้าที่ Iterate Ladder Network โดยใช้ BlockRung เป็น input
	/// </summary>
	public class LadderNetwork : IHaveMPErrorLoger {
		/// <summary>
		/// Flags for what one cell contributes to a wire. One cell can carry several, e.g. HOUT |
		/// VDOWN | TERMINAL.
		/// </summary>
		[Flags]
		public enum WireSegmentType {
			NONE = 0,
			HOUT = 1 << 0,  // head of wire
			VUP = 1 << 1,   // down-up connection
			VDOWN = 1 << 2, // up-down connection
			HIN = 1 << 3,   // head of wire
			NEXT_HIN = 1 << 4, // head of next block (to connect current source)
			HWIRE = 1 << 5, // wire (body)
			TERMINAL = 1 << 6, // Terminal wire
			SOURCE = 1 << 7, // Source wire
		};

		/// <summary>
		/// Part of a wire at one block-rung position. Equality and hash use both position and
		/// flags, and usedWireSegments_ relies on that.
		/// </summary>
		public class WireSegment {
			public SourceReferencePosition BRPosition { get; private set; }
			public WireSegmentType SegmentType { get; private set; }
			/// <summary>
			/// บอกว่าตรวจที่ตำแหน่งนี้เจอ head ของ wire
			/// </summary>
			public bool IsNodeInOrOut {
				// True for a head at a block's input or output. Cells of WIRE blocks (HWIRE) never
				// count as nodes.
				get {
					return (SegmentType.HasFlag(WireSegmentType.HWIRE) == false) &&
						(SegmentType.HasFlag(WireSegmentType.HIN) || SegmentType.HasFlag(WireSegmentType.HOUT));
				}
			}
			public bool IsNodeInput {
				get {
					return (SegmentType.HasFlag(WireSegmentType.HWIRE) == false) &&
						(SegmentType.HasFlag(WireSegmentType.HIN));
				}
			}
			public bool IsNodeOutput {
				get {
					return (SegmentType.HasFlag(WireSegmentType.HWIRE) == false) &&
						(SegmentType.HasFlag(WireSegmentType.HOUT));
				}
			}
			public WireSegment(SourceReferencePosition pos, WireSegmentType segmentType) {
				BRPosition = pos;
				SegmentType = segmentType;
			}
			/// <summary>
			/// Matches by position only, so when two segments share the block position the first
			/// one wins. Returns -1 for null or empty input.
			/// </summary>
			public static int GetIndexOfWireSegment(IReadOnlyList<WireSegment> wsList, Block blk) {
				if (wsList == null || wsList.Count < 1 || blk == null)
					return -1;

				var pos = new SourceReferencePosition(blk.BlockRow_, blk.Col_,
					SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);

				for (int i = 0; i < wsList.Count; ++i) {
					if (wsList[i]?.BRPosition == pos)
						return i;
				}
				return -1;
			}
			public static WireSegment GetWireSegment(IReadOnlyList<WireSegment> wsList, Block blk) {
				if (wsList == null || wsList.Count < 1 || blk == null)
					return null;

				var pos = new SourceReferencePosition(blk.BlockRow_, blk.Col_,
					SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);

				for (int i = 0; i < wsList.Count; ++i) {
					if (wsList[i]?.BRPosition == pos)
						return wsList[i];
				}
				return null;
			}
			/// <summary>
			/// True when at least one of the given flags is set.
			/// </summary>
			public bool ContainsAnyOfWireSegmentTypes(WireSegmentType wst) {
				return ((SegmentType & wst) > 0);
			}
			public override string ToString() {
				return String.Format("WS[BR{0}, C{1}: {2}]", BRPosition.Row, BRPosition.Col, SegmentType);
			}
			public override bool Equals(Object obj) {
				var ws = obj as WireSegment;
				if (ws == null)
					return false;
				return (BRPosition == ws.BRPosition && SegmentType == ws.SegmentType);
			}
			public override int GetHashCode() {
				// Example: BR2, C3 with HIN (8) gives (2 * 10 + 3) * 9 = 207.
				return (BRPosition.Row * 10 + BRPosition.Col) * ((int)SegmentType + 1);
			}
		}

		public class Wire {
			public IReadOnlyList<WireSegment> Segments { get; private set; }
			public int Idx { get; private set; }
			public int NetID { get; private set; }
			public bool IsConnectedToSourceWire { get; private set; }
			public bool IsConnectedToTerminalWire { get; private set; }
			public SourceReferencePosition RefPos {
				get {
					if (Segments == null && Segments.Count >= 1)
						return SourceReferencePosition.Invalid;

					return Segments.Last().BRPosition;
				}
			}
			/// <summary>
			/// The list is copied, so later changes to segments do not reach the wire. Each flag is
			/// true if any segment is SOURCE or TERMINAL.
			/// </summary>
			protected Wire(int netId, int index, IReadOnlyList<WireSegment> segments) {
				Segments = segments?.ToList().AsReadOnly();
				Idx = index;
				NetID = netId;
				if (segments != null) {
					foreach (var ws in segments) {
						if (ws.SegmentType.HasFlag(WireSegmentType.TERMINAL))
							IsConnectedToTerminalWire = true;
						if (ws.SegmentType.HasFlag(WireSegmentType.SOURCE))
							IsConnectedToSourceWire = true;
					}
				}
			}
			/// <summary>
			/// Returns null for no segments, so every Wire has at least one segment.
			/// </summary>
			public static Wire New(int netId, int index, IReadOnlyList<WireSegment> segments) {
				if (segments == null || segments.Count < 1)
					return null;
				return new Wire(netId, index, segments);
			}

			public override string ToString() {
				var sb = new StringBuilder(64 + (Segments?.Count ?? 0) * 64);
				sb.Append(String.Format("Net#{0}:Wire#{1}:S[{2}]", NetID, Idx, (Segments?.Count ?? 0)));
				if (Segments != null) {
					sb.Append("={");
					bool bAdd = false;
					foreach (var ws in Segments) {
						if (bAdd)
							sb.Append(", ");
						bAdd = true;
						sb.Append(ws.ToString());
					}
					sb.Append("}:");
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// Node of Ladder Network
		/// </summary>
		public class LadderNetworkNode {
			public Block RefBlock { get; private set; }
			public Wire WireIn { get; private set; }
			public Wire WireOut { get; private set; }
			public NodeType NodeType { get; private set; }
			public int NetID { get; private set; }

			public LadderNetworkNode(int netId, Block blk, Wire wireIn, Wire wireOut) {
				NetID = netId;
				RefBlock = blk;
				WireIn = wireIn;
				WireOut = wireOut;
				NodeType = Node.GetNodeTypeFromBlock(blk);
			}
			/// <summary>
			/// Placeholder nodes without a block or wires.
			/// </summary>
			public static LadderNetworkNode Invalid { get { return new LadderNetworkNode(-1, null, null, null); } }
			public static LadderNetworkNode InvalidWithNetId(int netId) { return new LadderNetworkNode(netId, null, null, null); }

			public override string ToString() {
				return String.Format("LNN[{0}, {1}, {2}, {3}, {4}]", NodeType, NetID, RefBlock, WireIn, WireOut);
			}
		}

		/// <summary>
		/// Logical graph structure for Ladder Network
		/// </summary>
		public class LNGraph : NGraph {
			/// <summary>
			/// Dictionary where the wire's index (key) is mapped to a VirtualNode object (value) that will be either started and ended in this network.
			/// </summary>
			protected Dictionary<int, VirtualNode> wireIdxToVirtualNode_ = new Dictionary<int, VirtualNode>();
			protected Dictionary<SourceReferencePosition, StandardNode> positionToStandardNode_ = new Dictionary<SourceReferencePosition, StandardNode>();


			/// <summary>
			/// On missing input an error is logged and the graph stays without source and terminal
			/// nodes. After the nodes are built, the remaining steps run in a fixed order:
			/// multi-input detection, checks, then normalization.
			/// </summary>
			public LNGraph(int netId, IReadOnlyList<Wire> wireList, IReadOnlyList<LadderNetworkNode> ladderNetworNodeEnumerable) : base(netId) {
				if (wireList == null || wireList.Count < 1 || ladderNetworNodeEnumerable == null) {
					errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.INV_PARAM, this);
					return;
				}
				// The source goes first and the terminal last in virtualNodeList_; every other
				// virtual node is added between them.
				sourceNode_ = new SourceNode();
				terminalNode_ = new TerminalNode();
				virtualNodeList_.Add(sourceNode_);
				foreach (var lnNode in ladderNetworNodeEnumerable) {
					if (lnNode == null)
						continue;

					// Create standard node
					var stdNode = StandardNode.New(lnNode);

					// Make connection of node and virtual node
					if (lnNode?.RefBlock != null) {
						var pos = new SourceReferencePosition(lnNode.RefBlock.BlockRow_, lnNode.RefBlock.Col_,
							SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);
						// A second node at the same position replaces the first in this map.
						positionToStandardNode_[pos] = stdNode;

						MakeCnnectionOfStandardNodeAndVirtualNode(lnNode.WireIn, stdNode, pos, true);
						MakeCnnectionOfStandardNodeAndVirtualNode(lnNode.WireOut, stdNode, pos, false);
					}
				}
				virtualNodeList_.Add(terminalNode_);

				// A wire gets a virtual node only when some node touches it. A wire with no node
				// at either end leaves the counts different and is reported.
				if (wireList.Count != wireIdxToVirtualNode_.Count)
					errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.FAIL, this);

				// Check and Identify virtual nodes connected to Output nodes with multiple inputs
				FindAndCheckOutputWithMmultipleInputs();

				// Do check after all Virtual Nodes source and terminals were identified but before Bridge Nodes were created
				DoCheck();

				// Normalize LNGraph => input order of OUTPUT node 
				// All OUTPUT nodes with multiple inputs are ignored.
				Normalize();
			}
			public override StandardNode GetStandardNodeOnPosition(SourceReferencePosition pos) {
				StandardNode sn;
				if (!positionToStandardNode_.TryGetValue(pos, out sn))
					return null;
				return sn;
			}
			/// <summary>
			/// Breadth-first from the source. It first orders the nodes fed by the source, then the
			/// nodes fed by each virtual node reached through node outputs. finished keeps a
			/// virtual node from being ordered twice. Skipped when errors exist.
			/// </summary>
			protected void Normalize() {
				if (HasErrors)
					return;

				var finished = new HashSet<VirtualNode>();
				var queue = new Queue<KeyValuePair<StandardNode, VirtualNode>>();

				// Normalize SOURCE node
				// Here we also need to process the situation, when the elemnts of source circuits are not ordered exacly
				// That could happen in the case, when not all the given wire positions are passed to this funciton.
				// If there is a group (or several groups in series) of any node(s) (not only source, could be also function or output) within the same wire ( block row),
				// then those node(s) could be distributed and added to the list of SOURCE node inputs delibirately unordered
				// and it will cause a problem with the reduction
				NormalizeSourceNode();

				// We accept any type of virtualNode (source or normal) as root of tree here
				finished.Add(sourceNode_);
				// The nodes fed by the source; their output virtual nodes form the next level.
				foreach (var stdn in sourceNode_.ConnectedToSNInput)
					queue.Enqueue(new KeyValuePair<StandardNode, VirtualNode>(stdn, stdn.Output));

				// Normalize virtual nodes at outputs of nodes connected to source
				while (queue.Count > 0) {
					var kvp = queue.Dequeue(); var vn = kvp.Value;
					if (vn == null || !finished.Add(vn))
						continue;
					var ws = WireSegment.GetWireSegment(kvp.Key?.LNNode?.WireOut?.Segments, kvp.Key?.LNNode?.RefBlock);
					if (ws != null)
						NormalizeSourceNode(ws, vn);
				}
			}
			/// <summary>
			/// Reorders the nodes fed by vn. The order is where their heads lie on the output wire
			/// of the first node feeding vn, walked from wsStart. Any failure leaves the order as
			/// it is.
			/// </summary>
			protected void NormalizeSourceNode(WireSegment wsStart, VirtualNode vn) {
				if (wsStart == null || vn?.ConnectedToSNOutput == null || vn.IsSource
					|| vn?.ConnectedToSNOutput.Count < 1)
					return;

				// Find wire segments to search
				var lst = vn.ConnectedToSNOutput[0]?.LNNode?.WireOut?.Segments;
				var mashine = NodeInOrderingMashine.New(wsStart, lst);
				if (mashine == null)
					return;

				// Normally input nodes should be passed sorted as much as possible, but we order them to be sure.
				if (!mashine.AddNodes(vn.ConnectedToSNInput))
					return;

				// Replace input nodes with ordered list of nodes
				// Normally input nodes they have to be alreadey proper sorted, but somebody can mix the order manually
				vn.ClearConnectedToSNInput(false);
				// Clearing and re-adding run only after AddNodes accepted every node, so a failure
				// keeps the old order.
				vn.AddToConnectedToSNInput(mashine.OrderedNodeList, false);
				vn.RegeneratePositionRangesAndTypes();
			}
			/// <summary>
			/// Orders the nodes fed by the source, with one ordering machine per row of their
			/// SOURCE segment. The SortedDictionary puts rows in ascending order, and each row is
			/// in wire order. Fewer than 2 nodes need no ordering. Any failure logs an error and
			/// returns before the list is touched.
			/// </summary>
			protected void NormalizeSourceNode() {
				if (sourceNode_.ConnectedToSNInput.Count < 2)
					return;

				// pos.RowIdx --> mashine
				var dict = new SortedDictionary<int, NodeInOrderingMashine>();

				// Distribute nodes to mashines
				foreach (var stdn in sourceNode_.ConnectedToSNInput) {
					var wire_ = stdn?.LNNode?.WireIn;
					if (wire_ == null) {
						errorLogger_.AddError(stdn?.Position ?? SourceReferencePosition.Invalid, RetCode.FAIL, sourceNode_, stdn);
						return;
					}
					var ws = wire_.Segments.FirstOrDefault(x => x != null ? x.SegmentType.HasFlag(WireSegmentType.SOURCE) : false);
					if (ws == null) {
						errorLogger_.AddError(stdn.Position, RetCode.FAIL, sourceNode_, stdn, wire_);
						return;
					}

					// Create mashine and put in dictionary by RowIdx
					NodeInOrderingMashine mashine = null;
					// Nodes whose SOURCE segment lies on the same row share one machine.
					if (!dict.TryGetValue(ws.BRPosition.Row, out mashine) || mashine == null) {
						mashine = NodeInOrderingMashine.New(ws, wire_.Segments);
						if (mashine == null) {
							errorLogger_.AddError(stdn.Position, RetCode.FAIL, sourceNode_, stdn, wire_, ws);
							return;
						}
						dict[ws.BRPosition.Row] = mashine;
					}
					
					// Add to mashine
					if (!mashine.AddNode(stdn)) {
						errorLogger_.AddError(stdn.Position, RetCode.FAIL, sourceNode_, stdn, mashine);
						return;
					}
				}

				// Replace input nodes with ordered sorted lists of nodes
				// This is needed because the source nodes with the same RowIdx position could be present in unordered way
				sourceNode_.ClearConnectedToSNInput(false);
				foreach (var mat in dict.Values)
					sourceNode_.AddToConnectedToSNInput(mat.OrderedNodeList, false);

				sourceNode_.RegeneratePositionRangesAndTypes();
			}
			/// <summary>
			/// Reads multipleInputNodes_, so FindAndCheckOutputWithMmultipleInputs has to run
			/// before it. Each node stops at its first structural error. Virtual nodes are checked
			/// only when no node error was found.
			/// </summary>
			protected void DoCheck() {
				foreach (var kvp in positionToStandardNode_) {
					var sn = kvp.Value;
					if (sn == null)
						continue;

					if (sn.LNNode?.RefBlock == null) {
						errorLogger_.AddError(kvp.Key, RetCode.FAIL, sn);
						continue;
					}
					if (sn.Input == null) {
						errorLogger_.AddError(kvp.Key, RetCode.LDR_INV_CON_SN_IN, sn);
						continue;
					}
					if (sn.Input == sn.Output) {
						errorLogger_.AddError(kvp.Key, RetCode.LDR_INV_CON_SN_SHORTCUT, sn);
						continue;
					}
					// Only non-HEAD input nodes of multi-input OUTPUT are allowed without output
					if (sn.Output == null && (sn.Type != NodeType.OUTPUT || !sn.IsOneOfMultiInputNodes ||
						sn.LNNode.RefBlock.BlockMBType_ == Block.BlockMBType.HEAD)) {
						errorLogger_.AddError(kvp.Key, RetCode.LDR_INV_CON_SN_OUT, sn);
						continue;
					}

					// Check types connected to input
					if (!sn.CanConnectToInput.HasFlag(sn.Input.Type) ||
						(~sn.CanConnectToInput & sn.Input.ConnectedToTypesSNOutput) != 0 ||
						(sn.CanConnectToInput & sn.Input.ConnectedToTypesSNOutput) == 0)
						errorLogger_.AddError(kvp.Key, RetCode.LDR_INV_CON_SN_IN, sn);

					// Check types connected to output
					if (sn.Output != null) {
						// The same three rules apply on the input and the output side. The virtual
						// node's own type must be allowed. No connected node type may lie outside
						// the allowed mask, and at least one must lie inside it.
						if (!sn.CanConnectToOutput.HasFlag(sn.Output.Type) ||
							(~sn.CanConnectToOutput & sn.Output.ConnectedToTypesSNInput) != 0 ||
							(sn.CanConnectToOutput & sn.Output.ConnectedToTypesSNInput) == 0)
							errorLogger_.AddError(kvp.Key, RetCode.LDR_INV_CON_SN_OUT, sn);
					}

					// Function has to be connected to terminal or be the only one at its output
					if (sn.Type == NodeType.FUNCTION) {
						// && binds tighter than ||. An error is reported when there is no output,
						// or when the output is neither the terminal nor fed by this node alone.
						if (sn.Output == null || !sn.Output.IsTerminal && !sn.Output.IsOneFromSNOutput)
							errorLogger_.AddError(kvp.Key, RetCode.LDR_INV_CON_SN_OUT, sn);
					}

					// Inputs of multi-input OUTPUT must not share the same virtual node
					if (HasOutputWithMmultipleInputs && sn.Type == NodeType.OUTPUT) {
						bool bShortcut = false;
						var vnIn = sn.Input;
						// For JOG the last multi-input node is left out of the comparison. A JOG
						// TAIL skips the check entirely, since a count of -1 runs no loop.
						bool isJog = sn.LNNode?.RefBlock?.Ins_?.Type_ == PLC_Instruction.InsType.JOG;
						int count = isJog ? multipleInputNodes_.Count - 1 : multipleInputNodes_.Count;
						if (isJog && sn.LNNode.RefBlock.BlockMBType_ == Block.BlockMBType.TAIL)
							count = -1;
						for (int i = 0; !bShortcut && i < count; ++i) {
							var miNode = multipleInputNodes_[i];
							if (miNode != sn && vnIn == miNode.Input)
								bShortcut = true;
						}
						if (bShortcut)
							errorLogger_.AddError(kvp.Key, RetCode.LDR_INV_CON_MB_IN_SHORTCUT, sn);
					}
				}
				if (HasErrors)
					return;

				// Check virtual nodes which are not connected at one side
				foreach (var vn in virtualNodeList_) {
					if (vn == null)
						continue;
					// Reported when a virtual node other than the source has no feeding node, or
					// one other than the terminal feeds no node.
					if (vn.IsZeroFromSNOutput && !vn.IsSource || vn.IsZeroToSNInput && !vn.IsTerminal) {
						StandardNode sn = null;
						// The error points at a node on the connected side; with both sides empty
						// it has no position.
						if (!vn.IsZeroFromSNOutput)
							sn = vn.ConnectedToSNOutput[0];
						else if (!vn.IsZeroToSNInput)
							sn = vn.ConnectedToSNInput[0];
						errorLogger_.AddError(sn?.Position ?? SourceReferencePosition.Invalid, RetCode.LDR_INV_CON, vn);
					}
				}
			}
			/// <summary>
			/// Virtual nodes are keyed by wire index, so all nodes on one wire meet at one virtual
			/// node. The first sighting of a wire decides which one.
			/// </summary>
			protected void MakeCnnectionOfStandardNodeAndVirtualNode(Wire wire, StandardNode stdNode, SourceReferencePosition pos, bool IsInput) {
				if (wire == null)
					return;

				int wireIdx = wire.Idx;
				VirtualNode vn;
				if (wireIdxToVirtualNode_.ContainsKey(wireIdx))
					vn = wireIdxToVirtualNode_[wireIdx];
				else {
					if (wire.IsConnectedToSourceWire && wire.IsConnectedToTerminalWire)
						errorLogger_.AddError(pos, RetCode.LDR_INV_CON_SW_TW, wire);

					// SOURCE is checked before TERMINAL, so a wire touching both (already
					// reported) maps to the source.
					if (wire.IsConnectedToSourceWire)
						vn = sourceNode_;
					else if (wire.IsConnectedToTerminalWire)
						vn = terminalNode_;
					else {
						vn = new VirtualNode();
						virtualNodeList_.Add(vn);
					}
					wireIdxToVirtualNode_.Add(wireIdx, vn);
				}

				if (IsInput) {
					stdNode.Input = vn;
					vn.AddToConnectedToSNInput(stdNode, null, 1);
					return;
				}
				stdNode.Output = vn;
				vn.AddToConnectedToSNOutput(stdNode);
			}
			/// <summary>
			/// The terminal must be fed by at least one node. A multi-input node must be the only
			/// non-null node feeding the terminal; any other node before or after it is reported.
			/// </summary>
			protected void FindAndCheckOutputWithMmultipleInputs() {
				if (terminalNode_ == null || terminalNode_.ConnectedToSNOutput == null || terminalNode_.ConnectedToSNOutput.Count < 1) {
					errorLogger_.AddError(terminalNode_?.Position ?? SourceReferencePosition.Invalid, RetCode.LDR_INV_CON_NO_TW, terminalNode_);
					return;
				}

				// Find multi-input node, which has to be the only node connected to terminal
				bool bFirst = true;
				StandardNode mbNode = null;
				foreach (var sn in terminalNode_.ConnectedToSNOutput) {
					if (sn == null)
						continue;
					if (sn.IsOneOfMultiInputNodes && mbNode == null) {
						mbNode = sn;
						if (bFirst)
							continue;
					}
					bFirst = false;
					if (mbNode != null) {
						errorLogger_.AddError(sn.Position, RetCode.LDR_INV_CON_MB_WITH_OTHER_NODES, terminalNode_.ConnectedToSNOutput);
						return;
					}
				}
				if (mbNode == null)
					return;

				// Check multi block
				var insType = mbNode.LNNode?.RefBlock?.Ins_?.Type_;
				int numOfReqBlocks = PLC_Instruction.GetNumOfReqBlocks(insType ?? PLC_Instruction.InsType.invalid);
				var mb = mbNode.LNNode?.RefBlock?.MB_;
				// The multi block needs a HEAD and a TAIL, 2 or 3 required blocks, and a MIDDLE-IN
				// when 3. The node feeding the terminal must be the HEAD.
				if (mb?.Head_ == null || mb.Tail_ == null || Utils.IsNotInInterval(numOfReqBlocks, 2, 3) ||
					(numOfReqBlocks == 3 && mb.MiddleIn_ == null) || mbNode.LNNode.RefBlock.BlockMBType_ != Block.BlockMBType.HEAD) {
					errorLogger_.AddError(mbNode.Position, RetCode.FAIL, mbNode);
					return;
				}

				// Collect input nodes of multi block in order HEAD, MIDDLE-IN, TAIL
				var miNodeList = positionToStandardNode_.Values.Where(x => x.IsOneOfMultiInputNodes).ToList();
				bool bFailed = false;
				// Every part is tried even after one fails, so multipleInputNodes_ may hold a
				// partial list when INV_MB is logged.
				if (!AddMBInputNode(mb.Head_, miNodeList))
					bFailed = true;
				if (numOfReqBlocks == 3 && !AddMBInputNode(mb.MiddleIn_, miNodeList))
					bFailed = true;
				if (!AddMBInputNode(mb.Tail_, miNodeList))
					bFailed = true;
				if (bFailed) {
					errorLogger_.AddError(mbNode.Position, RetCode.INV_MB, terminalNode_.ConnectedToSNOutput);
					return;
				}
			}
			protected bool AddMBInputNode(Block blk, List<StandardNode> miNodeList) {
				if (blk == null || miNodeList == null)
					return false;

				var sn = miNodeList.FirstOrDefault(x => x.ContainsRefBlock(blk));
				if (sn == null)
					return false;

				if (multipleInputNodes_ == null)
					multipleInputNodes_ = new List<StandardNode>();
				multipleInputNodes_.Add(sn);
				return true;
			}
			/// <summary>
			/// Orders nodes by where their head segment sits in a wire searched from one start
			/// segment. sdSN_ is keyed by that index.
			/// </summary>
			protected class NodeInOrderingMashine {
				private List<WireSegment> wsNodeList_;
				private SortedDictionary<int, StandardNode> sdSN_ = new SortedDictionary<int, StandardNode>();

				protected NodeInOrderingMashine(WireSegment ws, List<WireSegment> wsCorrectlyOrederedNodeList) {
					WS = ws;
					wsNodeList_ = wsCorrectlyOrederedNodeList;
				}
				/// <summary>
				/// wsStart must be in wsROList, compared by reference. bFound stays true when it is
				/// absent, and then null is returned. Positions in the list must be unique, since
				/// Dictionary.Add throws on a repeated key.
				/// </summary>
				public static NodeInOrderingMashine New(WireSegment wsStart, IReadOnlyList<WireSegment> wsROList) {
					if (wsStart == null || wsROList == null || wsStart.SegmentType == WireSegmentType.NONE)
						return null;

					// Create dictionary position --> wire segment
					var dictPos2ws = new Dictionary<SourceReferencePosition, WireSegment>();
					bool bFound = true;
					for (int i = 0; i < wsROList.Count; ++i) {
						var ws = wsROList[i];
						if (ws == wsStart)
							bFound = false;
						dictPos2ws.Add(ws.BRPosition, ws); // every position could be only one time
					}
					if (bFound)
						return null;

					// Search
					var wsNodeList = new List<WireSegment>();
					var finishedWireSegments = new HashSet<WireSegment>();
					if (!WireSearch(dictPos2ws, wsStart, finishedWireSegments, wsNodeList))
						return null;

					return new NodeInOrderingMashine(wsStart, wsNodeList);
				}
				public WireSegment WS { get; private set; }

				/// <summary>
				/// Sorted by ascending index in the searched segment list.
				/// </summary>
				public List<StandardNode> OrderedNodeList { get { return sdSN_.Values.ToList(); } }
				/// <summary>
				/// Adding the same node twice is accepted. A different node for an occupied slot,
				/// or a block not in the list, returns false.
				/// </summary>
				public bool AddNode(StandardNode sn) {
					var idx = WireSegment.GetIndexOfWireSegment(wsNodeList_, sn?.LNNode?.RefBlock);
					if (Utils.IsNotInInterval(idx, 0, wsNodeList_.Count - 1))
						return false;
					if (sdSN_.ContainsKey(idx))
						return (sdSN_[idx] == sn);
					sdSN_.Add(idx, sn);
					return true;
				}
				public bool AddNodes(IEnumerable<StandardNode> snEnumerable) {
					if (snEnumerable == null)
						return false;
					foreach (var sn in snEnumerable) {
						if (sn != null && !AddNode(sn))
							return false;
					}
					return true;
				}
				private static void Enqueue(Queue<WireSegment> searchOrders, Dictionary<SourceReferencePosition, WireSegment> dictPos2ws, SourceReferencePosition srp,
						HashSet<WireSegment> finishedWireSegments, WireSegmentType reqType) {
					if (searchOrders == null || dictPos2ws == null || finishedWireSegments == null)
						return;
					WireSegment ws;
					if (!dictPos2ws.TryGetValue(srp, out ws) || ws == null || !ws.ContainsAnyOfWireSegmentTypes(reqType) ||
						finishedWireSegments.Contains(ws))
						return;
					searchOrders.Enqueue(ws);
				}
				/// <summary>
				/// Depth-first walk over connected cells. A segment is appended only after
				/// everything reached from it, so a node head at wsStart ends up last. Links run
				/// from HIN to the left cell's HOUT/VUP/VDOWN, and from VUP to the VDOWN above.
				/// They also run from HOUT/VUP/VDOWN to the right cell's HIN, and from VDOWN to the
				/// VUP below.
				/// </summary>
				private static bool WireSearch(
						Dictionary<SourceReferencePosition, WireSegment> dictPos2ws,
						WireSegment wsStart,
						HashSet<WireSegment> finishedWireSegments,
						List<WireSegment> wsNodeList
					) {
					if (dictPos2ws == null || dictPos2ws.Count < 1)
						return false;

					// A segment already walked is not an error; it only adds nothing.
					if (wsStart == null || !finishedWireSegments.Add(wsStart))
						return true;

					var searchOrders = new Queue<WireSegment>();

					// Create search orders
					if (wsStart.SegmentType.HasFlag(WireSegmentType.HIN))
						Enqueue(searchOrders, dictPos2ws, new SourceReferencePosition(wsStart.BRPosition.Row, wsStart.BRPosition.Col - 1,
							SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), finishedWireSegments,
							WireSegmentType.HOUT | WireSegmentType.VUP | WireSegmentType.VDOWN);
					if (wsStart.SegmentType.HasFlag(WireSegmentType.VUP))
						Enqueue(searchOrders, dictPos2ws, new SourceReferencePosition(wsStart.BRPosition.Row - 1, wsStart.BRPosition.Col,
							SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), finishedWireSegments, WireSegmentType.VDOWN);
					if (wsStart.ContainsAnyOfWireSegmentTypes(WireSegmentType.HOUT | WireSegmentType.VUP | WireSegmentType.VDOWN))
						Enqueue(searchOrders, dictPos2ws, new SourceReferencePosition(wsStart.BRPosition.Row, wsStart.BRPosition.Col + 1,
							SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), finishedWireSegments, WireSegmentType.HIN);
					if (wsStart.SegmentType.HasFlag(WireSegmentType.VDOWN))
						Enqueue(searchOrders, dictPos2ws, new SourceReferencePosition(wsStart.BRPosition.Row + 1, wsStart.BRPosition.Col,
							SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), finishedWireSegments, WireSegmentType.VUP);

					// Go through all orders
					while (searchOrders.Count > 0) {
						var searchOrder = searchOrders.Dequeue();
						// A segment can be queued twice before its first walk ends, so it is
						// checked again here.
						if (finishedWireSegments.Contains(searchOrder))
							continue;

						if (!WireSearch(dictPos2ws, searchOrder, finishedWireSegments, wsNodeList))
							return false;
					}

					// Add ws to wsNodeList in "In" or "Out" order
					if (wsStart.IsNodeInOrOut)
						wsNodeList.Add(wsStart);

					return true;
				}
			}
		}

		// Ladder Network class lead searching, other participanse are doing the transformations
		protected struct SearchOrder {
			/// <summary>
			/// Cell position plus the side of the block being searched.
			/// </summary>
			public SourceReferencePosition Pos { get; private set; }
			public PositionSide Side { get; private set; }
			public SearchOrder(SourceReferencePosition pos, PositionSide side) {
				Pos = pos;
				Side = side;
			}
			public override string ToString() {
				return String.Format("SO[{0}, {1}]", Pos, Side);
			}
			public override bool Equals(Object obj) {
				if (!(obj is SearchOrder))
					return false;
				var so = (SearchOrder)obj;
				return Pos == so.Pos && Side == so.Side;
			}
			public override int GetHashCode() {
				// Example: R1, C3, OUT gives 1001 + 6 + 2 = 1009.
				return Pos.Row * 1001 + Pos.Col * 2 + (int)Side;
			}
		}
		protected struct WireSearchResult {
			public bool IsOK { get; private set; }
			public Wire FoundWire { get; private set; }
			public WireSearchResult(bool isok, Wire wire = null) {
				IsOK = isok;
				FoundWire = wire;
			}
		}
		[Flags]
		protected enum PositionSide { NONE = 0, IN = 1 << 0, OUT = 1 << 1 }
		
		private LNGraph netGraph_ = null;
		private List<RNGraph> reducedGraphList_ = new List<RNGraph>();
		private List<Wire> wireList_ = new List<Wire>(10);
		/// <summary>
		/// -1 means no SOURCE segment has been seen yet.
		/// </summary>
		private int brIdxMaxForSourceSegment_ = -1; // maximal index of row for source wire - this row could be more inside than all found
		private int brIdxMinForSourceSegment_ = -1; // minimal index of row for source wire
		
		/// <summary>
		/// Keyed by segment equality (position and flags), so a segment found again maps to the
		/// wire it already belongs to.
		/// </summary>
		Dictionary<WireSegment, Wire> usedWireSegments_ = new Dictionary<WireSegment, Wire>(40); // contains segments and wires to which they belong
		Dictionary<SourceReferencePosition, List<WireSegment>> foundWireSegments_ = new Dictionary<SourceReferencePosition, List<WireSegment>>(40); // all correctly found wire segments
		Dictionary<SourceReferencePosition, LadderNetworkNode> foundLNNodes_ = new Dictionary<SourceReferencePosition, LadderNetworkNode>(10);
		private MPErrorLoger errorLogger_ = new MPErrorLoger();

		private LadderNetwork(int id) {
			NetID = id;
		}

		/// <summary>
		/// Returns null when neither nodes nor wires were found. startRowIdx comes back behind the
		/// column-0 rows this network reached, so the next call starts after them.
		/// </summary>
		public static LadderNetwork New(int id, IReadOnlyList<BlockRung> brList, ref int startRowIdx) {
			var result = new LadderNetwork(id);
			if (result.doInit(brList, ref startRowIdx))
				return result;
			return null;
		}
		public static LadderNetwork New(int id, IReadOnlyList<BlockRung> brList, SourceReferencePosition brPos) {
			var result = new LadderNetwork(id);
			if (result.doInit(brList, brPos))
				return result;
			return null;
		}

		public bool HasErrors { get { return errorLogger_.HasErrors; } }
		public IReadOnlyList<MPErrorLoger.ErrorLog> ErrorList_ { get { return errorLogger_.ErrorList_; } }
		public string GetErrorsInString() { return errorLogger_.GetErrorsInString(); }

		public int NetID { get; private set; }
		public SourceReferencePosition Position { get; protected set; }
		public IReadOnlyList<WireSegment> UsedWireSegments {
			get { return usedWireSegments_?.Keys?.ToList()?.AsReadOnly(); }
		}
		public IReadOnlyList<SourceReferencePosition> FoundLNNodePositions {
			get { return foundLNNodes_?.Keys?.ToList()?.AsReadOnly(); }
		}
		public int BRIdxMaxForSourceSegment { get { return brIdxMaxForSourceSegment_; } }
		public int BRIdxMinForSourceSegment { get { return brIdxMinForSourceSegment_; } }
		public LNGraph NetGraph { get { return netGraph_; } }
		public IReadOnlyList<RNGraph> ReducedGraphs { get { return reducedGraphList_; } }
		/// <summary>
		/// The last reduced graph, or the LNGraph when no reduction made new groups.
		/// </summary>
		public NGraph MostReducedGraph {
			get {
				if (reducedGraphList_ == null || reducedGraphList_.Count <= 0)
					return NetGraph;
				return reducedGraphList_.Last();
			}
		}
		public LadderNetworkNode GetLNNode(SourceReferencePosition pos) {
			LadderNetworkNode lnn;
			if (foundLNNodes_.TryGetValue(pos, out lnn))
				return lnn;
			return null;
		}
		public List<WireSegment> GetWireSegments(SourceReferencePosition pos) {
			List<WireSegment> lstWS;
			if (!foundWireSegments_.TryGetValue(pos, out lstWS) || lstWS == null || lstWS.Count < 1)
				return null;
			return lstWS;
		}
		public Wire GetWire(WireSegment ws) {
			if (ws == null)
				return null;
			Wire wire;
			if (usedWireSegments_.TryGetValue(ws, out wire) && wire != null)
				return wire;
			return null;
		}
		/// <summary>
		/// null when no segments are stored at pos; an empty list when none of them belongs to a
		/// wire.
		/// </summary>
		public List<Wire> GetWires(SourceReferencePosition pos) {
			var result = new List<Wire>();
			var lstWS = GetWireSegments(pos);
			if (lstWS == null || lstWS.Count < 1)
				return null;
			Wire wire;
			foreach (var ws in lstWS) {
				if (usedWireSegments_.TryGetValue(ws, out wire) && wire != null)
					result.Add(wire);
			}
			return result;
		}
		
		/// <summary>
		/// Search start block and its position
		/// </summary>
		/// <param name="startRowIdx">Starting row index where to search and updated outgoing value. 
		/// We usually skips rows where wires structure only is searched</param>
		/// <returns></returns>
		protected Block FindStartBlock(IReadOnlyList<BlockRung> brList, ref int startRowIdx) {
			// Scans from startRowIdx for the first live column-0 block with a type from CL to END,
			// and sets startRowIdx to its row. An index outside brList logs INV_PARAM.
			if (brList == null || Utils.IsNotInInterval(startRowIdx, 0, brList.Count - 1)) {
				errorLogger_.AddError((SourceReferencePosition)LadderPosition.Invalid, RetCode.INV_PARAM, (object)null);
				return null;
			}
			for (int i = startRowIdx; i < brList.Count; ++i) {
				var blk = brList[i]?.GetBlock(0);
				if (blk != null && !blk.IsDead && !Utils.IsNotInInterval(blk.BlockType_, Block.BlockType.CL, Block.BlockType.END)) {
					startRowIdx = i;
					return blk;
				}
			}
			return null;
		}
		/// <summary>
		/// Add all positions of Wires connected to Input or Output of one block to queue of positions to be searched
		/// </summary>
		/// <param name="searchBlocks"></param>
		/// <param name="finishedSearchOfBlocks"></param>
		/// <param name="wire"></param>
		/// <param name="actalPos"></param>
		protected void EnqueueBlockPositionsConnectedToWire(Queue<SourceReferencePosition> searchBlocks,
				HashSet<SourceReferencePosition> finishedSearchOfBlocks, Wire wire, SourceReferencePosition actalPos) {
			// Skips segments at the current position and plain wire cells. Input heads are queued
			// even when finished, output heads only when not; the search loop drops finished
			// positions either way.
			if (searchBlocks == null || finishedSearchOfBlocks == null || wire == null || wire.Segments == null)
				return;
			foreach (var ws in wire.Segments) {
				if (ws.BRPosition == actalPos)
					continue;
				if (ws.SegmentType.HasFlag(WireSegmentType.HWIRE))
					continue;

				if (ws.SegmentType.HasFlag(WireSegmentType.HIN) ||
					ws.SegmentType.HasFlag(WireSegmentType.HOUT) && finishedSearchOfBlocks.Contains(ws.BRPosition) == false)
					searchBlocks.Enqueue(ws.BRPosition);
			}
		}
		protected bool doInit(IReadOnlyList<BlockRung> brList, ref int startRowIdx) {
			var lnnList = FindAllWiresAndLNNodesOfOneNetwork(brList, ref startRowIdx);
			return doInitPhase2(lnnList);
		}
		protected bool doInit(IReadOnlyList<BlockRung> brList, SourceReferencePosition brPos) {
			var lnnList = FindAllWiresAndLNNodesOfOneNetwork(brList, brPos);
			return doInitPhase2(lnnList);
		}
		/// <summary>
		/// Returns true once a graph was built, even with errors, so callers read HasErrors. With
		/// wires but no nodes, each wire is reported and the result is HasErrors.
		/// </summary>
		protected bool doInitPhase2(List<LadderNetworkNode> lnnList) {
			if (lnnList == null)
				return false;
			if (lnnList.Count < 1) {
				if (wireList_.Count < 1)
					return false;

				// We have the situation with not connected Wires (not connected to blocks)
				foreach (var wire in wireList_) {
					if (wire == null)
						continue;
					errorLogger_.AddError(wire.RefPos, RetCode.LDR_INV_CON_MISSING_NODES, wire);
				}
				return this.HasErrors;
			}
			netGraph_ = new LNGraph(NetID, wireList_, lnnList);
			if (netGraph_.HasErrors) {
				foreach (var err in netGraph_.ErrorList_)
					errorLogger_.AddError(err);
			}
			else {
				// Reduces again while each step makes new groups without errors. The last step,
				// which made none or failed, is not kept; only its errors are copied.
				var rng = RNGraph.New(netGraph_);
				while (rng != null && !rng.HasErrors && rng.MadeNewGroups > 0) {
					reducedGraphList_.Add(rng);
					rng = RNGraph.New(rng);
				}

				// First RNGraph transfers errors from me but uses me as child. Each next graph does not transfer the errors which come first.
				if (rng != null) {
					foreach (var err in rng.ErrorList_)
						errorLogger_.AddError(err);
				}
			}

			// Now after all types of transformations, we can analyse and check, if the network is OK
			if (!HasErrors) {
				var mostReducedGraph = MostReducedGraph;
				if (mostReducedGraph != null) {
					// The outcome is read through ErrorList_, not the return value.
					mostReducedGraph.IsValidForGetMP();
					foreach (var err in mostReducedGraph.ErrorList_)
						errorLogger_.AddError(err);
				}
			}
			return true;
		}

		protected List<LadderNetworkNode> FindAllWiresAndLNNodesOfOneNetwork(
			IReadOnlyList<BlockRung> brList, ref int startRowIdx) {

			// Handle start block
			var blkStart = FindStartBlock(brList, ref startRowIdx);
			return FindAllWiresAndLNNodesOfOneNetwork(brList, blkStart, ref startRowIdx);
		}
		/// <summary>
		/// Returns null for a position outside brList or not of block-rung type. The row index is a
		/// local copy, so this overload does not report how far the search went.
		/// </summary>
		protected List<LadderNetworkNode> FindAllWiresAndLNNodesOfOneNetwork(
			IReadOnlyList<BlockRung> brList, SourceReferencePosition brPos) {
			if (brPos.Type != SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG ||
				Utils.IsNotInInterval(brPos.Row, 0, ((brList != null) ? brList.Count : 0) - 1))
				return null;
			var blkStart = brList[brPos.Row]?.GetBlock(brPos.Col);
			var rowIndex = brPos.Row;
			return FindAllWiresAndLNNodesOfOneNetwork(brList, blkStart, ref rowIndex);
		}
		protected List<LadderNetworkNode> FindAllWiresAndLNNodesOfOneNetwork(
			IReadOnlyList<BlockRung> brList, Block blkStart, ref int startRowIdx) {
			
			if (blkStart == null)
				return null;
			Position = new SourceReferencePosition(blkStart.BlockRow_, blkStart.Col_, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);
			// After this, startRowIdx is raised past every column-0 row the search reaches.
			startRowIdx++; // Increase by 1 the out value to skip this first row 

			// Create result list, dictionary for fast find and insert first block
			var result = new List<LadderNetworkNode>();
			var finishedSearchOfBlocks = new HashSet<SourceReferencePosition>();
			var searchBlocks = new Queue<SourceReferencePosition>();
			searchBlocks.Enqueue(new SourceReferencePosition(blkStart.BlockRow_, blkStart.Col_, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG));

			// Do breadth-first search at Ladder Network net
			while (searchBlocks.Count > 0) {
				// Take the next position and store it as finished
				var pos = searchBlocks.Dequeue();
				if (finishedSearchOfBlocks.Add(pos) == false)
					continue;
				if (Utils.IsNotInInterval(pos.Row, 0, brList.Count))
					continue;
				if (pos.Col == 0 && pos.Row >= startRowIdx)
					startRowIdx = pos.Row + 1;

				// Get block at position for default BR type
				var blk = brList[pos.Row]?.GetBlock(pos.Col);

				if (blk == null || blk.IsDead)
					continue;
				// Check default blocks
				var blkType = blk.BlockType_;
				// EMPTY and lower, types after END, and MB spacers are not nodes.
				if (blkType <= Block.BlockType.EMPTY || blkType > Block.BlockType.END)
					continue;
				if (blkType == Block.BlockType.MB && blk.BlockMBType_ == Block.BlockMBType.SPACER)
					continue;

				// Search wires to all directions from the current position and analyze block input, except WIRE, MB non-HEAD
				var wireIn = CreateWireFromPositionAndSaveItToWireList(brList, pos, PositionSide.IN);
				// WIRE blocks and non-HEAD multi-block parts get no output wire; a wire block's
				// single search already covers both its sides.
				var wireOut = (blkType == Block.BlockType.WIRE ||
					blkType == Block.BlockType.MB && blk.BlockMBType_ != Block.BlockMBType.HEAD) ? null :
					CreateWireFromPositionAndSaveItToWireList(brList, pos, PositionSide.OUT);
				// An input wire is required. The same wire on both sides would short the block.
				if (wireIn == null || wireIn == wireOut)
					errorLogger_.AddError(pos, RetCode.LDR_INV_CON, (wireIn != null) ? wireIn : blk);

				// Add all nodes from search orders to queue
				EnqueueBlockPositionsConnectedToWire(searchBlocks, finishedSearchOfBlocks, wireIn, pos);
				EnqueueBlockPositionsConnectedToWire(searchBlocks, finishedSearchOfBlocks, wireOut, pos);

				// For a multi block, the wires of its other parts are searched from here, and
				// their positions are enqueued relative to pos.
				if (blkType == Block.BlockType.MB) {
					if (blk.MB_?.Items_ != null) {
						foreach (var mbBlk in blk.MB_?.Items_) {
							// Skip spacers and default block
							if (mbBlk == null || mbBlk.BlockMBType_ == Block.BlockMBType.SPACER || mbBlk == blk)
								continue;
							
							// Search wire to the input of item and add position
							var wire = CreateWireFromPositionAndSaveItToWireList(brList,
								new SourceReferencePosition(mbBlk.BlockRow_, mbBlk.Col_, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG),
								PositionSide.IN);
							EnqueueBlockPositionsConnectedToWire(searchBlocks, finishedSearchOfBlocks, wire, pos);
							// Repeat for output if HEAD
							if (mbBlk.BlockMBType_ == Block.BlockMBType.HEAD) {
								wire = CreateWireFromPositionAndSaveItToWireList(brList,
									new SourceReferencePosition(mbBlk.BlockRow_, mbBlk.Col_, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG),
									PositionSide.OUT);
								EnqueueBlockPositionsConnectedToWire(searchBlocks, finishedSearchOfBlocks, wire, pos);
							}
						}
					}
				}

				// Create LNNode and append it to results list
				if (blkType != Block.BlockType.WIRE) {
					var lnn = new LadderNetworkNode(NetID, blk, wireIn, wireOut);
					if (foundLNNodes_.ContainsKey(pos)) {
						var ln = foundLNNodes_[pos];
						if (!lnn.Equals(ln))
							errorLogger_.AddError(pos, RetCode.FAIL, pos, lnn, ln);
					}
					else {
						foundLNNodes_[pos] = lnn;
						result.Add(lnn);
					}
				}
			}
			// null only when neither nodes nor wires were found; an empty list means wires without
			// nodes.
			if (foundLNNodes_.Count < 1 && wireList_.Count < 1)
				return null;
			return result;
		}

		/// <summary>
		/// Flags of one cell for a search side. Column 0 adds SOURCE on the input side, and column
		/// 9 adds TERMINAL to an output wire. Rows outside brList, dead blocks and types outside
		/// EMPTY..END give NONE, which ends the search there.
		/// </summary>
		protected WireSegmentType GetWireSegmentTypesOfPosition(IReadOnlyList<BlockRung> brList, int blkRowIdx, int blkColIdx, PositionSide searchSide) {
			if (brList == null ||
				Utils.IsNotInInterval(blkRowIdx, 0, brList.Count - 1))
				return WireSegmentType.NONE;
			var blk = brList[blkRowIdx]?.GetBlock(blkColIdx);
			if (blk == null || blk.IsDead || Utils.IsNotInInterval(blk.BlockType_, Block.BlockType.EMPTY, Block.BlockType.END))
				return WireSegmentType.NONE;

			// Analyze Wire and Source
			bool IsWire = (blk.BlockType_ == Block.BlockType.WIRE);
			var result = (IsWire) ? WireSegmentType.HWIRE : WireSegmentType.NONE;
			// A WIRE block has both sides, so both parts are evaluated whatever side was asked
			// for.
			if (IsWire || searchSide == PositionSide.IN) {
				if (blk.HasWireIn)
					result |= WireSegmentType.HIN;

				// Left Side Wire is a Source
				if (blkColIdx == 0)
					result |= WireSegmentType.SOURCE;
			}
			if (IsWire || searchSide == PositionSide.OUT) {
				if (blk.HasWireOut) {
					result |= WireSegmentType.HOUT;

					// Right side wire is Terminal
					if (blkColIdx == 9)
						result |= WireSegmentType.TERMINAL;
				}
				if (blkColIdx < 9) {
					// VDOWN
					if (blk.IsWireRightSideDown_)
						result |= WireSegmentType.VDOWN;

					// VUP
					if (blkRowIdx > 0 && brList[blkRowIdx - 1]?.GetBlock(blkColIdx)?.IsWireRightSideDown_ == true)
						result |= WireSegmentType.VUP;

					// NEXT_IN
					if (brList[blkRowIdx]?.GetBlock(blkColIdx + 1)?.HasWireIn == true)
						result |= WireSegmentType.NEXT_HIN;
				}
			}
			return result;
		}
		/// <summary>
		/// An HWIRE cell becomes one segment. Other cells may become two at the same position: the
		/// input head with SOURCE, and the output head with verticals and TERMINAL. Verticals
		/// without an output head get a segment of their own. NEXT_HIN only steers the search and
		/// is never stored.
		/// </summary>
		protected List<WireSegment> GetWireSegmentsFromPositionAndFoundSegTypes(SourceReferencePosition pos, WireSegmentType foundTypes) {

			if (foundTypes == WireSegmentType.NONE)
				return null;
			
			var lst = new List<WireSegment>();
			if (foundTypes.HasFlag(WireSegmentType.HWIRE)) {
				lst.Add(new WireSegment(pos, foundTypes & ~(WireSegmentType.NEXT_HIN)));
				return lst;
			}
			if (foundTypes.HasFlag(WireSegmentType.HIN)) {
				lst.Add(new WireSegment(pos, foundTypes & (WireSegmentType.SOURCE | WireSegmentType.HIN)));
			}
			if (foundTypes.HasFlag(WireSegmentType.HOUT)) {
				lst.Add(new WireSegment(pos, foundTypes & (WireSegmentType.HOUT|WireSegmentType.VUP|WireSegmentType.VDOWN|WireSegmentType.TERMINAL)));
			}
			else {
				if (foundTypes.HasFlag(WireSegmentType.VUP) || foundTypes.HasFlag(WireSegmentType.VDOWN)) {
					lst.Add(new WireSegment(pos, foundTypes & (WireSegmentType.VUP|WireSegmentType.VDOWN)));
				}
			}
			return lst;
		}
		/// <summary>
		/// Neighbour cells to visit. VUP leads to the cell above (output side) and above-right
		/// (input side). HIN leads left, NEXT_HIN right, and VDOWN to below and below-right. The
		/// row below is not bounds-checked here; GetWireSegmentTypesOfPosition gives NONE outside
		/// brList.
		/// </summary>
		protected void EnqueueSearchOrders(Queue<SearchOrder> searchOrders, SourceReferencePosition pos, WireSegmentType foundSegTypes) {

			if (pos.Row > 0 && foundSegTypes.HasFlag(WireSegmentType.VUP)) {
				searchOrders.Enqueue(new SearchOrder(new SourceReferencePosition(pos.Row - 1, pos.Col, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), PositionSide.OUT));
				if (pos.Col < 9)
					searchOrders.Enqueue(new SearchOrder(new SourceReferencePosition(pos.Row - 1, pos.Col + 1, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), PositionSide.IN));
			}
			if (pos.Col > 0 && foundSegTypes.HasFlag(WireSegmentType.HIN))
				searchOrders.Enqueue(new SearchOrder(new SourceReferencePosition(pos.Row, pos.Col - 1, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), PositionSide.OUT));
			if (pos.Col < 9 && foundSegTypes.HasFlag(WireSegmentType.NEXT_HIN))
				searchOrders.Enqueue(new SearchOrder(new SourceReferencePosition(pos.Row, pos.Col + 1, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), PositionSide.IN));
			if (foundSegTypes.HasFlag(WireSegmentType.VDOWN)) {
				searchOrders.Enqueue(new SearchOrder(new SourceReferencePosition(pos.Row + 1, pos.Col, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), PositionSide.OUT));
				if (pos.Col < 9)
					searchOrders.Enqueue(new SearchOrder(new SourceReferencePosition(pos.Row + 1, pos.Col + 1, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG), PositionSide.IN));
			}
		}
		/// <summary>
		/// Depth-first search from so; a cell's segments are collected after all its neighbours.
		/// When a collected segment already belongs to a wire, the search stops and returns that
		/// wire.
		/// </summary>
		protected WireSearchResult WireSearch(IReadOnlyList<BlockRung> brList, SearchOrder so,
			HashSet<SearchOrder> finishedSearchOrders, List<WireSegment> connectedSegments) {

			if (brList == null || brList.Count < 1)
				return new WireSearchResult(false, null);

			if (finishedSearchOrders.Add(so) == false)
				return new WireSearchResult(true);

			// Get wire segment types at the position
			var foundSegTypes = GetWireSegmentTypesOfPosition(brList, so.Pos.Row, so.Pos.Col, so.Side);
			// A WIRE block's search covers both sides, so the opposite side is marked done too.
			if (foundSegTypes.HasFlag(WireSegmentType.HWIRE))
				finishedSearchOrders.Add(new SearchOrder(so.Pos, ((so.Side == PositionSide.IN) ? PositionSide.OUT : PositionSide.IN)));

			// Create search jobs around i.e. at near right, left, bottom and top cells and queue them as search orders
			var searchOrders = new Queue<SearchOrder>();
			EnqueueSearchOrders(searchOrders, so.Pos, foundSegTypes);

			while (searchOrders.Count > 0) {
				var searchOrder = searchOrders.Dequeue();
				if (finishedSearchOrders.Contains(searchOrder)) // Skip searching if already finished
					continue;

				var result = WireSearch(brList, searchOrder, finishedSearchOrders, connectedSegments);
				// Stops at the first failure or the first wire found, and the remaining orders are
				// dropped.
				if (!result.IsOK || result.FoundWire != null)
					return result;
			}

			// Get all found wire segments from 'so' considering 'foundTypes'
			var curSegments = GetWireSegmentsFromPositionAndFoundSegTypes(so.Pos, foundSegTypes);
			if (curSegments == null)
				return new WireSearchResult(true, null);

			foreach (var ws in curSegments) {
				if (ws.SegmentType == WireSegmentType.NONE)
					continue;

				// Store min and max indexes for SOURCE segments
				if (ws.SegmentType.HasFlag(WireSegmentType.SOURCE)) {
					if (ws.BRPosition.Row > brIdxMaxForSourceSegment_)
						brIdxMaxForSourceSegment_ = ws.BRPosition.Row;
					if (brIdxMinForSourceSegment_ < 0 || ws.BRPosition.Row < brIdxMinForSourceSegment_)
						brIdxMinForSourceSegment_ = ws.BRPosition.Row;
				}

				// Add ws to connected
				connectedSegments.Add(ws);

				// Stop search by wire if the segment was found
				Wire wire;
				// Returning here leaves this cell out of foundWireSegments_.
				if (usedWireSegments_.TryGetValue(ws, out wire) && wire != null)
					return new WireSearchResult(true, wire);
			}
			// Store found segments
			if (foundWireSegments_.ContainsKey(so.Pos))
				foundWireSegments_[so.Pos].AddRange(curSegments);
			else
				foundWireSegments_[so.Pos] = curSegments;

			return new WireSearchResult(true, null);
		}

		protected Wire CreateWireFromPositionAndSaveItToWireList(IReadOnlyList<BlockRung> brList, SourceReferencePosition brPos, PositionSide searchSide) {
			if (brList == null || brList.Count < 1)
				return null;

			// Prepare data for search
			int nextWireIdx = wireList_.Count;
			var finishedSearchOrders = new HashSet<SearchOrder>();
			var wireSegmentList = new List<WireSegment>();

			// Do initial full loop at right side 
			var result = WireSearch(brList, new SearchOrder(brPos, searchSide), finishedSearchOrders, wireSegmentList);
			if (!result.IsOK)
				return null;
			// Reaching an existing wire returns it, and the segments gathered here are dropped.
			if (result.FoundWire != null)
				return result.FoundWire;


			// Create Wire and fill it to collections
			var wire = Wire.New(NetID, nextWireIdx, wireSegmentList);
			if (wire != null) {
				wireList_.Add(wire);
				foreach (var ws in wire.Segments)
					usedWireSegments_.Add(ws, wire);
				if (wire.IsConnectedToSourceWire && wire.IsConnectedToTerminalWire)
					errorLogger_.AddError(wire.RefPos, RetCode.LDR_INV_CON_SW_TW, wire);
			}
			return wire;
		}
	}
}
