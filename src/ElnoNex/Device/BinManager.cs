/*
 * Converts a list of ICanDoBin objects to one byte list and parses such a byte list back into
 * objects. The layout is the two header bytes 'i' and 'l', an element count, and then for each
 * element a 2-byte type tag, low byte first, followed by that object's own ToBin bytes. Parsing
 * reads each tag and hands the shared index to GetObjectFormNotTypedBin, which picks the matching
 * type's NewFromBin; each call moves the index past the bytes it used. Any null element, failed
 * conversion or unreadable tag makes the whole result null, so no partial list is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElnoNex
{
   using UTILS;

   //==============================================================================
   /// <summary>ラダープログラムのバイナリへの変換・バイナリ発見からの複合等を処理</summary>
   public static class BinManager
   {
      /// <summary>ICDBOリストのヘッダ "il"</summary>
      public const ushort ICDBO_LIST_ID = 0x6C69;
      //----------------------------------------------------------------------
      /// <summary>バイナリデータから型不定のICanDoAsXXX()派生オブジェクトを作成する</summary>
      /// <param name="expectedBinDataType">バイナリデータ上の型のの後にあるはずのデータ部採掘用</param>
      /// <param name="binData">バイナリデータ</param>
      /// <param name="index">呼び出し時点で型のバイト数が終了しているindex位置</param>
      /// <returns>作成できない場合はnull</returns>
      public static ICanDoBin GetObjectFormNotTypedBin(BinDataType expectedBinDataType, List<byte> binData, ref int index)
      {
         // The caller has already read the 2-byte type tag, so index must point at the first data
         // byte inside binData; anything else gives null before any parser runs.
         if (binData == null || index < 0 || index >= binData.Count) { return null; }

         ICanDoBin r = null;
         // A type that has no case here falls to default and leaves r null, which ToICDBObjectList
         // treats as a failure of the whole list.
         switch (expectedBinDataType)
         {
            case BinDataType.OPERAND:                    r = PLC_Operand.NewFromBin(binData, ref index);           break;
            case BinDataType.INSTRUCTION:                r = PLC_Instruction.NewFromBin(binData, ref index);       break;
            case BinDataType.BLOCK:                      r = Block.NewFromBin(binData, ref index);           break;
            case BinDataType.MULTIBLOCK_DEFINE:          r = Block.MBDefine.NewFromBin(binData, ref index);  break;
            case BinDataType.RUNG:                       r = Rung.NewFromBin(binData, ref index);                 break;
            case BinDataType.SELECTION:                  r = LadderSelection.NewFromBin(binData, ref index);       break;
            case BinDataType.LADDER:                     r = Ladder.NewFromBin(binData, ref index);               break;
            case BinDataType.MP_EDITOR:                  r = MPEditor.NewFromBin(binData, ref index);              break;
            case BinDataType.FILE_HEADER:                r = FileManager.FileHeader.NewFromBin(binData, ref index);     break;
            case BinDataType.OPERAND_LABEL_MANAGER:      r = OperandLabelManager.NewFromBin(binData, ref index);   break;
            default: break;
         }
         return r;
      }
      //----------------------------------------------------------------------
      /// <summary>ICDBOのリストをバイナリデータ化する</summary>
      /// <param name="icdboList">ICanDoBinを派生した型のオブジェクトリスト</param>
      public static List<byte> ToByteList(this List<ICanDoBin> icdboList)
      {
         // A null or empty list gives null rather than a header with a zero count, which the
         // parser would reject anyway because it needs a count of at least 1.
         if (icdboList == null || icdboList.Count < 1) { return null; }

         // 255 is only the starting capacity; the list grows as the elements are appended.
         var r = new List<byte>(255);

         // ヘッダ部 "il"(PLC Instruction List)
         r.Add((byte)'i');
         r.Add((byte)'l');
         // 要素部個数
         r.AddInt(icdboList.Count);

         // ひとつづつ取得
         foreach (var icdbo in icdboList)
         {
            // One null element discards everything built so far, so the output is either complete
            // or null.
            if (icdbo == null) { return null; }

            // icanDoObjectの型ラベル(2byte)
            var t = icdbo.GetBinDataType();
            // The tag is written low byte first; for example, tag 0x0102 becomes the bytes 0x02
            // and then 0x01, which is the order ToICDBObjectList reads back.
            r.Add((byte)(t));
            r.Add((byte)((ushort)t >> 8));

            // 元の変換呼び出し
            var temp = icdbo.ToBin();
            if (temp == null) { return null; }
            // 変換後をリストに突っ込む
            r.AddRange(temp);
         }

         return r;
      }
      //----------------------------------------------------------------------
      /// <summary>バイトリストからICDBOのリストにする</summary>
      /// <param name="binData">バイナリデータ</param>
      public static List<ICanDoBin> ToICDBObjectList(this List<byte> binData)
      {
         // Six bytes is the smallest header: two for "il" plus the count field that is read from
         // offset 2.
         if (binData == null || binData.Count < 6) { return null; }

         // ヘッダ部 "il"(PLC Instruction List)
         if (((ushort)binData[0] | ((ushort)binData[1] << 8)) != ICDBO_LIST_ID) { return null; }
         // 所属個数
         if (false == binData.GetInt(out int count, 2)) { return null; }
         // 個数が不正な場合は処理しない
         if (count < 1 || count > binData.Count / 3) { return null; }

         var index = 6;
         var r = new List<ICanDoBin>();
         if (r == null) { return null; }
         for (int i = 0; i < count; i++)
         {
            // 型取得
            if (index + 3 > binData.Count) // 3個必要だが
            {
               return null;
            }
            // The tag is rebuilt low byte first to match the order that ToByteList writes.
            var t = (ushort)((ushort)binData[index + 0] | ((ushort)binData[index + 1] << 8));
            // A tag value that is not a BinDataType member stops parsing here, before any
            // type-specific reader sees the data.
            if(!Enum.IsDefined(typeof(BinDataType),t))
            {
               return null;
            }

            var bdt = (BinDataType)t;
            index += 2;

            // インデックスを回して知らねえ型はないか判定、
            var icdbo = BinManager.GetObjectFormNotTypedBin(bdt, binData, ref index);
            if (icdbo == null) { return null; }
            r.Add(icdbo);
         }

         // Bytes left over after count elements are not checked and are ignored.
         return r;
      }
   }
}
