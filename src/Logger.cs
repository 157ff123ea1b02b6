/*
 * Runs an optional background logger. Log enqueues messages, and a single writer thread drains the
 * queue and writes each entry with the process id and a timestamp. Before every write,
 * RotateIfNeeded checks the file size. Once the file reaches 10485760 bytes, older archives are
 * shifted up by one index, the live log is gzip-compressed into index 0, and a fresh file is
 * opened. The queue reference is shared state. The writer thread sets it to null when it exits,
 * and from then on Log silently drops messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

public static class Logger
{
    private static Thread _thread;

    private static SegmentedQueue<string> _queue;

    private static string _logFilePath;

    private static bool _detailedLog;

    private static CyvoRo.Utils.FromDotNet35.Action _deleteLogAction;

    static Logger()
    {
        _logFilePath = Settings.Default.LogFilePath;
        _detailedLog = Settings.Default.DetailedLog;
        // Without logging enabled or a debugger attached, _queue stays null, so Log does nothing
        // and no thread exists.
        if (Settings.Default.LogEnabled || Debugger.IsAttached)
        {
            _queue = new SegmentedQueue<string>(1000);
            _thread = new Thread(WriterLoop)
            {
                IsBackground = true
            };
            _thread.Start();
        }
    }

    private static void WriterLoop()
    {
        StreamWriter streamWriter = null;
        try
        {
            int id = Process.GetCurrentProcess().Id;
            if (!Path.IsPathRooted(_logFilePath))
            {
                _logFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), _logFilePath);
            }
            streamWriter = OpenWriter();
            // Rotation is checked before the first write, so a leftover oversized file from an
            // earlier run is archived at startup.
            RotateIfNeeded(ref streamWriter);
            streamWriter.Write(StringTable.Get(-303000215));
            // This formatted text becomes the first entry written, because the loop writes arg
            // before dequeuing anything.
            string arg = string.Format(StringTable.Get(-303000228), Assembly.GetExecutingAssembly().GetName().Version, Environment.Version);
            for (;;)
            {
                WriteEntry(arg, id, ref streamWriter);
                // The timeout of 0 drains whatever is queued without blocking, so one Flush covers
                // a whole batch.
                while (_queue.TryDequeue(out arg, 0))
                {
                    WriteEntry(arg, id, ref streamWriter);
                }
                streamWriter.Flush();
                // The timeout of -1 blocks for the next message. A false result ends the loop, and
                // the finally block then shuts the logger down.
                if (!_queue.TryDequeue(out arg, -1))
                {
                    break;
                }
            }
        }
        catch (Exception exc)
        {
            // Any failure stops the thread. The error is appended to a file named after the log
            // path plus a suffix, and falls back to Trace only if that append also fails.
            Trace.WriteLine(exc.ToString());
            try
            {
                File.AppendAllText(_logFilePath + StringTable.Get(-302999920), string.Format(StringTable.Get(-302999922), DateTime.Now.ToString(StringTable.Get(-302999816)), exc.ToString()), Encoding.UTF8);
            }
            catch (Exception)
            {
                Trace.WriteLine(exc.ToString());
            }
        }
        finally
        {
            // Clearing the queue makes later Log calls no-ops instead of letting them fill a queue
            // that nobody reads.
            _queue = null;
            if (streamWriter != null)
            {
                try
                {
                    streamWriter.Close();
                }
                catch (Exception exc)
                {
                    Trace.WriteLine(exc.ToString());
                }
                try
                {
                    streamWriter.Dispose();
                }
                catch (Exception exc)
                {
                    Trace.WriteLine(exc.ToString());
                }
            }
        }
    }

    private static void WriteEntry(string str, int processId, ref StreamWriter writer)
    {
        string text = string.Format(StringTable.Get(-302999846), processId, DateTime.Now.ToString(StringTable.Get(-302999816)), str.Replace(StringTable.Get(-303000016), StringTable.Get(-303000008)));
        RotateIfNeeded(ref writer);
        writer.WriteLine(text);
        if (Debugger.IsAttached)
        {
            Trace.WriteLine(text);
        }
    }

    private static StreamWriter OpenWriter()
    {
        // The open is tried up to six times (attempts 0 to 5) with no delay between them. Each
        // failure is also passed to Log.
        int attempt = 0;
        for (;;)
        {
            try
            {
                return new StreamWriter(new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
            }
            catch (Exception exc)
            {
                Log(exc.ToString());
                if (attempt >= 5)
                {
                    throw;
                }
            }
            attempt++;
        }
    }

    private static void RotateIfNeeded(ref StreamWriter writer)
    {
        // 10485760 bytes is 10 MiB. Below that size the writer is left untouched.
        if (writer.BaseStream.Length < 10485760L)
        {
            return;
        }
        writer.Close();
        writer.Dispose();
        List<FileInfo> list = new List<FileInfo>();
        long totalLength = 0L;
        int index = 0;
        // Collects archives from index 0 upward and stops at the first missing index, so archives
        // after a gap are not counted.
        for (;;)
        {
            FileInfo fileInfo = new FileInfo(GetArchivePath(index));
            if (!fileInfo.Exists)
            {
                break;
            }
            list.Add(fileInfo);
            totalLength += fileInfo.Length;
            index++;
        }
        string text = null;
        // With detailed logging on, the limit is int.MaxValue, so archives are effectively never
        // deleted.
        int limit = IsDetailedLogging() ? int.MaxValue : 10485760;
        // Deletes from the highest index first. For example, three 4 MiB archives total 12 MiB,
        // which is at least 10 MiB, so index 2 is deleted, leaving 8 MiB, and text holds that
        // freed path.
        while (totalLength >= limit)
        {
            FileInfo oldest = list[list.Count - 1];
            totalLength -= oldest.Length;
            oldest.Delete();
            list.RemoveAt(list.Count - 1);
            text = oldest.FullName;
        }
        // If nothing was deleted, the free slot is the next index after the existing archives.
        if (text == null)
        {
            text = GetArchivePath(list.Count);
        }
        // Moves each archive into the free slot just above it, starting from the highest index.
        // With archives 0 and 1 and slot 2 free, 1 moves to 2 and 0 moves to 1, leaving text at
        // index 0's path.
        for (int i = list.Count - 1; i >= 0; i--)
        {
            string full = text;
            text = list[i].FullName;
            try
            {
                CyvoRo.Utils.FromDotNet35.Action action = delegate
                {
                    File.Move(text, full);
                };
                Retry(action);
            }
            catch (Exception ex)
            {
                throw new Exception(text + StringTable.Get(-303000052) + full, ex);
            }
        }
        // Compress opens its target with CreateNew, which works here because the shifting loop has
        // just emptied that path.
        Compress(_logFilePath, text);
        if (_deleteLogAction == null)
        {
            _deleteLogAction = DeleteLogFile;
        }
        Retry(_deleteLogAction);
        writer = OpenWriter();
    }

    /// <summary>
    /// Makes up to 100 attempts, sleeping 100, 200, … 9900 ms after failures 1 to 99. That is at
    /// most 495 seconds in total before the 100th failure is rethrown.
    /// </summary>
    private static void Retry(CyvoRo.Utils.FromDotNet35.Action action)
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                if (i == 99)
                {
                    throw;
                }
                Thread.Sleep((i + 1) * 100);
                continue;
            }
            break;
        }
    }

    private static void Compress(string srcPath, string dstPath)
    {
        using (FileStream source = new FileStream(srcPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            using (FileStream target = new FileStream(dstPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                using (GZipStream gZipStream = new GZipStream(target, CompressionMode.Compress))
                {
                    byte[] array = new byte[65536];
                    int count;
                    while ((count = source.Read(array, 0, array.Length)) > 0)
                    {
                        gZipStream.Write(array, 0, count);
                    }
                }
            }
        }
    }

    private static string GetArchivePath(int index)
    {
        string extension = Path.GetExtension(_logFilePath);
        string withoutExtension = Path.ChangeExtension(_logFilePath, null);
        return string.Format(StringTable.Get(-302999938), withoutExtension, index, extension);
    }

    /// <summary>
    /// Copying _queue into a local variable means the null check and Enqueue use the same
    /// reference, even if the writer thread clears the field in between.
    /// </summary>
    public static void Log(string msg)
    {
        try
        {
            var queue = _queue;
            if (queue != null)
            {
                queue.Enqueue(msg);
            }
        }
        catch (Exception exception)
        {
            HandleError(exception);
        }
    }

    /// <summary>
    /// Freezes the queue when Log fails, then reports the error through Trace. Failures inside
    /// Freeze are ignored.
    /// </summary>
    private static void HandleError(Exception exception)
    {
        try
        {
            var queue = _queue;
            if (queue != null)
            {
                queue.Freeze();
            }
        }
        catch
        {
        }
        Trace.WriteLine(exception.ToString());
    }

    public static bool IsDetailedLogging()
    {
        return _detailedLog;
    }

    private static void DeleteLogFile()
    {
        File.Delete(_logFilePath);
    }
}
