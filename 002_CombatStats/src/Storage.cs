/*
 * Reads and writes the mod's text files, either synchronously or through a queue. WriteLater
 * enqueues a write and starts one pool-thread worker only if none is running. That worker writes
 * the items in order until the queue is empty, then clears the writing flag and wakes any waiters.
 * Read calls Flush first, so it sees every queued write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace CombatStats
{
    /// <summary>
    /// Disk access for the mod's files. Queued writes run one after another on a
    /// pool thread; reads wait until the queue is empty.
    /// </summary>
    static class Storage
    {
        static readonly Queue<(string Path, string Text, Action<string> Failed)> queued = new Queue<(string, string, Action<string>)>();
        /// <summary>
        /// True from the enqueue that starts a worker until that worker finds the queue empty; it
        /// is only read and changed under the queue lock.
        /// </summary>
        static bool writing;

        internal static string Read(string path, out string problem)
        {
            Flush();
            problem = null;
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                problem = "Could not read " + path + ": " + e.Message;
                return null;
            }
        }

        internal static string Write(string path, string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writes a temporary file and then swaps it in, so the target holds either the old
                // or the new full text, never a partial one; the text is UTF-8 without a
                // byte-order mark.
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, text, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return "Could not write " + path + ": " + e.Message;
            }
        }

        internal static void WriteLater(string path, string text, Action<string> failed)
        {
            lock (queued)
            {
                queued.Enqueue((path, text, failed));
                if (writing) return;
                writing = true;
            }
            ThreadPool.QueueUserWorkItem(_ => WriteQueued());
        }

        static void WriteQueued()
        {
            while (true)
            {
                (string Path, string Text, Action<string> Failed) item;
                lock (queued)
                {
                    if (queued.Count == 0) { writing = false; Monitor.PulseAll(queued); return; }
                    // Peeked rather than dequeued, so the item stays queued until it has been
                    // written; failure callbacks run on the pool thread.
                    item = queued.Peek();
                }
                try
                {
                    var failure = Write(item.Path, item.Text);
                    if (failure != null) item.Failed?.Invoke(failure);
                }
                catch (Exception e) { try { item.Failed?.Invoke("Could not write " + item.Path + ": " + e.Message); } catch { } }
                lock (queued) queued.Dequeue();
            }
        }

        internal static void Flush()
        {
            // Returns at once when no worker is running.
            lock (queued) while (writing) Monitor.Wait(queued);
        }
    }
}
