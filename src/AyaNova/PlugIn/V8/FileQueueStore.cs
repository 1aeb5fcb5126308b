using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace AyaNova.PlugIn.V8
{
    /// <summary>A file the export queued to attach to a moved record in a later pass.</summary>
    internal class QueuedFile
    {
        // Its number in the queue, from 1.
        public int N { get; set; }
        // "Wiki file" or "Linked document".
        public string Kind { get; set; }
        // The record it goes to: its util.AyaType name (such as "Part") and its id in AyaNova 8.
        public string AttachToAType { get; set; }
        public long AttachToObjectId { get; set; }
        public long Size { get; set; }
        // A wiki file: its id in AyaNova 7 (AFILE.AID).
        public Guid V7FileId { get; set; }
        // A linked document: where it is on disk.
        public string Path { get; set; }
        public string Name { get; set; }
        // Names the record and the file, for the user's list of what wasn't moved.
        public string Label { get; set; }
        // The same without names, for the support file.
        public string SupportLabel { get; set; }
    }

    /// <summary>
    /// The queue of files in the working folder, kept on disk so a files pass that stops can be
    /// carried on later: what was queued, which are done, and which of those weren't moved.
    /// </summary>
    internal class FileQueueStore
    {
        public const string FileName = "AyaNova move file queue.json";
        public const string RetiredSuffix = ".retired";

        /// <summary>What every later pass over the queue needs to know.</summary>
        public class Header
        {
            public string Server { get; set; }
            public string ServerDbId { get; set; }
            // One record the files go to, asked for again later to see the records are still there.
            public string CheckAType { get; set; }
            public long CheckId { get; set; }
            // The working copy: a Firebird file, or (when this is set) a SQL Server database.
            public string CopyFile { get; set; }
            public string CopySqlDatabase { get; set; }
            public DateTime Created { get; set; }
            public List<QueuedFile> Files { get; set; }
        }

        // The file as saved.
        class Saved
        {
            public Header Header { get; set; }
            public List<int> Finished { get; set; } = new List<int>();
            public List<V8.NotMovedItem> NotMoved { get; set; } = new List<V8.NotMovedItem>();
        }

        readonly string _file;
        readonly Saved _saved;
        readonly HashSet<int> _finished;

        FileQueueStore(string file, Saved saved)
        {
            _file = file;
            _saved = saved;
            _finished = new HashSet<int>(saved.Finished);
            EarlierNotMoved = saved.NotMoved.ToList();
        }

        public Header Data
        {
            get { return _saved.Header; }
        }

        /// <summary>The files earlier passes finished without moving, as the queue was opened.</summary>
        public List<V8.NotMovedItem> EarlierNotMoved { get; private set; }

        public bool IsFinished(int n)
        {
            return _finished.Contains(n);
        }

        /// <summary>File n is done with: moved (notMoved null) or not. Saved at once.</summary>
        public void Finished(int n, V8.NotMovedItem notMoved)
        {
            if (_finished.Add(n))
                _saved.Finished.Add(n);
            if (notMoved != null)
                _saved.NotMoved.Add(notMoved);
            Save();
        }

        /// <summary>Files not finished yet.</summary>
        public int WaitingCount
        {
            get { return Data.Files.Count(f => !IsFinished(f.N)); }
        }

        public static FileQueueStore Create(string workFolder, Header h)
        {
            var store = new FileQueueStore(System.IO.Path.Combine(workFolder, FileName), new Saved { Header = h });
            store.Save();
            return store;
        }

        public static bool Exists(string folder)
        {
            return File.Exists(System.IO.Path.Combine(folder, FileName));
        }

        public static FileQueueStore Load(string folder)
        {
            var file = System.IO.Path.Combine(folder, FileName);
            var saved = JsonConvert.DeserializeObject<Saved>(File.ReadAllText(file, Encoding.UTF8));
            return new FileQueueStore(file, saved);
        }

        /// <summary>
        /// The queue in every other folder under parentFolder that was for another server (its
        /// address or its database id differs) is renamed out of the way, so it is not offered again.
        /// </summary>
        public static void RetireOthers(string parentFolder, string workFolder, string server, string serverDbId)
        {
            var own = System.IO.Path.GetFullPath(workFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            foreach (var dir in Directory.GetDirectories(parentFolder))
            {
                if (System.IO.Path.GetFullPath(dir).TrimEnd(System.IO.Path.DirectorySeparatorChar) == own || !Exists(dir))
                    continue;
                var h = Load(dir).Data;
                if (h.Server != server || h.ServerDbId != serverDbId)
                {
                    var file = System.IO.Path.Combine(dir, FileName);
                    File.Move(file, file + RetiredSuffix);
                }
            }
        }

        void Save()
        {
            File.WriteAllText(_file, JsonConvert.SerializeObject(_saved, Formatting.Indented), new UTF8Encoding(false));
        }
    }
}
