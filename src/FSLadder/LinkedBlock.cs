/*
 * Describes how a Block takes part in a multi-row instruction, "KEEP" or "JOG": which instruction
 * it belongs to, its parent/child role and which row counts as the bottom. The instruction name
 * selects an index into parallel tables that give the bottom row and the input labels. An
 * unrecognised name, or the parameterless constructor, leaves the link unlinked, and every query
 * then returns false, "" or 0.
 */
using System;
using System.Windows.Forms;

namespace ElnoNex
{
    [Serializable]
    public class LinkedBlock
    {
        /// <summary>
        /// Indexed in step with INS_ARY, so KEEP's bottom is 1 and JOG's is 2.
        /// </summary>
        private static readonly int[] BTM_ARY = { 1, 2 };
        private static readonly string[] INS_ARY = { "KEEP", "JOG" };
        private static readonly string[][] IN_STR_ARY =
        { 
          new string[]{"SET", "RES"},         //"KEEP"
          new string[]{"CW", "CCW", "HIGH"},     //"JOG"

        };
        public int parentAbove_;                        //何行目のBlockからリンクされているか。
        public ParentChild parentChild_;
        private int idx_;
        public int bottom_;

        public LinkedBlock(int child, string ins)
        {
            parentAbove_ = child;
            parentChild_ = ParentChild.unlinked;
            idx_ = bottom_ = 0;

            for (int i = 0; i < INS_ARY.Length; i++)
            {
                if (INS_ARY[i] == ins) 
                {
                    idx_ = i;
                    // The same number becomes both parentAbove_ and the role; it is converted to
                    // ParentChild by its numeric value.
                    parentChild_ = (ParentChild)Enum.ToObject(typeof(ParentChild), child);
                    bottom_ = BTM_ARY[idx_];
                    break;
                }
            }
        }

        public LinkedBlock()                                // unlinkedを保障するため。 
        {
            parentChild_ = ParentChild.unlinked;
            idx_ = bottom_ = 0;
        }

        public LinkedBlock(LinkedBlock lb)
        {
            parentAbove_ = lb.parentAbove_;
            parentChild_ = lb.parentChild_;
            idx_ = lb.idx_;
            bottom_ = lb.bottom_;
        }

        /// <summary>
        /// Always returns a new instance, either a copy or an unlinked default, so the caller never
        /// shares the argument.
        /// </summary>
        public static LinkedBlock nullSafe(LinkedBlock lb)
        {
            if (lb != null)
            {
                return new LinkedBlock(lb);
            }
            return new LinkedBlock();
        }

        public bool isChild(bool isMiddle = false)
        {
            if (parentChild_ == ParentChild.unlinked)
            {
                return false;
            }

            if (isMiddle)
            {
                // A middle child is any linked non-ancestor that is not the bottom. For JOG,
                // parentAbove_ 1 qualifies and 2 does not.
                return parentChild_ != ParentChild.ancestor && !isBottom();
            }
            else
            {
                return parentChild_ != ParentChild.ancestor;
            }
        }

        public bool isBottom()
        {
            if (parentChild_ == ParentChild.unlinked)
            {
                return false;
            }
            return (parentAbove_ == bottom_);
        }

        public string getStrIn(int index)
        {
            if (parentChild_ == ParentChild.unlinked)
            {
                return "";
            }
            // index picks an input label: for KEEP, index 1 is "RES"; for JOG, index 2 is "HIGH".
            // An index past the list throws.
            return IN_STR_ARY[idx_][index];
        }

        public int getBottom()
        {
            if (parentChild_ == ParentChild.unlinked)
            {
                return 0;
            }
            return bottom_;
        }
        public override string ToString()
        {
            string str = "";
            if (idx_ >= 0 && idx_ < INS_ARY.Length)
            {
                str += INS_ARY[idx_] + ", ";
            }
            else
            {
                str += "idx_ = " + idx_.ToString() + ", ";
            }
            str += parentChild_.ToString() + ", ";
            str += "parentAbove_ = " + parentAbove_.ToString() + ", ";
            str += "bottom_ = " + bottom_.ToString();

            return str;
        }
    }
}
