using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GARRATO.AyaNova.BLL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AyaNova.PlugIn.V8
{
    internal partial class V8
    {
        //Stand-in records made where v7 data is missing carry this at the start of their name
        public const string MissingDataNamePrefix = "zV8migrate_substitute";
        //Every record the move makes carries this tag
        public const string ImportTag = "v7-import";
        //The largest name AyaNova 8 takes
        const int MaxNameLength = 255;

        //The choices the move was started with
        public bool ExportDocFiles { get; set; }
        public bool ExportDocLinks { get; set; }
        public bool PartNumberNameCombined { get; set; }
        //Files are queued in FileQueue and moved by MoveQueuedFiles, the one way this engine moves them
        public bool FilesLater { get; set; }
        //A hosted AyaNova 8 takes no file larger than HostedFileLimit
        public bool HostedTarget { get; set; }

        //What stopped a pass (null when nothing did): the user's Stop (MoveStoppedException) or a failure that is not one record's
        public Exception Failure { get; private set; }
        public List<QueuedFile> FileQueue { get; private set; } = new List<QueuedFile>();
        public bool FilesPassStarted { get; private set; }
        public List<NotMovedItem> NotMoved { get; private set; } = new List<NotMovedItem>();
        public List<NoNameItem> MovedWithNoName { get; private set; } = new List<NoNameItem>();

        public bool V7UseInventory { get; set; }
        public List<long> Allv8WarehouseIds { get; set; } = new List<long>();
        public Dictionary<Guid, long> ServiceRateMap { get; private set; } = new Dictionary<Guid, long>();
        public Dictionary<Guid, long> TravelRateMap { get; private set; } = new Dictionary<Guid, long>();

        /// <summary>A record, line or file that was not moved, and what the user can do about it.</summary>
        public class NotMovedItem
        {
            //The kind, such as "Part", or "Wiki file" / "Linked document" for files
            public string Kind { get; set; }
            //Short, and the same for every item with the same cause
            public string Problem { get; set; }
            //What to fix in v7, null when there is nothing to fix there
            public string Advice { get; set; }
            //Why, in words with no names or record contents
            public string Reason { get; set; }
            //Names the record, for the user
            public string Label { get; set; }
            //No names: kind and v7 id, for support
            public string SupportLabel { get; set; }
        }

        /// <summary>A record moved with a stand-in name because it had none in v7.</summary>
        public class NoNameItem
        {
            public string Kind { get; set; }
            public string Name { get; set; }
        }

        readonly Dictionary<Guid, long> _idMap = new Dictionary<Guid, long>();
        readonly HashSet<string> _usedNames = new HashSet<string>();
        Dictionary<Guid, string> _tagNames;
        int _substituteRates;

        //The record being moved now, for the not moved list
        string _recordKind;
        string _recordName;
        Guid _recordV7Id;
        int _recordNoNameMark;

        //Records and files started in this engine's passes, by kind, in the order first seen
        readonly List<string> _tallyKinds = new List<string>();
        readonly Dictionary<string, int> _tally = new Dictionary<string, int>();


        #region Export pass

        /// <summary>
        /// The whole export: erase AyaNova 8, then settings, loan items, parts and the wiki pages.
        /// Never throws: a Stop or a failure that is not one record's problem ends it into Failure.
        /// </summary>
        public async Task DoExport()
        {
            var progress = new ProgressForm();
            try
            {
                progress.Op("Erasing AyaNova 8");
                await util.PostAsync("erase-all-data");
                StopIfAsked(progress);

                V7UseInventory = Global.GetItem().UseInventory;
                var warehouses = (await util.GetAsync("part-warehouse")).ObjectResponse["data"];
                Allv8WarehouseIds = warehouses.Select(w => w["id"].Value<long>()).ToList();

                await MigrateGlobalBizSettings(progress);
                StopIfAsked(progress);
                await ExportLoanItems(progress);
                StopIfAsked(progress);
                await ExportPartsAsync(progress);
                StopIfAsked(progress);
                await MigrateGlobalRegionalWIKI(progress);
                StopIfAsked(progress);
                progress.Append("Export finished: " + NotMoved.Count + " not moved, " + FileQueue.Count + " file(s) queued");
            }
            catch (Exception ex)
            {
                Failure = ex;
                progress.Append("Export stopped: " + ex);
            }
            finally
            {
                progress.End();
            }
        }

        static void StopIfAsked(ProgressForm progress)
        {
            if (!progress.KeepGoing)
                throw new MoveStoppedException("Stopped by the user");
        }

        #endregion


        #region Unique names

        //Names only need to be unique within one kind, so each exporter starts a fresh list
        private void ResetUniqueNames()
        {
            _usedNames.Clear();
        }

        /// <summary>
        /// The name unique among those given since ResetUniqueNames ("-2", "-3"... added when
        /// taken). A blank name becomes "(no name)", and is listed in MovedWithNoName.
        /// </summary>
        private string GetUniqueName(string name)
        {
            bool noName = string.IsNullOrWhiteSpace(name);
            if (noName)
                name = "(no name)";
            string unique = util.MaxLength(name, MaxNameLength);
            for (long n = 2; _usedNames.Contains(unique); n++)
                unique = util.UniqueNameBuilder(name, n, MaxNameLength);
            _usedNames.Add(unique);
            if (noName)
                MovedWithNoName.Add(new NoNameItem { Kind = _recordKind, Name = unique });
            _recordName = unique;
            return unique;
        }

        #endregion


        #region Progress and tally

        /// <summary>A record (or file) of this kind is starting: counted for the window and the tally.</summary>
        private void RecordStarting(ProgressForm progress, string kind)
        {
            ProgressForm.CurrentKind = kind;
            ProgressForm.Counts.AddOrUpdate(kind, 1, (k, c) => c + 1);
            int count;
            if (!_tally.TryGetValue(kind, out count))
                _tallyKinds.Add(kind);
            _tally[kind] = count + 1;

            _recordKind = kind;
            _recordName = null;
            _recordV7Id = Guid.Empty;
            _recordNoNameMark = MovedWithNoName.Count;
        }

        /// <summary>Rows of [kind, checked, not moved], for the support file.</summary>
        public IEnumerable<string[]> TallySummary()
        {
            var kinds = _tallyKinds.Concat(NotMoved.Select(n => n.Kind).Where(k => !_tally.ContainsKey(k)).Distinct());
            foreach (var kind in kinds.ToList())
            {
                int count;
                _tally.TryGetValue(kind, out count);
                yield return new[] { kind, count.ToString("N0"), NotMoved.Count(n => n.Kind == kind).ToString("N0") };
            }
        }

        //The stand-in name of a record that wasn't moved after all is no longer listed
        private void ForgetNoNameSinceStart()
        {
            if (MovedWithNoName.Count > _recordNoNameMark)
                MovedWithNoName.RemoveRange(_recordNoNameMark, MovedWithNoName.Count - _recordNoNameMark);
        }

        #endregion


        #region Tags

        private void AddImportTag(List<string> tags)
        {
            tags.Add(ImportTag);
        }

        /// <summary>A region or part category becomes a tag of its name.</summary>
        private void TagFromv7Guid(Guid id, List<string> tags)
        {
            if (id == Guid.Empty)
                return;
            string name;
            if (TagNames().TryGetValue(id, out name))
            {
                string tag = util.NormalizeTag(name);
                if (!string.IsNullOrEmpty(tag))
                    tags.Add(tag);
            }
        }

        //Region and part category names by id, read from v7 once
        private Dictionary<Guid, string> TagNames()
        {
            if (_tagNames == null)
            {
                _tagNames = new Dictionary<Guid, string>();
                foreach (RegionList.RegionListInfo r in RegionList.GetList(string.Empty))
                    _tagNames[r.LT_Region_Label_Name.Value] = r.LT_Region_Label_Name.Display;
                foreach (PartCategoryPickList.PartCategoryPickListInfo c in PartCategoryPickList.GetList())
                    _tagNames[c.ID] = c.Name;
            }
            return _tagNames;
        }

        private void SetTags(JObject record, List<string> tags)
        {
            var clean = util.NormalizeTags(tags) ?? new List<string>();
            record["tags"] = new JArray(clean.Where(t => !string.IsNullOrEmpty(t)).ToArray());
        }

        #endregion


        #region v7 to v8 id map

        private void Addv7v8IdMap(Guid v7Id, long v8Id)
        {
            _idMap[v7Id] = v8Id;
        }

        /// <summary>True (and logged) when this v7 record was already moved.</summary>
        private bool IsDuplicatev7v8IdMapItem(Guid v7Id, string name, ProgressForm progress)
        {
            _recordV7Id = v7Id;
            if (!_idMap.ContainsKey(v7Id))
                return false;
            progress.Append("Skipped a duplicate of an already moved record: " + _recordKind + " " + name + " (" + v7Id + ")");
            ForgetNoNameSinceStart();
            return true;
        }

        /// <summary>
        /// The v8 id mapped to a v7 id. With mustExist and createIfMissing, a missing one is made:
        /// a blank inactive rate of the kind asked (rateKind 1 service, 0 travel), mapped so it is
        /// made once.
        /// </summary>
        private async Task<long?> Getv7v8IdMap(Guid v7Id, RootObjectTypes type, bool mustExist, bool createIfMissing, int rateKind)
        {
            long v8Id;
            if (_idMap.TryGetValue(v7Id, out v8Id))
                return v8Id;
            if (!(mustExist && createIfMissing))
                return null;

            bool service = rateKind == 1;
            dynamic rate = new JObject();
            rate.name = util.UniqueNameBuilder(MissingDataNamePrefix + (service ? " service rate" : " travel rate"), ++_substituteRates, MaxNameLength);
            rate.active = false;
            rate.notes = "Made by AyaNova move where a moved record needs a " + (service ? "service" : "travel") + " rate that AyaNova 7 doesn't have";
            List<string> tags = new List<string>();
            AddImportTag(tags);
            SetTags(rate, tags);
            long id = util.IdFromResponse(await util.PostAsync(service ? "service-rate" : "travel-rate", rate.ToString()));
            if (service)
                ServiceRateMap[v7Id] = id;
            else
                TravelRateMap[v7Id] = id;
            return id;
        }

        /// <summary>The v8 id mapped to a v7 id; null when the id is empty or was not moved.</summary>
        private Task<long?> Getv7v8IdMapNullOk(Guid v7Id, RootObjectTypes type)
        {
            long v8Id;
            if (v7Id != Guid.Empty && _idMap.TryGetValue(v7Id, out v8Id))
                return Task.FromResult<long?>(v8Id);
            return Task.FromResult<long?>(null);
        }

        /// <summary>The moved user, or the SuperUser (id 1) when that user wasn't moved.</summary>
        private Task<long> Getv7v8UserIdAlwaysNoFailSubstituteIfNecessary(Guid v7UserId)
        {
            long v8Id;
            if (v7UserId != Guid.Empty && _idMap.TryGetValue(v7UserId, out v8Id))
                return Task.FromResult(v8Id);
            return Task.FromResult(1L);
        }

        #endregion


        #region Custom fields

        /// <summary>The v7 custom fields of this object, null when none of them is shown.</summary>
        private ObjectCustomFields ObjectHasCustomFieldDataToExport(string ayaType)
        {
            ObjectCustomFields fields = ObjectCustomFields.GetItems(ayaType);
            return fields.Any(f => f.Visible) ? fields : null;
        }

        /// <summary>
        /// Sends AyaNova 8 the custom field form of udfAyaType: each shown v7 field n (0..9)
        /// becomes v8 field c(n+1) with its label. Returns the v7 field numbers sent, for CustomFieldData.
        /// </summary>
        private async Task<List<int>> ExportCustomFieldSchema(ObjectCustomFields fields, string ayaType, string udfAyaType)
        {
            var numbers = new List<int>();
            if (fields == null)
                return numbers;

            var template = new JArray();
            foreach (ObjectCustomField f in fields.Where(x => x.Visible).OrderBy(x => x.FieldNumber))
            {
                numbers.Add(f.FieldNumber);
                dynamic field = new JObject();
                field.fld = CustomFieldKey(f.FieldNumber);
                field.label = f.Label;
                field.type = (int)util.AyaUiFieldDataType.Text;
                template.Add(field);
            }
            //The form is fetched first for its concurrency token
            dynamic form = (await util.GetAsync("form-custom/" + udfAyaType)).ObjectResponse["data"];
            form.formKey = udfAyaType;
            form.template = template.ToString(Formatting.None);
            await util.PutAsync("form-custom/" + udfAyaType, form);
            return numbers;
        }

        //The record's custom field values as AyaNova 8 keeps them: a JSON text {"c1":"value",...}
        private static string CustomFieldData(BizRecord item, List<int> fieldNumbers)
        {
            var data = new JObject();
            foreach (int n in fieldNumbers)
                data[CustomFieldKey(n)] = item.GetCustomFieldValue(n);
            return data.ToString(Formatting.None);
        }

        private static string CustomFieldKey(int v7FieldNumber)
        {
            return "c" + (v7FieldNumber + 1);
        }

        #endregion


        #region Wiki, wiki files and linked documents

        /// <summary>The v7 wiki page as Markdown.</summary>
        private Task<string> GetWikiContent(TypeAndID tid)
        {
            string html = WikiPage.GetItem(tid).Content;
            if (string.IsNullOrWhiteSpace(html))
                return Task.FromResult("");
            return Task.FromResult(new ReverseMarkdown.Converter().Convert(html));
        }

        /// <summary>Queues the files of the object's wiki page, to go to its v8 record (mapped just before).</summary>
        private Task ExportAttachments(TypeAndID tid, ProgressForm progress, util.AyaType type)
        {
            if (WikiPage.HasWiki(tid.ID))
            {
                var files = WikiPage.GetItem(tid).Files;
                foreach (AyaFileInfo f in files)
                {
                    QueueFile(new QueuedFile
                    {
                        Kind = WikiFileKind,
                        AttachToAType = type.ToString(),
                        AttachToObjectId = _idMap[tid.ID],
                        Size = f.Size,
                        V7FileId = f.ID,
                        Name = f.Name,
                        Label = RecordLabel(tid) + ": " + f.Name,
                        SupportLabel = RecordSupportLabel(tid) + ", wiki file " + f.ID + ", " + f.Size.ToString("N0") + " bytes"
                    });
                }
                if (files.Count > 0)
                    progress.SubOp(files.Count + " wiki file(s) queued");
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// The record's linked documents: a file found is queued (with ExportDocFiles), and one not
        /// found gets a note line saying so; a web address or folder becomes a note line (with
        /// ExportDocLinks). Returns the note lines, empty when none.
        /// </summary>
        private Task<string> ExportDocs(TypeAndID tid, AssignedDocs docs, ProgressForm progress, util.AyaType type)
        {
            var notes = new StringBuilder();
            foreach (AssignedDoc doc in docs)
            {
                long size;
                string url = (doc.URL ?? "").Trim();
                string described = string.IsNullOrWhiteSpace(doc.Description) ? url : doc.Description.Trim() + ": " + url;
                switch (ClassifyDoc(url, out size))
                {
                    case DocLinkKind.File:
                        if (ExportDocFiles)
                        {
                            QueueFile(new QueuedFile
                            {
                                Kind = LinkedDocumentKind,
                                AttachToAType = type.ToString(),
                                AttachToObjectId = _idMap[tid.ID],
                                Size = size,
                                Path = url,
                                Name = System.IO.Path.GetFileName(url),
                                Label = RecordLabel(tid) + ": " + url,
                                SupportLabel = RecordSupportLabel(tid) + ", linked document " + doc.ID + ", " + size.ToString("N0") + " bytes"
                            });
                            progress.SubOp("Linked document queued");
                        }
                        break;
                    case DocLinkKind.Missing:
                        if (ExportDocFiles)
                            AddNoteLine(notes, "Linked file not found when moved to AyaNova 8: " + described);
                        break;
                    case DocLinkKind.Web:
                        if (ExportDocLinks)
                            AddNoteLine(notes, "Web link: " + described);
                        break;
                    case DocLinkKind.Folder:
                        if (ExportDocLinks)
                            AddNoteLine(notes, "Folder link: " + described);
                        break;
                }
            }
            return Task.FromResult(notes.ToString());
        }

        static void AddNoteLine(StringBuilder notes, string line)
        {
            if (notes.Length > 0)
                notes.Append("\n");
            notes.Append(line);
        }

        private void QueueFile(QueuedFile file)
        {
            file.N = FileQueue.Count + 1;
            FileQueue.Add(file);
        }

        //Names the record a wiki file or document belongs to
        private string RecordLabel(TypeAndID tid)
        {
            string name;
            switch (tid.RootObjectType)
            {
                case RootObjectTypes.Global:
                    return "Global wiki";
                case RootObjectTypes.Region:
                    return "Wiki of region \"" + (TagNames().TryGetValue(tid.ID, out name) ? name : tid.ID.ToString()) + "\"";
                default:
                    return _recordKind + " \"" + _recordName + "\"";
            }
        }

        private string RecordSupportLabel(TypeAndID tid)
        {
            switch (tid.RootObjectType)
            {
                case RootObjectTypes.Global:
                    return "Global wiki";
                case RootObjectTypes.Region:
                    return "Region wiki " + tid.ID;
                default:
                    return _recordKind + " " + tid.ID;
            }
        }

        #endregion


        #region Records not moved

        /// <summary>A failure that is this one record's problem: the export goes on with the next.</summary>
        private static bool IsRecordProblem(Exception ex)
        {
            return ex is ApiRejectedException || ex is RecordUncertainException;
        }

        /// <summary>Lists the record being moved as not moved, with what to do about it.</summary>
        private void RecordNotMoved(ProgressForm progress, string kind, Exception ex)
        {
            var item = new NotMovedItem { Kind = kind, Reason = SafeReason(ex) };
            var rejected = ex as ApiRejectedException;
            if (rejected != null)
            {
                JObject error = ServerError(rejected.ServerAnswer);
                string target = error == null ? null : (string)error["target"];
                string message = error == null ? null : (string)error["message"];
                if (!string.IsNullOrWhiteSpace(target))
                {
                    item.Problem = "AyaNova 8 refused its " + target;
                    item.Advice = "Check its " + target + " in AyaNova 7" + (string.IsNullOrWhiteSpace(message) ? "." : " (AyaNova 8 said: " + message.Trim() + ").");
                }
                else
                    item.Problem = "AyaNova 8 refused it";
            }
            else
                item.Problem = "No answer from AyaNova 8 in time (it may have been made all the same)";

            string who = _recordName != null ? " \"" + _recordName + "\"" : "";
            string id = _recordV7Id != Guid.Empty ? " " + _recordV7Id : " #" + (_tally.ContainsKey(kind) ? _tally[kind] : 0);
            item.Label = kind + (who.Length > 0 ? who : " (AyaNova 7 id" + id + ")");
            item.SupportLabel = kind + id;
            NotMoved.Add(item);
            ForgetNoNameSinceStart();
            progress.Append("Not moved: " + item.Label + ": " + ex.Message);
        }

        /// <summary>Carries over what earlier files passes of this queue didn't move.</summary>
        public void AddEarlierNotMoved(List<NotMovedItem> earlier)
        {
            if (earlier != null)
                NotMoved.AddRange(earlier);
        }

        /// <summary>
        /// Why something failed, in words with no names or record contents: what happened, the
        /// HTTP status and the server's error code (such as E2004) and field.
        /// </summary>
        public static string SafeReason(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is MoveStoppedException)
                    return "stopped by the user.";
                var rejected = e as ApiRejectedException;
                if (rejected != null)
                {
                    JObject error = ServerError(rejected.ServerAnswer);
                    string target = error == null ? null : (string)error["target"];
                    return "AyaNova 8 refused the request" + Codes(rejected.StatusCode, ServerCode(rejected.ServerAnswer), string.IsNullOrWhiteSpace(target) ? null : "field " + target) + ".";
                }
                if (e is ApiFailedException)
                {
                    string said = ServerPart(e.Message);
                    Match status = Regex.Match(said, @"code: (\d{3})");
                    if (!status.Success)
                        return "AyaNova 8 couldn't be reached.";
                    int code = int.Parse(status.Groups[1].Value);
                    return (code == 401 || code == 403 ? "AyaNova 8 refused access" : "AyaNova 8 was busy or not available")
                        + Codes(code, ServerCode(said), null) + ".";
                }
                if (e is RecordUncertainException)
                    return "no answer from AyaNova 8 within " + util.HTTPCLIENT_TIMEOUT_SECONDS + " seconds.";
                if (e is System.Threading.Tasks.TaskCanceledException)
                    return "no answer from AyaNova 8 in time.";
            }
            if (ex == null)
                return "";
            var types = new List<string>();
            for (Exception e = ex; e != null; e = e.InnerException)
                types.Add(e.GetType().Name);
            return "an unexpected error in AyaNova move (" + string.Join(", ", types) + ").";
        }

        static string Codes(int status, string serverCode, string more)
        {
            var parts = new List<string> { "HTTP " + status };
            if (serverCode != null)
                parts.Add(serverCode);
            if (more != null)
                parts.Add(more);
            return " (" + string.Join(", ", parts) + ")";
        }

        //The server's error code, such as E2200, when it gave one
        static string ServerCode(string text)
        {
            Match m = Regex.Match(text ?? "", @"\bE\d{4}\b");
            return m.Success ? m.Value : null;
        }

        //The part of an API error message before the object that was sent, which holds record contents
        static string ServerPart(string message)
        {
            message = message ?? "";
            int sent = message.IndexOf("OBJECT:", StringComparison.Ordinal);
            return sent < 0 ? message : message.Substring(0, sent);
        }

        //The error object of the server's answer, null when it has none
        static JObject ServerError(string answer)
        {
            if (string.IsNullOrWhiteSpace(answer))
                return null;
            try
            {
                return JObject.Parse(answer)["error"] as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        #endregion
    }
}
