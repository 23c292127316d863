/*
 * Reads and writes project files that consist of a 42-byte header followed by a binary data block,
 * and gets file paths from the user through the open and save dialogs. Save turns the objects into
 * bytes through BinManager, and CreateHeader builds a header holding the total length and a
 * SHA-256 hash of those bytes. Open rejects any file whose size, header, length or hash does not
 * match, then hands the bytes back to BinManager. FilePath cleans up folder, name and extension,
 * falling back to the last used folder that the dialog methods store in the settings. Each public
 * operation first clears one shared static exception slot, which ExceptionToRetCode fills when it
 * maps a caught exception to a RetCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using UTILS;
using Environment = System.Environment;


namespace ElnoNex
{
    /// <summary>
    /// All members are static; the only state shared between calls is lastException_, which each
    /// public method resets on entry.
    /// </summary>
    public static class FileManager
    {
        /// <summary>
        /// Magic number stored in the first four bytes of every header; NewFromBin rejects any
        /// header whose first int differs from it.
        /// </summary>
        public const int FILE_ID = 0x664C5346;

        /// <summary>
        /// Version written into every new header; files are readable only when their stored version
        /// passes the FILE_VERSION_MIN to FILE_VERSION_MAX interval check.
        /// </summary>
        public const UInt16 FILE_VERSION = 200;
        public const UInt16 FILE_VERSION_MIN = FILE_VERSION;
        public const UInt16 FILE_VERSION_MAX = 999;  // the max version that this source can read

        // "dataInBinSize" min and max
        public const int MAX_FILE_SIZE = 512 * 1024 * 1024;
        // header size in bin format + minimal size to save all data as bin format
        public const int MIN_FILE_SIZE = 45;

        /// <summary>
        /// Used both as the FileStream's internal buffer size and as the chunk size of Open's read
        /// loop.
        /// </summary>
        public const int FILESTREAM_READ_BUFFER_SIZE = 256 * 1024;  // copy/scan file in 256KB chunks
        public const int READ_BUFFER_SIZE = FILESTREAM_READ_BUFFER_SIZE;

        public const string DEFAULT_FILE_NAME = "NewProject";
        public const string DEFAULT_FILE_EXTENSION = ".fs2";

        /// <summary>
        /// Holds the exception caught by the most recent failing public call, or null if that call
        /// threw nothing.
        /// </summary>
        public static Exception LastExeption_ { get => lastException_; }

        /// <summary>
        /// On success icdboList holds the decoded objects; on any failure it stays null and the
        /// RetCode tells why.
        /// </summary>
        public static RetCode Open(FilePath filePath, out List<ICanDoBin> icdboList)
        {
            lastException_ = null;
            icdboList = null;

            // A null FilePath is caught here too, because the null-conditional access yields null.
            if (string.IsNullOrWhiteSpace(filePath?.FullPath))
                return RetCode.INV_PARAM;

            FileHeader fileHeader;
            int currentIndex = 0;

            try
            {
                List<byte> lbData;

                // The file is opened read-only with shared read access, and SequentialScan hints
                // that it is read once from start to end.
                using (FileStream fileStream = new FileStream(filePath.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                              FILESTREAM_READ_BUFFER_SIZE, FileOptions.SequentialScan))
                {
                    var buffer = new byte[FILESTREAM_READ_BUFFER_SIZE];

                    // Bounds the whole file at 45 bytes to 512 MiB (536,870,912 bytes) before any
                    // allocation, so the List built below can never exceed that size.
                    if (fileStream.Length < MIN_FILE_SIZE || fileStream.Length > MAX_FILE_SIZE)
                        return RetCode.IO_INV_FILE;

                    // The header is read first, on its own, into the start of the shared buffer.
                    if (fileStream.Read(buffer, 0, FileHeader.HEADER_IN_BIN_SIZE) != FileHeader.HEADER_IN_BIN_SIZE)
                        return RetCode.IO_INV_FILE;

                    // Parsing advances currentIndex past the header, so on success it equals 42
                    // and doubles as the read position for the data loop below.
                    fileHeader = FileHeader.NewFromBin(new ArraySegment<byte>(buffer, 0, FileHeader.HEADER_IN_BIN_SIZE).ToList(), ref currentIndex);
                    // A null header means a wrong id, a version out of range or a length out of
                    // range.
                    if (fileHeader?.sha256 == null || currentIndex != FileHeader.HEADER_IN_BIN_SIZE)
                        return RetCode.IO_INV_FILE;

                    // The length stored in the header counts header plus data, so it must equal
                    // the real file size exactly; a truncated or padded file is refused.
                    if (fileHeader.Length != fileStream.Length)
                        return RetCode.IO_INV_FILE;


                    // Capacity is the full file length, which covers the data block since it is 42
                    // bytes shorter.
                    lbData = new List<byte>(fileHeader.Length);

                    // Reads the data block in chunks of up to 256 KB. Example: a 1,000,042-byte
                    // file starts at index 42, reads three full chunks of 262,144 bytes (786,432
                    // in total) and then one last chunk of 213,568 bytes, ending at index
                    // 1,000,042.
                    while (currentIndex < fileHeader.Length)
                    {
                        int size = Math.Min(READ_BUFFER_SIZE, fileHeader.Length - currentIndex);
                        if (size < 1)
                            break;
                        // A short read means the file shrank or could not be read, and is reported
                        // as an invalid file.
                        if (fileStream.Read(buffer, 0, size) != size)
                            return RetCode.IO_INV_FILE;

                        // A full chunk adds the whole buffer; a shorter last chunk adds only its
                        // valid prefix, so bytes left from the previous chunk are not appended.
                        if (size == READ_BUFFER_SIZE)
                            lbData.AddRange(buffer);
                        else
                            lbData.AddRange(new ArraySegment<byte>(buffer, 0, size));

                        currentIndex += size;
                    }
                }

                // The hash covers only the data block, not the header, matching how CreateHeader
                // computes it on save.
                using (SHA256 sha256 = new SHA256Managed())
                {
                    // sha256 checksum
                    byte[] hash = sha256.ComputeHash(lbData.ToArray());
                    // SHA-256 always yields 32 bytes, the size stored in the header.
                    if (hash == null || hash.Length != FileHeader.CHECKSUM_BYTE_SIZE)
                        return RetCode.FAIL;

                    // Any changed byte in the data block alters the hash, so a corrupted file is
                    // reported as IO_INV_CHECKSUM rather than being decoded.
                    if (!fileHeader.sha256.SequenceEqual(hash))
                        return RetCode.IO_INV_CHECKSUM;
                }

                // read ints, strings, bytes and the rest of data from file
                icdboList = BinManager.ToICDBObjectList(lbData);
                // A file that verifies but decodes to no objects is still treated as invalid.
                if (icdboList == null || icdboList.Count < 1)
                    return RetCode.INV_BIN_DATA;
            }
            catch (Exception e)
            {
                return ExceptionToRetCode(e);
            }

            return RetCode.OK;
        }

        /// <summary>
        /// Writes the header and then the serialised objects; an empty list is refused, so a saved
        /// file always holds at least one object.
        /// </summary>
        public static RetCode Save(FilePath filePath, List<ICanDoBin> icdboList)
        {
            lastException_ = null;

            if (string.IsNullOrWhiteSpace(filePath?.FullPath) || icdboList == null || icdboList.Count < 1)
                return RetCode.INV_PARAM;

            // Serialisation happens before the file is opened, so a failure here leaves any
            // existing file untouched.
            List<byte> lbDataToSave = BinManager.ToByteList(icdboList);
            if (lbDataToSave == null)
                return RetCode.NULL_BIN_DATA;

            try
            {
                // create header
                List<byte> lbHeader = CreateHeader(lbDataToSave);
                // CreateHeader returns null when the data would make the file smaller than 45
                // bytes or larger than 512 MiB; for example, 3 data bytes give a length of exactly
                // 45 and are accepted, while 2 bytes give 44 and are refused.
                if (lbHeader == null || lbHeader.Count != FileHeader.HEADER_IN_BIN_SIZE)
                    return RetCode.NULL_BIN_DATA;

                // create file with "FILE_MODE.CREATE" so existing file will be overwritten
                using (FileStream fileStream = new FileStream(filePath.FullPath, FileMode.Create, FileAccess.Write, FileShare.None,
                                                              4096, FileOptions.WriteThrough)) // 4096 default size and force write to disk
                {
                    // write header
                    if (fileStream.WriteList(lbHeader) != FileHeader.HEADER_IN_BIN_SIZE)
                        return RetCode.FAIL;

                    // write data
                    if (fileStream.WriteList(lbDataToSave) != lbDataToSave.Count)
                        return RetCode.FAIL;

                    // Flush(true) pushes buffered data to the disk, matching WriteThrough, so a
                    // successful return means the bytes reached storage.
                    fileStream.Flush(true);
                }
            }
            catch (Exception e)
            {
                return ExceptionToRetCode(e);
            }

            return RetCode.OK;
        }

        /// <summary>
        /// Writes a file with no header or checksum; the callback writes all content and its
        /// RetCode becomes the result.
        /// </summary>
        public static RetCode Save(FilePath filePath, Func<Stream, RetCode> dataWriter)
        {
            lastException_ = null;

            if (string.IsNullOrWhiteSpace(filePath?.FullPath) || dataWriter == null)
                return RetCode.INV_PARAM;

            var retCode = RetCode.FAIL;
            try
            {
                // create file with "FILE_MODE.CREATE" so existing file will be overwritten
                using (FileStream fileStream = new FileStream(filePath.FullPath, FileMode.Create, FileAccess.Write, FileShare.None,
                          4096, FileOptions.WriteThrough)) // 4096 default size and force write to disk
                {
                    // FileMode.Create has already truncated any existing file before the writer
                    // runs, so a writer that fails leaves only what it managed to write.
                    retCode = dataWriter(fileStream);
                    fileStream.Flush(true);
                }
            }
            catch (Exception e)
            {
                return ExceptionToRetCode(e);
            }

            // Stays FAIL only if the writer was never called; otherwise it is whatever the writer
            // returned.
            return retCode;
        }

        /// <summary>
        /// Returns OK_FALSE when there is no file to move, and OK with newFilePath set once the
        /// file has been renamed to a .bkp file in the same folder.
        /// </summary>
        public static RetCode RenameToBackupIfExists(FilePath filePath, out FilePath newFilePath)
        {
            lastException_ = null;

            newFilePath = null;
            if (string.IsNullOrWhiteSpace(filePath?.FullPath) == true)
                return RetCode.INV_PARAM;

            RetCode retCode = RetCode.OK_FALSE;

            try
            {
                if (File.Exists(filePath.FullPath))
                {
                    FilePath fileNewNamePath = null;
                    var retry = 0;
                    // Each attempt builds a name from the original name plus a timestamp of the
                    // form _yyMMdd_HHmmss_fff, so attempts in different milliseconds give
                    // different names; a name that already exists or cannot be built is discarded
                    // and retried.
                    while (fileNewNamePath == null)
                    {
                        string fileNameWithoutExt = DateTime.Now.ToString("_yyMMdd_HHmmss_fff");
                        fileNameWithoutExt = filePath.FileNameWithoutExtension + fileNameWithoutExt;
                        fileNewNamePath = FilePath.New(filePath.FolderPath, fileNameWithoutExt, ".bkp");

                        if (fileNewNamePath != null && File.Exists(fileNewNamePath.FullPath))
                            fileNewNamePath = null;

                        // The counter is checked after every attempt, so after roughly a hundred
                        // attempts without a usable name the method gives up with FAIL instead of
                        // looping forever.
                        if (retry++ > 100)  // we should've already found a unique fileName and exited this loop by now!
                            return RetCode.FAIL;
                    }

                    // File.Move renames the file; the original path is then free for a new save.
                    File.Move(filePath.FullPath, fileNewNamePath.FullPath);
                    newFilePath = fileNewNamePath;
                    retCode = RetCode.OK;
                }
            }
            catch (Exception e)
            {
                return ExceptionToRetCode(e);
            }

            return retCode;
        }

        /// <summary>
        /// enumFileDialog true shows a save dialog and false an open dialog; OK means filePath now
        /// holds the chosen path, OK_FALSE means the user cancelled and filePath keeps the default
        /// or the value passed in.
        /// </summary>
        public static RetCode GetFilePath(bool enumFileDialog, ref FilePath filePath,
                                          string user = null, string description = "FS Ladder")
        {
            lastException_ = null;

            // Without a starting path the dialog opens on the default name and extension in the
            // last used or Personal folder.
            if (filePath == null)
                filePath = FilePath.New(null, DEFAULT_FILE_NAME, DEFAULT_FILE_EXTENSION);
            if (filePath == null)
                return RetCode.FAIL;

            try
            {
                if (enumFileDialog)
                {
                    var dialog = new SaveFileDialog();
                    dialog.InitialDirectory = filePath.FolderPath;
                    dialog.DefaultExt = filePath.Extension;
                    dialog.FileName = filePath.FileNameWithoutExtension;
                    // With the default description and extension this gives "FS Ladder
                    // (*.fs2)|*.fs2|All Files|*", so the save dialog offers the project type first
                    // and then any file.
                    dialog.Filter = string.Format("{0} (*{1})|*{1}|{2}|*", description, filePath.Extension, "All Files");
                    dialog.FilterIndex = 0;
                    dialog.Title = (string.IsNullOrEmpty(user) ? Commands.SaveAs.Text : user);
                    dialog.AddExtension = true;
                    dialog.ValidateNames = true;
                    dialog.RestoreDirectory = true;

                    // These dialogs return a nullable bool, so only an explicit true counts as
                    // confirmation; false or null fall through to OK_FALSE.
                    if (dialog.ShowDialog() == true)
                    {
                        filePath = FilePath.New(dialog.FileName);
                        if (filePath == null)
                            return RetCode.IO_INV_PATH;

                        // The chosen folder is saved in the settings so that later calls to
                        // FilePath.New without a folder start there.
                        Properties.Settings.Default.LastUsedFolderPath = Path.GetDirectoryName(dialog.FileName);
                        Properties.Settings.Default.Save();

                        return RetCode.OK;
                    }
                }
                else
                {
                    var dialog = new OpenFileDialog();
                    dialog.InitialDirectory = filePath.FolderPath;
                    dialog.DefaultExt = filePath.Extension;
                    // Unlike the save dialog, the open filter lists only the project extension.
                    dialog.Filter = string.Format("{0} (*{1})|*{1}", description, filePath.Extension);
                    dialog.Title = (string.IsNullOrEmpty(user) ? Commands.Open.Text : user);
                    dialog.CheckFileExists = true;
                    dialog.CheckPathExists = true;
                    dialog.ValidateNames = true;
                    dialog.Multiselect = false;
                    dialog.FilterIndex = 0;

                    if (dialog.ShowDialog() == true)
                    {
                        filePath = FilePath.New(dialog.FileName);
                        if (filePath == null)
                            return RetCode.IO_INV_PATH;

                        Properties.Settings.Default.LastUsedFolderPath = filePath.FolderPath;
                        Properties.Settings.Default.Save();

                        return RetCode.OK;
                    }
                }
            }
            catch (Exception e)
            {
                return ExceptionToRetCode(e);
            }

            return RetCode.OK_FALSE;
        }

        /// <summary>
        /// Same contract as GetFilePath's open branch, but the caller supplies title and filter and
        /// no starting folder or name is set.
        /// </summary>
        public static RetCode GetFilePathRead(out FilePath filePath, string title, string filter = null)
        {
            lastException_ = null;

            filePath = null;

            try
            {
                var dialog = new OpenFileDialog();
                if (string.IsNullOrEmpty(filter) == false)
                {
                    dialog.Filter = filter;
                    dialog.FilterIndex = 0;
                }
                dialog.Title = (string.IsNullOrEmpty(title) ? Commands.Open.Text : title);
                dialog.CheckFileExists = true;
                dialog.CheckPathExists = true;
                dialog.ValidateNames = true;
                dialog.Multiselect = false;

                if (dialog.ShowDialog() == true)
                {
                    filePath = FilePath.New(dialog.FileName);
                    if (filePath == null)
                        return RetCode.IO_INV_PATH;

                    Properties.Settings.Default.LastUsedFolderPath = filePath.FolderPath;
                    Properties.Settings.Default.Save();

                    return RetCode.OK;
                }
            }
            catch (Exception e)
            {
                return ExceptionToRetCode(e);
            }

            return RetCode.OK_FALSE;
        }


        /// <summary>
        /// Path split into folder, name and extension plus their combined full path; instances come
        /// only from the two New factories, which return null instead of throwing.
        /// </summary>
        public class FilePath
        {
            protected string folder_;
            protected string fileNameWithoutExtension_;
            protected string extension_;
            protected string fullPath_;

            public string FolderPath { get => folder_; }
            public string FileNameWithoutExtension { get => fileNameWithoutExtension_; }
            public string Extension { get => extension_; }
            public string FullPath { get => fullPath_; }

            private FilePath() { }

            /// <summary>
            /// Each empty part falls back to a default: folder to the last used folder and then the
            /// Personal folder, name to NewProject, extension to .fs2.
            /// </summary>
            public static FilePath New(string folder, string fileNameWithoutExtension, string extension = null)
            {
                FilePath filePath = new FilePath();
                try
                {
                    // path
                    filePath.folder_ = removeInvalidChars(folder, invalidCharsPath_);
                    // File name and extension are filtered with the stricter file-name character
                    // set, which also drops path separators.
                    filePath.fileNameWithoutExtension_ = removeInvalidChars(fileNameWithoutExtension, invalidCharsFileName_);
                    filePath.extension_ = removeInvalidChars(extension, invalidCharsFileName_);

                    if (string.IsNullOrWhiteSpace(filePath.folder_) == false)
                        filePath.folder_ = Path.GetFullPath(filePath.folder_);

                    if (string.IsNullOrWhiteSpace(filePath.folder_))
                    {
                        // The stored folder is filtered and made absolute the same way as a folder
                        // passed by the caller.
                        var path = removeInvalidChars(Properties.Settings.Default.LastUsedFolderPath, invalidCharsPath_);
                        if (string.IsNullOrWhiteSpace(path) == false)
                            path = Path.GetFullPath(path);

                        filePath.folder_ = string.IsNullOrWhiteSpace(path) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : path;
                    }

                    // Even a given or stored folder is replaced by the Personal folder when it
                    // does not exist on disk, so the folder always exists at the moment of
                    // creation.
                    if (Directory.Exists(filePath.folder_) == false)
                        filePath.folder_ = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                    if (string.IsNullOrWhiteSpace(filePath.fileNameWithoutExtension_))
                        filePath.fileNameWithoutExtension_ = DEFAULT_FILE_NAME;

                    if (string.IsNullOrWhiteSpace(filePath.extension_))
                        filePath.extension_ = DEFAULT_FILE_EXTENSION;
                    // Adds a missing leading dot, so "fs2" and ".fs2" both give ".fs2".
                    if (filePath.extension_[0] != '.')
                        filePath.extension_ = "." + filePath.extension_;

                    filePath.fullPath_ = Path.Combine(filePath.FolderPath, filePath.FileNameWithoutExtension + filePath.Extension);
                }
                catch (Exception)
                {
                    return null;
                }

                return filePath;
            }

            /// <summary>
            /// Unlike the other factory this uses no defaults: it returns null when the path is
            /// empty, its folder is missing or does not exist, or the file name is empty, while a
            /// missing extension becomes an empty string.
            /// </summary>
            public static FilePath New(string fullPathWithFileNameAndExtension)
            {
                FilePath filePath = new FilePath();
                try
                {
                    // path
                    filePath.fullPath_ = removeInvalidChars(fullPathWithFileNameAndExtension, invalidCharsPath_);

                    if (string.IsNullOrWhiteSpace(filePath.fullPath_))  // we don't want user to pass null parameter!
                        return null;

                    // GetFullPath resolves a relative path against the current directory before
                    // the path is split into its parts.
                    filePath.fullPath_ = Path.GetFullPath(filePath.fullPath_);
                    if (string.IsNullOrWhiteSpace(filePath.fullPath_))
                        return null;

                    filePath.folder_ = Path.GetDirectoryName(filePath.fullPath_);
                    if (string.IsNullOrWhiteSpace(filePath.folder_))
                        return null;

                    if (Directory.Exists(filePath.folder_) == false)
                        return null;

                    filePath.fileNameWithoutExtension_ = removeInvalidChars(Path.GetFileNameWithoutExtension(filePath.fullPath_), invalidCharsFileName_);
                    if (string.IsNullOrWhiteSpace(filePath.fileNameWithoutExtension_))
                        return null;

                    filePath.extension_ = removeInvalidChars(Path.GetExtension(filePath.fullPath_), invalidCharsFileName_);
                    if (string.IsNullOrWhiteSpace(filePath.extension_))
                        filePath.extension_ = "";
                }
                catch (Exception)
                {
                    return null;
                }

                return filePath;
            }

            /// <summary>
            /// When a full path is present only that path is shown; the parts are listed only when
            /// it is empty.
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrWhiteSpace(fullPath_) == false)
                    return $"\"{fullPath_}\", ";

                var str = new StringBuilder();

                if (string.IsNullOrWhiteSpace(folder_) == true)
                    str.Append("noFolder, ");
                else
                    str.Append($"\"{folder_}\", ");

                if (string.IsNullOrWhiteSpace(fileNameWithoutExtension_) == true)
                    str.Append("noFileName, ");
                else
                    str.Append($"\"{fileNameWithoutExtension_}\", ");

                if (string.IsNullOrWhiteSpace(extension_) == true)
                    str.Append("noExtension");
                else
                    str.Append($"\"{extension_}\", ");

                return str.ToString();
            }
        }

        /// <summary>
        /// Binary layout, 42 bytes: id at offset 0 (4 bytes), version at 4 (2 bytes, low byte
        /// first), total file length at 6 (4 bytes), SHA-256 of the data block at 10 (32 bytes).
        /// </summary>
        public class FileHeader : ICanDoBin
        {
            public int id = FILE_ID;
            public UInt16 fileVersion = FILE_VERSION;
            /// <summary>
            /// Total size of header plus data, checked against the real file size by Open.
            /// </summary>
            public int Length;  // file len possibly in bytes (must include header length)
            public byte[] sha256;

            public const int HEADER_IN_BIN_SIZE = 42;
            public const int CHECKSUM_BYTE_SIZE = 32;

            /// <summary>
            /// Returns null when the length is outside the 45-byte to 512 MiB range or the hash is
            /// not exactly 32 bytes, so no invalid header is written.
            /// </summary>
            public List<byte> ToBin()
            {
                if (Length < MIN_FILE_SIZE || Length > MAX_FILE_SIZE ||
                    sha256 == null || sha256.Length != CHECKSUM_BYTE_SIZE)
                    return null;

                var lb = new List<byte>(MIN_FILE_SIZE);
                if (lb == null)
                    return null;

                lb.AddInt(id);
                // The version is split into bytes by hand, low byte first, matching how NewFromBin
                // reassembles it.
                lb.Add((byte)fileVersion);
                lb.Add((byte)(fileVersion >> 8));
                lb.AddInt(Length);
                for (var i = 0; i < CHECKSUM_BYTE_SIZE; i++)
                    lb.Add(sha256[i]);

                return lb;
            }

            public BinDataType GetBinDataType()
            {
                return BinDataType.FILE_HEADER;
            }

            /// <summary>
            /// Parses a header starting at index and, on success, moves index to just past the 42
            /// header bytes; on any failure it returns null and leaves index unchanged.
            /// </summary>
            public static FileHeader NewFromBin(List<byte> binData, ref int index)
            {
                // Checking that 42 bytes are available up front means the byte-by-byte reads below
                // cannot run past the end of the list.
                if (binData == null || index < 0 || binData.Count < index + HEADER_IN_BIN_SIZE)
                    return null;

                var fileHeader = new FileHeader();
                if (fileHeader == null)
                    return null;

                // we read one byte at the time so we can read from andoid or whatever endianeness
                if (binData.GetInt(out var id, index) == false)
                    return null;

                if (id != fileHeader.id)
                    return null;

                // Example: bytes 0xC8 then 0x00 give 0x00C8, which is 200, the current version.
                fileHeader.fileVersion = (UInt16)(binData[index + 4] | (binData[index + 5] << 8));
                if (fileHeader.fileVersion.IsNotInInterval(FILE_VERSION_MIN, FILE_VERSION_MAX))
                    return null;

                if (binData.GetInt(out var len, index + sizeof(int) + sizeof(ushort)) == false)
                    return null;

                fileHeader.Length = len;
                if (fileHeader.Length < MIN_FILE_SIZE ||
                    fileHeader.Length > MAX_FILE_SIZE)
                    return null;

                // Offset 10, where the 32 hash bytes begin.
                var next = index + sizeof(int) + sizeof(ushort) + sizeof(int);
                fileHeader.sha256 = new byte[CHECKSUM_BYTE_SIZE];
                for (var i = 0; i < CHECKSUM_BYTE_SIZE; i++)
                    fileHeader.sha256[i] = binData[next++];

                index = next;

                return fileHeader;
            }

            /// <summary>
            /// Accepts the list only when it holds exactly one header and nothing more.
            /// </summary>
            public static FileHeader NewFromBin(List<byte> binData)
            {
                if (binData == null || binData.Count < 1)
                    return null;

                var index = 0;
                var fileHeader = NewFromBin(binData, ref index);
                if (fileHeader == null)
                    return null;

                // when creating a new edit content to check data validity we want not to have remains of old data (or other garbage in the end)
                if (index != binData.Count)
                    return null;

                return fileHeader;
            }

        }  // class FileHeader

        /// <summary>
        /// The path set is used for folders and full paths, the stricter file-name set for names
        /// and extensions.
        /// </summary>
        static char[] invalidCharsPath_ = Path.GetInvalidPathChars();
        static char[] invalidCharsFileName_ = Path.GetInvalidFileNameChars();

        static Exception lastException_ = null;

        /// <summary>
        /// Stores the exception for LastExeption_ and maps it to a RetCode; any type not matched
        /// below becomes the general IO_EXCEPTION.
        /// </summary>
        internal static RetCode ExceptionToRetCode(Exception e)
        {
            lastException_ = e;

            var retCode = RetCode.IO_EXCEPTION;
            // FileNotFoundException is tested first so it gets its own code instead of falling
            // into the general IO case.
            if (e is FileNotFoundException)
                retCode = RetCode.IO_FILE_NOT_FOUND;
            else if (e is System.Security.SecurityException)
                retCode = RetCode.IO_SECURITY;
            else if (e is DirectoryNotFoundException || e is PathTooLongException || e is NotSupportedException)
                retCode = RetCode.IO_INV_PATH;
            else if (e is OutOfMemoryException)
                retCode = RetCode.OUT_OF_MEMORY;

            return retCode;
        }

        /// <summary>
        /// Builds the serialised header for a data block, or returns null when the block is empty
        /// or the resulting file length would be outside the allowed range.
        /// </summary>
        private static List<byte> CreateHeader(List<byte> lbDataToSave)
        {
            if (lbDataToSave == null || lbDataToSave.Count < 1)
                return null;

            var fileHeader = new FileHeader();

            // The length includes the 42 header bytes, so Open can compare it directly with the
            // file size on disk.
            fileHeader.Length = FileHeader.HEADER_IN_BIN_SIZE + lbDataToSave.Count;
            if (fileHeader.Length < MIN_FILE_SIZE || fileHeader.Length > MAX_FILE_SIZE)
                return null;

            using (SHA256 sha256 = new SHA256Managed())
            {
                // sha256 checksum
                fileHeader.sha256 = sha256.ComputeHash(lbDataToSave.ToArray());
            }

            var lbHeader = fileHeader.ToBin();

            return lbHeader;
        }

        /// <summary>
        /// Returns null for a null or empty input, so callers can apply their fallbacks with one
        /// whitespace check; otherwise keeps each character that is not in invalidChars.
        /// </summary>
        private static string removeInvalidChars(string str, char[] invalidChars)
        {
            if (string.IsNullOrEmpty(str))
                return null;

            if (invalidChars == null || invalidChars.Length < 1)
                return str;

            return str.RemoveAllExceptMatchedChars(x => !invalidChars.Contains(x));
        }

    }  // class FileManager

}  // namespace ElnoNex
