/*
 * Holds one cell's or comment row's state in serializable form, and saves and loads the whole
 * ladder through static fields shared by its methods. Saving snapshots BlockStatic, lists each
 * row's comment rows followed by its non-empty cells, then writes the list, the static record and
 * the operand comments in that order. Loading reads them back in the same order through a binder
 * that accepts only a fixed set of types. setFormFromSB then applies them with Block.setFmSBStatic
 * followed by Block.setFormSBList. Any failure resets the grid to 10 empty rows and shows an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace ElnoNex
{
#region シリアライズ用のクラス
    [Serializable]
    public class SerializeBlock
    {
        /// <summary>
        /// A shared buffer: cleared and refilled by makeSB, and replaced by the list read in
        /// readSBfromFile.
        /// </summary>
        public static List<SerializeBlock> SB_ = new List<SerializeBlock>();
        public static BlockStatic sta_;
        /// <summary>
        /// Null when the file has no operand-comment array or it could not be read.
        /// </summary>
        public static SerializeOperandCommentName[] SOCM_;

        public string comment_ { get; set; }
        public string[] strIns_ { get; set; }
        public LinkedBlock linked_ { get; set; }
        public bool isRightDown_ { get; set; }
        public bool isRightUp_ { get; set; }
        public bool isHorizon_ { get; set; }
        public string name_ { get; set; }
        public SerializeBlock()
        {

        }

        /// <summary>
        /// ブロックのデータを作ります。(ファイルに保存するためのデータです。)
        /// </summary>
        private static void makeSB()
        {
            // The static record comes first, so lastName_ and the comment-row map match the cells
            // listed below.
            sta_ = Block.getSBStatic();

            SB_.Clear();

            for (int row = 0; row < Block.MAX_ROW; row++)
            {
                //rowから始まるコメント行を記録する
                foreach (int cmtRow in CommentRow.rowCntTopAscend(row))
                {
                    CommentRow cr_ = CommentRow.getCommentRow(cmtRow);
                    SB_.Add(cr_.getSerializeBlock());
                }

                //コメントの下にくる要素を記録
                for (int cnt = 0; cnt < 10; cnt++)
                {
                    Block gb = Block.getLastBlock(Block.getName(row, cnt));
                    // Empty cells are not written; setFormSBList clears every cell before applying
                    // the list, so they load as empty.
                    if (gb.isRelay() || gb.isDrawProperty())
                    {
                        SB_.Add(gb.getSerializeBlock());
                    }
                }
            }
        }

        /// <summary>
        /// ブロックの情報をファイルに保存します。
        /// </summary>
        /// <param name="path">フルパス（拡張子がついている。）</param>
        /// <returns>保存できたらtrue</returns>
        public static bool saveSB2File(string path)
        {
            try
            {
                using (Stream stream = File.OpenWrite(path))
                {
                    makeSB();

                    BinaryFormatter fomatter = new BinaryFormatter();
                    // The three objects are written in this order, and readSBfromFile reads them
                    // back in the same order.
                    fomatter.Serialize(stream, SB_);
                    fomatter.Serialize(stream, sta_);
                    // Only operand comments with non-blank text are written.
                    fomatter.Serialize(stream, PLC_Operand.GetOpCommentNames()
                        .Where(x => !string.IsNullOrWhiteSpace(x.Value))
                        .Select(x => new SerializeOperandCommentName(x.Key, x.Value))
                        .ToArray());
                }
            }
            catch (Exception ex)
            {
                // Any error, including one from makeSB, is shown in a message box and reported as
                // false.
                MessageBox.Show(ex.Message, frmHelp.AssemblyProduct_ + " - " + Properties.Resources.SerializeBlock_saveSB2File_Save, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// ファイルからblockの情報を読み込みます。
        /// </summary>
        /// <param name="path">フルパス（拡張子がついている。）</param>
        /// <returns>読み込めたらtrue</returns>
        private static bool readSBfromFile(string path)
        {
            try
            {
                using (Stream stream = File.OpenRead(path))
                {
                    BinaryFormatter fomatter = new BinaryFormatter();
                    // The binder rejects any type outside isProjectFileType while deserializing.
                    fomatter.Binder = new ProjectFileBinder();
                    SB_ = (List<SerializeBlock>)fomatter.Deserialize(stream);
                    sta_ = (BlockStatic)fomatter.Deserialize(stream);
                    
                    try
                    {
                        // The third object is read only when more than the struct's marshalled
                        // size remains after the current position. Otherwise, and on any error,
                        // SOCM_ is null, so files that end after BlockStatic still load.
                        if ((stream.Position < (stream.Length - 1L - Marshal.SizeOf(typeof(SerializeOperandCommentName)))) && stream.Position > 0)
                            SOCM_ = (SerializeOperandCommentName[])fomatter.Deserialize(stream);
                        else
                            SOCM_ = null;
                    }
                    catch (Exception)
                    {
                        SOCM_ = null;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, frmHelp.AssemblyProduct_ + " - " + Properties.Resources.frmBase_Shortcut_Text_Open, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// プロジェクトファイルに現れる型だけを読み込みます。
        /// </summary>
        private sealed class ProjectFileBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // An unresolvable name gives null, which isProjectFileType rejects. The
                // SerializationException stops Deserialize, and readSBfromFile reports the load as
                // failed.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (!isProjectFileType(type))
                    throw new SerializationException("Unexpected type in project file: " + typeName);
                return type;
            }
        }

        /// <summary>
        /// Accepts arrays of accepted types, any type from this assembly, primitives, enums, a few
        /// value types and string, Nullable, and generic collections from the core library whose
        /// type arguments are all accepted. Dictionary&lt;int, int&gt; passes; List&lt;object&gt;
        /// does not, because object matches none of these cases.
        /// </summary>
        private static bool isProjectFileType(Type type)
        {
            if (type == null)
                return false;
            if (type.IsArray)
                return isProjectFileType(type.GetElementType());
            if (type.Assembly == typeof(SerializeBlock).Assembly)
                return true;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid))
                return true;
            if (type.IsGenericType && type.Assembly == typeof(object).Assembly &&
                (type.Namespace == "System.Collections.Generic" || type.GetGenericTypeDefinition() == typeof(Nullable<>)))
                return type.GetGenericArguments().All(isProjectFileType);
            return false;
        }

        /// <summary>
        /// ファイルを読み込んで、情報を表示できる形にして返す。
        /// </summary>
        /// <param name="pathWithFileName">ファイルパス（拡張子がついている。）</param>
        /// <returns>プロジェクトファイル名（拡張子がついていない。）</returns>
        public static string setFormFromSB(string pathWithFileName)
        {
            string fileName;
            // Keeps the part after the last backslash, then cuts the last four characters, so
            // "a\\b\\pump.kfs" gives "pump". A file name shorter than four characters makes
            // Substring throw.
            fileName = pathWithFileName.Substring(pathWithFileName.LastIndexOf("\\") + 1);
            fileName = fileName.Substring(0, fileName.Length - ".kfs".Length);

            if (!readSBfromFile(pathWithFileName))
                return "";

            // Operand comments are reset before importing, so a file without them leaves none.
            PLC_Operand.resetOpCommentName();
            
            PLC_Operand.inportOpCommentName(SOCM_);

            bool isImportSB = true;
            // Rejects a row count above 200 or a comment-row map with more than 400 entries before
            // anything is applied.
            if (sta_.max_row_ > 200 ||           // 非常に大きな値は正しくない
                CommentRow.cntRow_.Count > 400)
            {
                isImportSB = false;
            }

            if (isImportSB)
            {
                Block.setFmSBStatic(sta_);

                try
                {
                    // Exceptions thrown while rebuilding are treated like a false result and lead
                    // to the same reset.
                    isImportSB = Block.setFormSBList(SB_);
                }
                catch
                {
                    isImportSB = false;
                }
            }

            // Resets to 10 empty rows, no comment rows and no operand comments, then selects the
            // first cell before showing the error.
            if (!isImportSB)
            {
                Block.reSpread(10);
                CommentRow.cntRow_.Clear();
                PLC_Operand.resetOpCommentName();

                Block block = Block.getBlock(0, 0);
                if (block != null)
                {
                    block.doSelect(true, true);
                }

                MessageBox.Show(string.Format(Properties.Resources.SerializeBlock_setFormFromSB_InvalidFile, pathWithFileName), frmHelp.AssemblyProduct_ + " - " + Properties.Resources.frmBase_Shortcut_Text_Open, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return "";
            }

            return fileName;
        }

        public override string ToString()
        {
            // Lists every field on one line, showing null fields as the word null.
            string o_comment_ = "name_ = " + ((name_ != null) ? "\"" + name_.ToString() + "\"" : "null") + ", ";
            o_comment_ += "comment_ = " + ((comment_ != null) ? "\"" + comment_.ToString() + "\"" : "null") + ", ";
            o_comment_ += "strIns_ = ";
            if (strIns_ != null)
            {
                o_comment_ += "{";
                for (int i = 0; i < strIns_.Length; i++)
                {
                    o_comment_ += strIns_[i];
                    if (i < (strIns_.Length - 1))
                        o_comment_ += ", ";
                }
                o_comment_ += "}";
            }
            else
            {
                o_comment_ += "null";
            }
            o_comment_ += ", ";
            
            o_comment_ += "isHorizon_ = " + isHorizon_.ToString() + ", ";
            o_comment_ += "isRightUp_ = " + isRightUp_.ToString() + ", ";
            o_comment_ += "isRightDown_ = " + isRightDown_.ToString() + ", ";

            o_comment_ += "linked_ = ";
            if (linked_ != null)
            {
                o_comment_ += "{" + linked_.ToString() + "}";
            }
            else
            {
                o_comment_ += "null";
            }

            return o_comment_;
        }
    }
#endregion
}
