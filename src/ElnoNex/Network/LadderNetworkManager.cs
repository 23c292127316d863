/*
 * Splits a ladder's block rungs into wire networks and keeps a map from each wire position to the
 * network that uses it. A public FindNetworks call clears earlier state, checks the ladder and
 * narrows the rung range, then hands the range to the protected scan. The scan first builds
 * networks rung by rung, then builds one for each non-empty block that no network has claimed yet.
 * Every network passes through RegisterNetwork, which merges its errors into the shared logger and
 * fills the position map, so GetNetworkInfoFromBRPosition only answers for positions seen in the
 * latest scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UTILS;

namespace ElnoNex
{
	public class LadderNetworkManager : IHaveMPErrorLoger
	{
		private MPErrorLoger errorLogger_ = new MPErrorLoger();

		/// <summary>
		/// Networks are kept in registration order, and the position map stores indexes into this
		/// list.
		/// </summary>
		private List<LadderNetwork> networkList_ = new List<LadderNetwork>();
		private Dictionary<SourceReferencePosition, int> wirePosToNetworkDict_ = new Dictionary<SourceReferencePosition, int>();

		public LadderNetworkManager()
		{ }

		#region Public Members

		public bool HasErrors
		{ get { return errorLogger_.HasErrors; } }

		public IReadOnlyList<MPErrorLoger.ErrorLog> ErrorList_
		{ get { return errorLogger_.ErrorList_; } }

		public string GetErrorsInString()
		{ return errorLogger_.GetErrorsInString(); }


		public IReadOnlyList<LadderNetwork> Networks
		{ get { return networkList_?.AsReadOnly(); } }

		public int FindNetworks(Ladder ldr, int idxBRIgnoreAfterThis)
		{
			// Clearing comes before the check, so a rejected call leaves only its own INV_PARAM
			// error and no stale networks.
			Clear();

			if (ldr?.BlockRungs_ == null || ldr.BlockRungs_.Count < 1)
			{
				errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.INV_PARAM, ldr);
				return -1;
			}

			// Returns -1 on a bad ladder, otherwise the number of networks found. A negative
			// index, or one at or past the last rung, scans the whole ladder: with 10 block rungs,
			// 3 scans 0..3 while -1 or 12 scan 0..9.
			int maxIndex = ldr.BlockRungs_.Count - 1;
			if(idxBRIgnoreAfterThis >= 0 && idxBRIgnoreAfterThis < maxIndex)
            {
				maxIndex = idxBRIgnoreAfterThis;
            }
			FindNetworks(ldr, 0, maxIndex);
			return networkList_.Count;
		}

		public int FindNetworks(Ladder ldr, Range brRange)
		{
			Clear();

			if (ldr?.BlockRungs_ == null || ldr.BlockRungs_.Count < 1)
			{
				errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.INV_PARAM, ldr);
				return -1;
			}

			// The requested range is combined with 0..Count-1 through Range's & operator before
			// its ends are used as indexes.
			brRange &= new Range(0, ldr.BlockRungs_.Count - 1);
			FindNetworks(ldr, brRange.from, brRange.to);
			return networkList_.Count;
		}

		public void Clear()
		{
			networkList_.Clear();
			errorLogger_.ClearErrors();
			wirePosToNetworkDict_.Clear();
		}

		public NetworkInfoForPosition GetNetworkInfoFromBRPosition(SourceReferencePosition pos)
		{
			int nIdx = -1;
			// Returns null when the position is unknown or when its stored index falls outside the
			// current list.
			if(wirePosToNetworkDict_.TryGetValue(pos, out nIdx) &&
				Utils.IsInInterval(nIdx, 0, networkList_.Count - 1) )
			{
				return new NetworkInfoForPosition(networkList_[nIdx], pos);
			}
			else
			{
				return null;
			}
		}

		public class NetworkInfoForPosition
		{
			public SourceReferencePosition Position { get; private set; }
			public LadderNetwork Net { get; private set; }
			public LadderNetwork.LadderNetworkNode LNNode { get; private set; }
			public List<LadderNetwork.WireSegment> WireSegments { get; private set; }

			public NetworkInfoForPosition(LadderNetwork net, SourceReferencePosition pos)
			{
				this.Position = pos;

				if (net == null)
				{
					this.Net = null;
					this.LNNode = null;
					this.WireSegments = null;
					return;
				}

				this.Net = net;
				this.LNNode = net.GetLNNode(pos);
				this.WireSegments = net.GetWireSegments(pos);
			}
		}

		#endregion Public Members


		#region Protected Methods

		protected void FindNetworks(Ladder ldr, int idxStart, int idxMax)
		{
			IReadOnlyList<BlockRung> brs = ldr?.BlockRungs_;
			if (brs == null || Utils.IsNotInInterval(idxStart, 0, brs.Count - 1) || Utils.IsNotInInterval(idxMax, 0, brs.Count - 1))
			{
				errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.INV_PARAM, brs);
				return;
			}

			// First pass: i is passed by ref, so New can move it forward. If the network reports a
			// source segment reaching i or beyond, the scan jumps past that rung. A null result
			// ends the pass.
			int i = idxStart;
			while (i <= idxMax)
			{
				var net = LadderNetwork.New(networkList_.Count, brs, ref i);
				if (net == null) { break; }
				if (net.BRIdxMaxForSourceSegment >= i) { i = net.BRIdxMaxForSourceSegment + 1; }

				// register
				RegisterNetwork(net, ldr);
			}

			i = idxStart;
			for (; i <= idxMax; ++i)
			{
				// Second pass: each non-empty block, among the ten per block rung, that no earlier
				// network claimed starts its own network.
				for (int j = 0; j < 10; ++j)
				{
					var block = brs[i].GetBlock(j);
					if(block?.IsEmpty_ ?? true) { continue; }
					
					var pos = new SourceReferencePosition(i, j, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);
					if(wirePosToNetworkDict_.ContainsKey(pos)) { continue; } // already defined in another network

					var net = LadderNetwork.New(networkList_.Count, brs, pos);

					// register
					RegisterNetwork(net, ldr);
				}
			}
		}

		protected void RegisterNetwork(LadderNetwork net, Ladder ldr)
		{
			if(net == null) { return; }

			int nID = net.NetID;
			var pos = net.Position.ToAllRungPos(ldr);
			if(net.HasErrors)
			{
				errorLogger_.AddErrorListNormalizePositions(net.ErrorList_, pos, ldr);
			}
			if (net.UsedWireSegments != null)
			{
				foreach (var ws in net.UsedWireSegments)
				{
					// Later registrations overwrite earlier ones, so a segment used by two
					// networks maps to the last one registered.
					wirePosToNetworkDict_[ws.BRPosition] = nID;
				}
			}

			networkList_.Add(net);
		}

		#endregion Protected Methods
	}
}
