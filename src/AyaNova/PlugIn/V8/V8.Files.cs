/*
 * Moves the files a v7 working copy queued (wiki files kept in the database and linked documents
 * on disk) to the records they belong to in AyaNova 8, and sorts linked-document addresses by what
 * they point at. MoveQueuedFiles walks the queue in order and skips entries the store already
 * marks finished. It reads each remaining file through ReadQueuedFile, posts it through SendFile,
 * and then marks it finished in the store, with either nothing or a NotMovedItem built by
 * FileNotMoved. Because the mark goes in only after a file is sent or set aside, a pass that stops
 * can be run again and carries on from the first unfinished entry. The scan of the v7 data also
 * uses ClassifyDoc and HostedFileLimit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using GARRATO.AyaNova.BLL;

namespace AyaNova.PlugIn.V8
{
    internal partial class V8
    {
        /// <summary>
        /// ReadQueuedFile compares QueuedFile.Kind with this to decide where the bytes come from;
        /// any other kind is read from file.Path on disk.
        /// </summary>
        public const string WikiFileKind = "Wiki file";
        /// <summary>
        /// Only this kind gets advice to find the file when it is gone; a missing wiki file is
        /// listed with no advice.
        /// </summary>
        public const string LinkedDocumentKind = "Linked document";
        //The largest file a hosted AyaNova 8 takes (25 MB)
        public const long HostedFileLimit = 26214400;

        /// <summary>
        /// Each address falls in exactly one of these: Web by how it starts, Folder or File by what
        /// is on disk, and Missing otherwise, including an empty address.
        /// </summary>
        internal enum DocLinkKind { File, Missing, Web, Folder }

        /// <summary>What a v7 linked document points at; size is the file's length when it is a file found from here.</summary>
        internal static DocLinkKind ClassifyDoc(string url, out long size)
        {
            // Stays zero unless the address is a file found here, so a caller can add size
            // whatever the kind.
            size = 0;
            url = (url ?? "").Trim();
            foreach (string start in new[] { "http://", "https://", "www.", "mailto:", "ftp://" })
            {
                if (url.StartsWith(start, StringComparison.OrdinalIgnoreCase))
                    return DocLinkKind.Web;
            }
            // A null or blank address is empty after the trim and lands here as Missing.
            if (url.Length == 0)
                return DocLinkKind.Missing;
            // A folder is checked before a file, so a path naming a folder is never sized or
            // counted as a file.
            if (Directory.Exists(url))
                return DocLinkKind.Folder;
            if (File.Exists(url))
            {
                size = new FileInfo(url).Length;
                return DocLinkKind.File;
            }
            return DocLinkKind.Missing;
        }

        /// <summary>
        /// The files pass: sends each queued file not yet finished to its record, marking it in the
        /// store as it goes. A file AyaNova 8 refuses, one gone since, or one too large for a hosted
        /// AyaNova 8 is listed as not moved and the pass goes on. Never throws: a Stop or any other
        /// failure ends it into Failure, and what is finished stays finished for next time.
        /// </summary>
        public async Task MoveQueuedFiles(List<QueuedFile> files, FileQueueStore store)
        {
            // Set before anything else, so it is true even when the pass fails at once.
            FilesPassStarted = true;
            var progress = new ProgressForm();
            try
            {
                // On a resumed pass the two figures differ: for example, "40 of 100 to go" when 60
                // were finished before.
                progress.Op("Moving files: " + store.WaitingCount + " of " + files.Count + " to go");
                foreach (QueuedFile file in files)
                {
                    // Already sent or set aside on an earlier pass; the store knows each file by
                    // file.N.
                    if (store.IsFinished(file.N))
                        continue;
                    // Asked only between files, so a Stop ends the pass through the outer catch
                    // with this file still waiting, not half marked.
                    StopIfAsked(progress);
                    RecordStarting(progress, file.Kind);
                    progress.SubOp(file.Kind + " " + file.N + " of " + files.Count + ", " + file.Size.ToString("N0") + " bytes");

                    NotMovedItem notMoved = null;
                    // The limit applies only to a hosted target and uses the size recorded in the
                    // queue, so a too-large file is set aside without being read.
                    if (HostedTarget && file.Size > HostedFileLimit)
                    {
                        notMoved = FileNotMoved(file, "Too large for AyaNova 8 hosted by us",
                            "Keep it outside AyaNova 8, or attach a copy smaller than 25 MB to the record in AyaNova 8 yourself.",
                            "larger than 25 MB (26,214,400 bytes), the most a hosted AyaNova 8 takes in one file.");
                    }
                    else
                    {
                        byte[] bytes = null;
                        try
                        {
                            // Only read and access errors are caught here; any other exception
                            // ends the whole pass.
                            bytes = ReadQueuedFile(file);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            notMoved = FileNotMoved(file, "File couldn't be read",
                                "Check the file opens from this computer, then attach it to the record in AyaNova 8 yourself.",
                                "the file couldn't be read from this computer (" + ex.GetType().Name + ").");
                        }
                        // ReadQueuedFile returns null for a file that is gone, which keeps it
                        // apart from one that exists but can't be read.
                        if (notMoved == null && bytes == null)
                        {
                            notMoved = FileNotMoved(file, "File not found",
                                file.Kind == LinkedDocumentKind ? "Find the file and attach it to the record in AyaNova 8 yourself." : null,
                                "the file was no longer there when the files were moved.");
                        }
                        if (notMoved == null)
                        {
                            try
                            {
                                // Only a refusal by AyaNova 8 sets the file aside. Any other
                                // exception from the send ends the pass with this file unfinished,
                                // so a later pass sends it again.
                                await SendFile(file, bytes);
                            }
                            catch (ApiRejectedException ex)
                            {
                                notMoved = FileNotMoved(file, "AyaNova 8 refused it", null, SafeReason(ex));
                            }
                        }
                    }
                    if (notMoved != null)
                    {
                        NotMoved.Add(notMoved);
                        progress.Append("Not moved: " + notMoved.Label + ": " + notMoved.Reason);
                    }
                    // Reached only after the file was sent or given a reason it wasn't, so
                    // "finished" means it reached its record or is listed as not moved.
                    store.Finished(file.N, notMoved);
                }
                progress.Append("Files pass finished");
            }
            catch (Exception ex)
            {
                // The exception is handed to the caller through Failure instead of being thrown;
                // files marked before it stay marked.
                Failure = ex;
                progress.Append("Files pass stopped: " + ex);
            }
            finally
            {
                // Closes the progress window whether the pass ran to the end or stopped.
                progress.End();
            }
        }

        static NotMovedItem FileNotMoved(QueuedFile file, string problem, string advice, string reason)
        {
            return new NotMovedItem { Kind = file.Kind, Problem = problem, Advice = advice, Reason = reason, Label = file.Label, SupportLabel = file.SupportLabel };
        }

        //The file's bytes: a wiki file from the v7 working copy, a linked document from disk; null when it is gone
        static byte[] ReadQueuedFile(QueuedFile file)
        {
            // A wiki file is fetched from the v7 working copy by its v7 id; a null from GetItem
            // means it is no longer there.
            if (file.Kind == WikiFileKind)
            {
                AyaFile f = AyaFile.GetItem(file.V7FileId);
                return f == null ? null : f.GetContent().ToArray();
            }
            // Checked first, so a file removed since the queue was made gives null and is listed
            // as not found rather than as unreadable.
            if (!File.Exists(file.Path))
                return null;
            return File.ReadAllBytes(file.Path);
        }

        static async Task SendFile(QueuedFile file, byte[] bytes)
        {
            // AttachToAType holds the name of a util.AyaType member and is turned back into it
            // here; a name that isn't one throws and ends the pass.
            var aType = (util.AyaType)Enum.Parse(typeof(util.AyaType), file.AttachToAType);
            using (var form = new MultipartFormDataContent())
            {
                // The type goes as its number, and both values use invariant culture, so no group
                // separators or local digits reach the form.
                form.Add(new StringContent(((int)aType).ToString(CultureInfo.InvariantCulture)), "ayaType");
                form.Add(new StringContent(file.AttachToObjectId.ToString(CultureInfo.InvariantCulture)), "objectId");
                var content = new ByteArrayContent(bytes);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // A queued file with no name is sent as "file", so the part always carries a file
                // name.
                form.Add(content, "file", string.IsNullOrEmpty(file.Name) ? "file" : file.Name);
                await util.PostFormDataAsync("attachment", form);
            }
        }
    }
}
