/*
 * Stores one logical disk's ID, label, file system, drive type, partition number and sizes as an
 * immutable struct whose values are set only by the constructor. IsPossibleSmartPLCLogicalDisk
 * combines these into a single test of whether the disk looks like the SmartPLC partition.
 */
using System;

namespace ElnoNex
{
   using UTILS;

   //==============================================================================
   /// <summary>１つの論理ディスクに関する情報群</summary>
   public struct LogicalDiskInfo
   {
      //----------------------------------------------------------------------
      /// <summary>物理ディスクのリソース名</summary>
      /// <remarks>Win32_LogicalDiskToPartition から逆提案された場合は{PHYSICALDRIVE}の正当性は不明</remarks>
      public string ID { get; private set; }
      /// <summary>ラベル</summary>
      public string VolumeName { get; private set; }
      /// <summary>ファイルシステム名</summary>
      public string FileSystem { get; private set; }
      /// <summary>ドライブタイプ</summary>
      public uint DriveType { get; private set; }
      /// <summary>
      /// Used below, where only partition 0 can qualify as the SmartPLC partition.
      /// </summary>
      public uint PartitionNumber { get; private set; }
      /// <summary>データ域の全体サイズ</summary>
      public ulong Size { get; private set; }
      /// <summary>データ域の空き領域</summary>
      public ulong FreeSpace { get; private set; }
      /// <summary>一番可能性がありそうなSMARTPLCパーティションとして疑えるかどうか</summary>
      public bool IsPossibleSmartPLCLogicalDisk
      {
         get
         {
            // All five conditions must hold: the label and file system are compared ignoring case,
            // the partition must be 0, the drive type must be 2, and the size must be between
            // 262144 and 67108864 bytes, that is, 256 KiB to 64 MiB.
            return (string.Equals(VolumeName, "smartPLC", StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(FileSystem, "FAT", StringComparison.InvariantCultureIgnoreCase) &&
                    PartitionNumber == 0 &&
                    DriveType == 2u &&
                    Size.IsInInterval<ulong>(262144ul, 67108864ul));

         }
      }

      //----------------------------------------------------------------------
      /// <summary>コンストラクタ</summary>
      public LogicalDiskInfo(string id, string volumeName, string fileSystem, uint driveType, uint partitionNumber, ulong size, ulong freeSpace)
      {
         ID = id;
         VolumeName = volumeName;
         FileSystem = fileSystem;
         DriveType = driveType;
         PartitionNumber = partitionNumber;
         Size = size;
         FreeSpace = freeSpace;
      }

      public override string ToString()
      {
         // Produces [id]{label, fs, type, #partition, sizeB, freeB}, with both sizes given in
         // bytes.
         return string.Format("[{0}]{{{1}, {2}, {3}, #{4}, {5}B, {6}B}}", ID, VolumeName, FileSystem, DriveType, PartitionNumber, Size, FreeSpace);
      }
   }
}
