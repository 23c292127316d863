/*
 * Captures part of a ladder as ClipData, which pairs serialized bytes with the row and column
 * ranges they cover. Copy, Cut and Paste work on a bound ladder and a stored ClipData. Separate
 * static helpers move ClipData to and from the system clipboard under a private format name. Cut
 * depends on Copy succeeding first and deletes in the mode Copy recorded. Paste hands the stored
 * data to the ladder only when its type is one the ladder can take.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Text;

namespace ElnoNex {
    public class LadderClipboard {
        public LadderClipboard() {  }

        /// <summary>
        /// Key under which ClipData is stored in and looked up from the system clipboard's
        /// DataObject.
        /// </summary>
        private const string CLIPDATA_FORMAT_NAME = "ElnoNex_v2-ClipDataFormat";

        /// <summary>
        /// Marked serializable because instances are placed on the system clipboard as objects.
        /// </summary>
        [Serializable]
        public class ClipData {
            /// <summary>
            /// Rows and columns the copied data spans; Height_ and Width_ are the lengths of these
            /// ranges.
            /// </summary>
            public UTILS.Range riRungs_;
            public UTILS.Range riCols_;

            /// <summary>
            /// True when whole rungs were copied, false for blocks; Cut passes this to Delete.
            /// </summary>
            public bool isModeRungs_;
            public BinDataType dataType_;
            public List<byte> binData_;

            public int Height_ {
                get { return riRungs_.Length; }
            }
            public int Width_ {
                get {
                    return riCols_.Length;
                }
            }

            /// <summary>
            /// Example shape: "RUNG, MR, R[…], C[…], BD[n]{hex bytes}", or "noBD" when no bytes are
            /// held.
            /// </summary>
            public override string ToString() {
                StringBuilder sb = new StringBuilder();
                sb.Append(dataType_.ToString());
                sb.Append(", ");
                sb.Append(isModeRungs_ ? "MR, " : "MB, ");
                sb.Append((string.Format("R[{0}], C[{1}], ", riRungs_, riCols_)));
                if (binData_ == null) {
                    sb.Append("noBD");
                } else {
                    sb.Append(string.Format("BD[{0}]", binData_.Count));
                    sb.Append('{');
                    sb.Append(UTILS.Utils.ToHex(binData_.ToArray(), -1, ',', 1, -1));
                    sb.Append('}');
                }

                return sb.ToString();
            }
        }
        protected Ladder ldr_;
        protected ClipData cd_;

        public Ladder Ladder_ {
            get { return ldr_; }
            set { ldr_ = value; }
        }
        public ClipData ClipData_ {
            get { return cd_; }
            set { cd_ = value; }
        }

        /// <summary>
        /// SELECTION, RUNG, BLOCK and MULTIBLOCK_DEFINE are accepted; Paste refuses any other type.
        /// </summary>
        public static bool IsSupportedBinDataType(BinDataType bdType) {
            switch (bdType) {
              case BinDataType.BLOCK:
              case BinDataType.MULTIBLOCK_DEFINE:
              case BinDataType.RUNG:
              case BinDataType.SELECTION:
                return true;
              default:
                return false;
            }
        }
        /// <summary>
        /// The first matching case wins: an active selection, then the block under the cursor, then
        /// the whole rung on the cursor's row. On any failure the out value stays null and an error
        /// code is returned.
        /// </summary>
        public static RetCode CreateClipData(Ladder ldr, LadderSelection sel, out ClipData clipData) {
            clipData = null;
            if (ldr == null || ldr.AllRungs_.Count < 1 || sel == null) { return RetCode.INV_PARAM; }
            
            ClipData cd = new ClipData();
            if (sel.IsSomethingSelected) { //selection
                // Normalizes the selection's cursors to its corners before serializing and reading
                // its ranges; this changes the passed selection.
                sel.CursorsToCorners();
                cd.isModeRungs_ = sel.isModeRungs;
                cd.binData_ = sel.ToBin();
                if (cd.binData_ == null) { return RetCode.NULL_BIN_DATA; }
                cd.dataType_ = BinDataType.SELECTION;
                cd.riRungs_ = sel.riRungs;
                cd.riCols_ = sel.riCols;
            } else {
                Block b = ldr.GetBlock(sel.apc);
                if (b != null) { //block
                    cd.isModeRungs_ = false;
                    if (b.IsMultiBlock_) {
                        // A multi-block copies its definition rather than the single cell, so the
                        // row range spans from its head row to its tail row in one column.
                        cd.binData_ = b.MB_.GetMBDefine()?.ToBin();
                        if (cd.binData_ == null) { return RetCode.NULL_BIN_DATA; }
                        cd.dataType_ = BinDataType.MULTIBLOCK_DEFINE;
                        cd.riCols_ = new UTILS.Range(b.Col_, b.Col_);
                        cd.riRungs_ = new UTILS.Range(b.MB_.Head_.Row_, b.MB_.Tail_.Row_);
                    } else {
                        cd.binData_ = b.ToBin();
                        if (cd.binData_ == null) { return RetCode.NULL_BIN_DATA; }
                        cd.dataType_ = BinDataType.BLOCK;
                        cd.riCols_ = new UTILS.Range(b.Col_, b.Col_);
                        cd.riRungs_ = new UTILS.Range(b.Row_, b.Row_);
                    }
                } else { //rung
                    cd.isModeRungs_ = true;
                    Rung r = ldr.GetRung(sel.apc.ir);
                    if (r == null) { return RetCode.NO_RUNG; }
                    cd.binData_ = r.ToBin();
                    if (cd.binData_ == null) { return RetCode.NULL_BIN_DATA; }
                    cd.dataType_ = BinDataType.RUNG;
                    // A whole rung always covers all ten columns, 0 to 9.
                    cd.riCols_ = new UTILS.Range(0, 9);
                    cd.riRungs_ = new UTILS.Range(r.Row_, r.Row_);
                }
            }

            clipData = cd;
            return RetCode.OK;
        }
        public RetCode Copy() {
            if (ldr_ == null || ldr_.AllRungs_.Count < 1) { return RetCode.NO_LDR; }
            // cd_ is replaced only after CreateClipData succeeds, so a failed copy keeps the
            // previous clip.
            RetCode ret = CreateClipData(ldr_, ldr_.Selection_, out ClipData cd);
            if (ret != RetCode.OK) { return ret; }
            cd_ = cd;
            return RetCode.OK;
        }
        public RetCode Cut() {
            if (ldr_ == null || ldr_.AllRungs_.Count < 1) { return RetCode.NO_LDR; }
            RetCode ret;
            ret = Copy();
            if (ret != RetCode.OK) { return ret; }
            // Delete runs only after a successful copy and uses the rung or block mode of what was
            // copied.
            return ldr_.Delete(cd_.isModeRungs_);
        }
        public RetCode Paste() {
            if (ldr_ == null) { return RetCode.NO_LDR; }
            if (cd_ == null || cd_.binData_ == null || !IsSupportedBinDataType(cd_.dataType_)) { return RetCode.NO_CLIP; }
            return ldr_.PasteClipData(cd_);
        }
        
        /// <summary>
        /// Returns null when the format is absent, when the stored object is not ClipData, or when
        /// any clipboard call or the DataObject cast throws.
        /// </summary>
        public static ClipData GetClipDataFromSystemClipboard() {
            try {
                ClipData clipData = null;
                DataObject dataObj = (DataObject)(System.Windows.Clipboard.GetDataObject());
                if (dataObj.GetDataPresent(CLIPDATA_FORMAT_NAME)) {
                    clipData = dataObj.GetData(CLIPDATA_FORMAT_NAME) as ClipData;
                }
                return clipData;
            } catch (Exception) {
                return null;
            }
        }
        public static bool SetClipDataToSystemClipboard(ClipData cd) {
            if (cd == null) { return false; }
            try {
                DataObject dataObj = new DataObject();
                dataObj.SetData(CLIPDATA_FORMAT_NAME, cd);
                // Passing true asks the clipboard to keep the data after this application exits.
                System.Windows.Clipboard.SetDataObject(dataObj, true);
                return true;
            } catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Any failure while reading the clipboard is reported as not present.
        /// </summary>
        public static bool IsClipDataPresent() {
            try {
                DataObject dataObj = (DataObject)(System.Windows.Clipboard.GetDataObject());
                return dataObj.GetDataPresent(CLIPDATA_FORMAT_NAME);
            } catch (Exception) {
                return false;
            }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            if (ldr_ == null) { sb.Append("noLDR, "); }
            if (cd_ == null) { sb.Append("noCD"); } else { sb.Append('{');  sb.Append(cd_.ToString());  sb.Append('}'); }
            return sb.ToString();
        }

    }
}
