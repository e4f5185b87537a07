/*
 * Reads package files with SharpZipLib. One method logs a file's CRC-32; the other extracts a zip
 * archive into a folder on a new thread, reporting progress through onSetValue and the result
 * through onUnpack. Extraction rejects entries whose resolved path leaves the target folder, and
 * any exception ends it with onUnpack(false). The streams are passed by reference so the thread
 * can close whatever was open when extraction stopped.
 */
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace xyss_lanucher_54
{
    public class ZipUtil
    {
        /// <summary>
        /// Feeds the file into a Crc32 in 1 KB chunks and logs the checksum as eight hex digits.
        /// </summary>
        public static void GetCRC(string file)
        {
            int size = 1024;
            FileStream stream = new FileStream(file, FileMode.Open);
            var crcProvider = new Crc32();

            byte[] bytes = new byte[size];
            int count = stream.Read(bytes, 0, size);
            while (count > 0)
            {
                crcProvider.Update(new ArraySegment<byte>(bytes, 0, count));
                count = stream.Read(bytes, 0, size);
            }

            stream.Close();

            LogMgr.Info(crcProvider.Value.ToString("X8"));
        }


        public delegate void OnUnpack (bool success);
        public delegate void OnSetValue(long value);

        public static void Unpack(string file, string folder, System.Windows.Controls.ProgressBar pbDown, OnSetValue onSetValue = null, OnUnpack onUnpack = null)
        {
            // The new thread is a foreground thread by default, and both callbacks run on it
            // rather than on the UI thread.
            new System.Threading.Thread(() =>
            {
                Stream stream = null;
                FileStream fileStream = null;
                // ref lets this thread close the zip stream and the last entry's file even when
                // UnpackImplement stopped on an exception.
                UnpackImplement(file, ref stream, ref fileStream, folder, pbDown, onSetValue, onUnpack);

                if (stream != null)
                    stream.Close();

                if (fileStream != null)
                    fileStream.Close();
            }).Start();
        }

        private static void UnpackImplement(string file, ref Stream stream, ref FileStream fileStream, string folder, System.Windows.Controls.ProgressBar pbDown, OnSetValue onSetValue, OnUnpack onUnpack)
        {
            try
            {
                stream = new FileStream(file, FileMode.Open);

                // 创建一个迭代器
                ZipInputStream iterator = new ZipInputStream(stream);

                // 准备遍历package Zip file entries
                var entry = iterator.GetNextEntry();

                // Iteration ends at the last entry or at an entry with an empty name.
                while (entry != null && entry.Name != "")
                {
                    //文件路径，不得超出目标文件夹
                    var newFile = Path.GetFullPath(folder + entry.Name);
                    // folder is joined to the entry name by plain concatenation, so it needs a
                    // trailing separator; an entry such as '../x.dll' resolves outside the folder,
                    // and the IOException ends the unpack as a failure.
                    if (!newFile.StartsWith(Path.GetFullPath(folder)))
                        throw new IOException("entry outside folder " + entry.Name);

                    // 文件夹条目只创建文件夹
                    Directory.CreateDirectory(Path.GetDirectoryName(newFile));
                    // The parent folder was created for every entry, so directory entries need
                    // nothing more, and files get their folder even without a directory entry of
                    // its own.
                    if (entry.IsDirectory)
                    {
                        entry = iterator.GetNextEntry();
                        continue;
                    }

                    // 根据文件路径创建文件
                    fileStream = File.Create(newFile);

                    LogMgr.Info("File " + newFile);
                    // 读取文件
                    long downloadValue = 0;
                    var buffer = new byte[1024];
                    int count = iterator.Read(buffer, 0, buffer.Length);
                    while (count > 0)
                    {
                        // 写入文件
                        downloadValue += count;
                        fileStream.Write(buffer, 0, count);
                        // downloadValue restarts at 0 for each entry, so this reports the bytes of
                        // the current file, not of the whole archive.
                        onSetValue?.Invoke(downloadValue);
                        count = iterator.Read(buffer, 0, buffer.Length);
                    }

                    // 指向下一条记录
                    fileStream.Close();
                    entry = iterator.GetNextEntry();
                }

                iterator.Close();
                // Success is reported only after every entry was written and the iterator closed.
                onUnpack?.Invoke(true);
            }
            catch (Exception e)
            {
                LogMgr.Info("Unpack error " + e.Message);
                // Any failure, including a rejected path, reports false; files already extracted
                // stay on disk.
                onUnpack?.Invoke(false);
            }
        }
    }
}
