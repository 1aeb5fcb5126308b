/*
 * Turns the bytes of a saved XtraReports layout into plain lists and fields: what data it reads,
 * its bindings and summaries, scripts, pictures, bands, printed controls and page settings, plus a
 * shorter copy for reading. Parse decodes the bytes and picks ParseCode when the text declares a
 * class deriving from XtraReport, or ParseSoap when it holds a SOAP envelope. Each of these
 * gathers, by regular expressions or by walking the XML, a map of object names to types,
 * parent-child pairs and a Part per control. It hands them to BuildBands and then BuildPrints, in
 * that order, because BuildBands fills Bands and _parentOf, which BuildPrints and BandOf read.
 * Pictures are cut out of resource or base64 bytes by FindImage, and Parse finally collects the
 * column names the scripts read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace AyaNovaMove
{
    /// <summary>
    /// Reads a saved DevExpress XtraReports layout, either the C# code of the designer's SaveLayout or the older SOAP XML:
    /// what the report asks for (data members, bindings, summaries), its scripts and pictures, its bands and the controls
    /// it prints with their positions, its page settings, and a shorter copy of the layout for reading.
    /// </summary>
    internal class V7Layout
    {
        /// <summary>
        /// Set by ParseCode or ParseSoap to a fixed description of the format; stays null when
        /// Parse recognises neither format.
        /// </summary>
        public string Format;              // which of the two formats the layout is in
        /// <summary>
        /// Built from the assembly name found in the text; stays null when no matching assembly
        /// name is there.
        /// </summary>
        public string DevExpress;          // e.g. "XtraReports 19.2 (19.2.9.0)" if the file says
        /// <summary>
        /// Left null when the layout names CSharp or names no language at all, so a value here
        /// always means some other language.
        /// </summary>
        public string ScriptLanguage;      // set when the scripts aren't in C#

        /// <summary>
        /// Only the C# code format fills this, from a ScriptReferencesString assignment, trimmed.
        /// </summary>
        public string ScriptReferences;    // the references line the scripts come with

        /// <summary>
        /// Stays null when the format isn't recognised or the SOAP text fails to load as XML, since
        /// ParseSoap returns before trimming.
        /// </summary>
        public string Trimmed;             // the shorter copy of the layout
        /// <summary>
        /// "layout.cs" for the code format, "layout.xml" for SOAP.
        /// </summary>
        public string TrimmedFileName;
        public string TrimmedDescription;

        /// <summary>
        /// True only when the layout sets it explicitly; a missing setting reads as portrait.
        /// </summary>
        public bool Landscape;
        public string PaperKind;
        /// <summary>
        /// Null when the layout gives no readable width or height; the values are in whatever unit
        /// the layout uses, with no conversion.
        /// </summary>
        public double? PageWidth;
        public double? PageHeight;
        /// <summary>
        /// Four values, each 0 when unreadable; null when the layout sets no margins.
        /// </summary>
        public double[] Margins;
        public string ReportUnit;

        private const string Literal = @"""((?:[^""\\\r\n]|\\.)*)""";

        /// <summary>
        /// Script code as found, unescaped; the name tells which object and event it belongs to.
        /// </summary>
        public class Script { public string Name, Code; }                 // name: "ScriptsSource", "Owner.ScriptsSource" or "Owner.OnEvent"
        /// <summary>
        /// Extension includes the dot, e.g. ".png"; FindImage leaves Name unset and the caller
        /// fills it.
        /// </summary>
        public class Image  { public string Name, Extension; public byte[] Bytes; }

        /// <summary>
        /// Parent is the nearest band above this one in the tree, null for top-level bands;
        /// PageBreak is null when "None" or unset; Level is set only for bands whose type starts
        /// with "Group", defaulting to "0".
        /// </summary>
        public class Band
        {
            public string Name, Type, Parent, PageBreak, GroupFields, Level;
            public bool Hidden;
        }

        /// <summary>
        /// Left and Top are relative to the band, summed through any containers between the control
        /// and its band; Hidden is the control's own Visible = false, not its band's.
        /// </summary>
        public class Printed
        {
            public string Control, Type, Band;
            public double Left, Top, Width, Height;
            public string Text, PageInfo, PageInfoFormat;
            public bool Hidden, InScript;
        }

        /// <summary>
        /// Raw values read for one object before placement; any number is null when the layout
        /// doesn't give it, which BuildPrints treats as 0 or as a share of the parent.
        /// </summary>
        private class Part
        {
            public double? X, Y, W, H, Weight;
            public string Text, PageInfo, Format;
            public bool Hidden;
        }

        /// <summary>
        /// In the code format the report's own data member is listed under "(the report)"; in SOAP
        /// the owner is the name of the element's parent object, or "" if it has none.
        /// </summary>
        public List<string[]> DataMembers = new List<string[]>();  // (which object, the data member it shows)
        /// <summary>
        /// Format is "" when the binding has none; a SOAP binding with no property name is given
        /// "Text".
        /// </summary>
        public List<string[]> Bindings = new List<string[]>();     // (object, property, data member, format)
        public List<string[]> Summaries = new List<string[]>();    // (object, function, running, format)
        public List<Script> Scripts = new List<Script>();          // the scripts with code
        /// <summary>
        /// Filled only from the code format, when a script property holds a single identifier
        /// rather than code.
        /// </summary>
        public List<string[]> Handlers = new List<string[]>();     // (object.event, the method it names) where the script is only a method name
        public List<Image> Images = new List<Image>();             // the pictures in the layout
        /// <summary>
        /// Filled by Parse after the format parser has run, so it covers every script in Scripts;
        /// the set drops duplicates and sorts ordinally.
        /// </summary>
        public SortedSet<string> ColumnReads = new SortedSet<string>(StringComparer.Ordinal);  // columns any script reads with GetCurrentColumnValue("...")
        public List<string> Notes = new List<string>();            // what couldn't be read or written out
        /// <summary>
        /// In the order BuildBands finds them: depth-first through the tree, then bands the tree
        /// doesn't reach.
        /// </summary>
        public List<Band> Bands = new List<Band>();
        /// <summary>
        /// One entry per printed control, built by BuildPrints; a control without a band is never
        /// listed.
        /// </summary>
        public List<Printed> Prints = new List<Printed>();

        /// <summary>
        /// Child name to parent name. If a child appears under two parents, the first pair wins.
        /// BuildBands fills it; BuildPrints and BandOf read it, so BuildBands must run first.
        /// </summary>
        private readonly Dictionary<string, string> _parentOf = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Needs Bands and _parentOf already filled by BuildBands. The holds pairs are the
        /// parent-child pairs in the order the layout lists them, which decides both which controls
        /// are seen first and how table cells and rows stack.
        /// </summary>
        private void BuildPrints(Dictionary<string, string> types, List<KeyValuePair<string, string>> holds, Dictionary<string, Part> parts)
        {
            // where each printed control is: its band and its position in that band
            HashSet<string> bands = new HashSet<string>(Bands.Select(b => b.Name), StringComparer.Ordinal);
            // Each control's rectangle is computed once; siblings in a row reuse their parent's
            // result.
            Dictionary<string, double[]> memo = new Dictionary<string, double[]>(StringComparer.Ordinal);
            // An object the parser gave no values for gets an empty Part, so every number reads as
            // missing.
            Func<string, Part> part = n => parts.TryGetValue(n, out Part p) ? p : new Part();
            Func<string, string> typeOf = n => types.TryGetValue(n, out string t) ? t : "";
            Func<string, int, double[]> rect = null;
            // Returns {left, top, width, height} relative to the band. A control with no parent,
            // or whose parent is a band, keeps its own values; anything deeper is placed relative
            // to its parent's result. The depth limit of 50 ends the recursion if the parent links
            // loop.
            rect = (n, depth) =>
            {
                if (memo.TryGetValue(n, out double[] done)) return done;
                Part p = part(n);
                string outer;
                if (!_parentOf.TryGetValue(n, out outer) || bands.Contains(outer) || depth > 50)
                    done = new[] { p.X ?? 0, p.Y ?? 0, p.W ?? 0, p.H ?? 0 };
                else
                {
                    double[] o = rect(outer, depth + 1);
                    string t = typeOf(n);
                    // Rows of a table stack top to bottom; cells with no X of their own sit side
                    // by side in their row. A cell that does give an X is placed like any other
                    // control below.
                    if (t == "XRTableRow" || (t == "XRTableCell" && !p.X.HasValue))
                    {
                        // a row's width is its table's, a cell's width is its share of its row (a missing weight counts as 1);
                        // a cell's height is its row's
                        bool row = t == "XRTableRow";
                        // The siblings in layout order, including n itself; their order decides
                        // what counts as "before".
                        List<string> shares = holds.Where(h => h.Key == outer).Select(h => h.Value).ToList();
                        // When the weights add up to zero or less (e.g. two cells with weight 0),
                        // every sibling counts as 1, so the division below never divides by zero.
                        bool even = shares.Sum(s => part(s).Weight ?? 1) <= 0;
                        Func<string, double> weight = s => even ? 1 : (part(s).Weight ?? 1);
                        double total = o[row ? 3 : 2], weights = shares.Sum(weight);
                        // A given height (rows) or width (cells) wins; otherwise the parent's size
                        // is shared by weight. Example: row width 300, cells weights 1 and 2, no
                        // widths: sizes 100 and 200, and the second cell's left is the row's left
                        // plus 100.
                        Func<string, double> size = s => (row ? part(s).H : part(s).W) ?? total * weight(s) / weights;
                        // The summed sizes of the siblings ahead of n give its offset within the
                        // parent.
                        double before = shares.TakeWhile(s => s != n).Sum(size);
                        done = row
                            ? new[] { o[0], o[1] + before, o[2], size(n) }
                            : new[] { o[0] + before, o[1], size(n), o[3] };
                    }
                    else
                        // placed inside its parent; a cell without a height takes its row's
                        done = new[] { o[0] + (p.X ?? 0), o[1] + (p.Y ?? 0), p.W ?? 0, p.H ?? (t == "XRTableCell" ? o[3] : 0) };
                }
                // Stored also for controls placed directly in a band, so later lookups through
                // them are cheap.
                memo[n] = done;
                return done;
            };

            // the bands that are not visible
            foreach (Band b in Bands) b.Hidden = part(b.Name).Hidden;

            // the controls to show: bound, with a text, named in a script, or a page info, picture or check box
            string code = string.Join("\n", Scripts.Select(s => s.Code));
            // Controls that have at least one binding, by owner name.
            HashSet<string> bound = new HashSet<string>(Bindings.Select(b => b[0]), StringComparer.Ordinal);
            // Guards against a control listed under more than one parent being printed twice; the
            // first pair in holds wins.
            HashSet<string> printed = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> h in holds)
            {
                string name = h.Value;
                string t = typeOf(name);
                // Only types starting with "XR" count, and containers, lines, shapes and styles
                // are skipped because they show nothing of their own.
                if (!t.StartsWith("XR", StringComparison.Ordinal) || t == "XRTable" || t == "XRTableRow" || t == "XRPanel" || t == "XRLine"
                    || t == "XRShape" || t == "XRControlStyle" || !printed.Add(name)) continue;
                Part p = part(name);
                // Matches whole words only: "label1" is not found inside "label10".
                bool inScript = code.Length > 0 && Regex.IsMatch(code, @"\b" + Regex.Escape(name) + @"\b");
                bool show = (bound.Contains(name) || !string.IsNullOrEmpty(p.Text) || inScript || t == "XRPageInfo" || t == "XRPictureBox" || t == "XRCheckBox");
                // A control with no band above it, such as one held only by the report, gets null
                // here and is left out.
                string band = BandOf(name);
                if (!show || band == null) continue;
                double[] r = rect(name, 0);
                Prints.Add(new Printed
                {
                    Control = name, Type = t, Band = band, Left = r[0], Top = r[1], Width = r[2], Height = r[3],
                    Text = string.IsNullOrEmpty(p.Text) ? null : p.Text,
                    PageInfo = t == "XRPageInfo" ? (string.IsNullOrEmpty(p.PageInfo) ? "NumberOfTotal" : p.PageInfo) : null,
                    PageInfoFormat = t == "XRPageInfo" && !string.IsNullOrEmpty(p.Format) ? p.Format : null,
                    Hidden = p.Hidden, InScript = inScript,
                });
            }
        }

        // reads a number from the layout: "37.6F", "96", "-0.25F"; anything that isn't a number comes back null
        private static double? Number(string s)
        {
            // Trailing type suffixes are stripped and the invariant culture is used, so "37.6F"
            // gives 37.6 whatever the machine's culture; null or text like "abc" gives null.
            return double.TryParse((s ?? "").Trim().TrimEnd('F', 'f', 'D', 'd', 'M', 'm'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double n) ? (double?)n : null;
        }

        /// <summary>
        /// Returns the first ancestor that is a band, or null when the walk reaches an object with
        /// no parent or takes 100 steps. For a band itself it returns the band above it, if any.
        /// </summary>
        public string BandOf(string control)   // which band a control is shown in, by walking up the parents
        {
            // Rebuilt on each call from Bands, so it reflects whatever BuildBands added.
            HashSet<string> names = new HashSet<string>(Bands.Select(b => b.Name), StringComparer.Ordinal);
            string at = control;
            for (int guard = 0; at != null && guard < 100; guard++)
            {
                if (!_parentOf.TryGetValue(at, out string parent)) return null;    // reached the top
                if (names.Contains(parent)) return parent;
                at = parent;
            }
            return null;
        }

        /// <summary>
        /// Turns the type map and parent-child pairs into Band records and the _parentOf map.
        /// pageBreaks, groupFields and levels are keyed by band name; a band missing from them just
        /// gets the default.
        /// </summary>
        private void BuildBands(Dictionary<string, string> types, List<KeyValuePair<string, string>> parentChild,
            Dictionary<string, string> pageBreaks, Dictionary<string, string> groupFields, Dictionary<string, string> levels)
        {
            // Keeps the first parent when a child appears under more than one, so every later walk
            // up the tree is unambiguous.
            foreach (KeyValuePair<string, string> pair in parentChild)
                if (!_parentOf.ContainsKey(pair.Value)) _parentOf[pair.Value] = pair.Key;

            // the bands in the order the tree holds them, then any band the tree doesn't reach
            Func<string, bool> isBand = n => types.TryGetValue(n, out string t) && t.EndsWith("Band", StringComparison.Ordinal);
            List<string> order = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            Action<string> visit = null;
            // Depth-first, children in layout order; seen stops both repeats and cycles.
            visit = n =>
            {
                foreach (KeyValuePair<string, string> c in parentChild.Where(x => x.Key == n))
                    if (seen.Add(c.Value))
                    {
                        if (isBand(c.Value)) order.Add(c.Value);
                        visit(c.Value);
                    }
            };
            // Roots are parents that are nobody's child, such as "(the report)" in the code
            // format.
            foreach (string root in parentChild.Select(x => x.Key).Distinct().Where(k => !_parentOf.ContainsKey(k)).ToList()) visit(root);
            // Bands that are declared but never added to the tree are appended at the end, in the
            // type map's order.
            foreach (string leftover in types.Keys.Where(isBand))
                if (seen.Add(leftover)) order.Add(leftover);

            foreach (string band in order)
            {
                string up = band, detail = null;
                // the nearest band above this one
                for (int d = 0; d < 100 && _parentOf.TryGetValue(up, out up); d++)
                    if (isBand(up)) { detail = up; break; }
                pageBreaks.TryGetValue(band, out string pageBreak);
                groupFields.TryGetValue(band, out string group);
                levels.TryGetValue(band, out string level);
                Bands.Add(new Band
                {
                    Name = band, Type = types[band], Parent = detail,
                    PageBreak = string.IsNullOrEmpty(pageBreak) || pageBreak == "None" ? null : pageBreak,
                    GroupFields = string.IsNullOrEmpty(group) ? null : group,
                    Level = types[band].StartsWith("Group", StringComparison.Ordinal) ? (string.IsNullOrEmpty(level) ? "0" : level) : null
                });
            }
        }

        /// <summary>
        /// Never reports an unknown format by throwing: it adds a note and returns an object with
        /// empty lists.
        /// </summary>
        public static V7Layout Parse(byte[] content)
        {
            V7Layout lay = new V7Layout();
            string text = Decode(content);

            // The code format is tried first; a text that matches neither test only gets a note.
            if (Regex.IsMatch(text, @"\bclass \w+ : DevExpress\.XtraReports\.UI\.XtraReport\b"))
                lay.ParseCode(text);
            else if (text.Contains("<SOAP-ENV:Envelope"))
                lay.ParseSoap(text);
            else
                lay.Notes.Add("The layout isn't in a format AyaNova move knows (C# code or SOAP XML): see layout-original.txt.");

            // Example: GetCurrentColumnValue("Total") in any script adds "Total"; the name is
            // taken as written, without unescaping.
            foreach (Script s in lay.Scripts)                      // GetCurrentColumnValue("ColumnName") - which columns the scripts read
                foreach (Match m in Regex.Matches(s.Code, @"GetCurrentColumnValue\(\s*""([^""]+)""\s*\)"))
                    lay.ColumnReads.Add(m.Groups[1].Value);

            return lay;
        }

        /// <summary>
        /// Strict UTF-8 (throwOnInvalidBytes) throws on any invalid byte sequence, which switches
        /// the whole text to code page 1252.
        /// </summary>
        private static string Decode(byte[] content)
        {
            // text that isn't valid UTF-8 is read as Windows-1252
            string text;
            try { text = new UTF8Encoding(false, true).GetString(content); }
            catch (DecoderFallbackException) { text = Encoding.GetEncoding(1252).GetString(content); }
            // A leading byte order mark is kept by GetString, so it is trimmed here; trailing NUL
            // padding is dropped too.
            return text.TrimStart('\uFEFF').TrimEnd('\0');
        }

        // ---- C# code (DevExpress SaveLayout) ----

        private void ParseCode(string text)
        {
            Format = "C# code (DevExpress SaveLayout)";

            // which DevExpress the layout was designed with
            Match v = Regex.Match(text, @"<AssemblyFullName>DevExpress\.XtraReports\.v([\d.]+), Version=([\d.]+)");
            if (v.Success) DevExpress = "XtraReports " + v.Groups[1].Value + " (" + v.Groups[2].Value + ")";

            // Resource name to string value, filled by ReadResources and used below for scripts
            // and texts stored as resources.
            Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);

            // the resource block: the scripts and the pictures, as a base64 string (one literal, or several joined).
            // It's taken out of the shorter copy; the scripts and pictures are written out separately.
            string instead = text;
            // Only the first such assignment is handled.
            int marker = text.IndexOf("string resourceString = ", StringComparison.Ordinal);
            bool hasResources = false;
            if (marker >= 0)
            {
                int start = marker + "string resourceString = ".Length, end;
                // end comes back just after the last literal, so everything from there on, such as
                // the closing semicolon, is kept.
                string base64 = ReadLiterals(text, start, out end);
                if (base64 != null)
                {
                    try
                    {
                        ReadResources(Convert.FromBase64String(base64), strings);
                        // Built only after the resources were read; if reading throws, instead
                        // stays the full text and hasResources stays false.
                        instead = text.Substring(0, start) + "\"\" /* AyaNova move: the resource block is taken out here; its scripts are in scripts\\, its pictures in images\\ */" + text.Substring(end);
                        hasResources = true;
                    }
                    catch (Exception ex) { Notes.Add("The layout's resource block couldn't be read (" + ex.Message + "): its long scripts and pictures are only in layout-original.txt."); }
                }
            }

            // the typed DataSet saved with the layout: the first namespace after XtraReportSerialization, cut off with all that follows it
            bool saveSchemaTakenOut = false;
            // Only the first XtraReportSerialization namespace matters; the first other namespace
            // that starts after it is cut off together with everything that follows.
            Match schemaAt = Regex.Match(instead, @"^namespace XtraReportSerialization \{", RegexOptions.Multiline);
            foreach (Match nsMatch in Regex.Matches(instead, @"^namespace ([\w.]+) \{", RegexOptions.Multiline))
                if (schemaAt.Success && nsMatch.Index > schemaAt.Index && nsMatch.Groups[1].Value != "XtraReportSerialization")
                {
                    instead = instead.Substring(0, nsMatch.Index) + "// AyaNova move: the typed DataSet class saved with this layout (namespace " + nsMatch.Groups[1].Value + ") is taken out here:\r\n// it is the data source's columns as they were when the layout was saved. The current list is in fields.txt.\r\n";
                    saveSchemaTakenOut = true;
                    break;
                }

            Trimmed = instead;
            TrimmedFileName = "layout.cs";
            // The description names exactly what was cut, in one of four forms.
            TrimmedDescription = (saveSchemaTakenOut || hasResources)
                ? "the same layout, shorter to read: " + (saveSchemaTakenOut && hasResources ? "the data set class saved with it and the resource block (scripts and pictures) are"
                    : saveSchemaTakenOut ? "the data set class saved with it is" : "the resource block (scripts and pictures) is") + " taken out."
                : "the same layout (nothing to take out).";

            // A long text in the layout is written as literals joined with "+" - joined back together here for reading the lines below;
            // the shorter copy above keeps them as they are.
            string code = Regex.Replace(instead, "\"\\s*\\+\\s*\"", "");

            // which object each data source is shown for: this.X.DataMember = "..."; (this.DataMember = "..." is the whole report's)
            foreach (Match m in Regex.Matches(code, @"this\.(?:(\w+)\.)?DataMember = ""((?:[^""\\\r\n]|\\.)*)"";"))
                DataMembers.Add(new[] { m.Groups[1].Success ? m.Groups[1].Value : "(the report)", Unescape(m.Groups[2].Value) });

            // Data bindings, out of each object's DataBindings.Add(new DevExpress.XtraReports.UI.XRBinding("Text", null, "Table.Column")).
            List<Match> adds = Regex.Matches(code, @"this\.(\w+)\.DataBindings\.Add").Cast<Match>().ToList();
            // Groups: property name, data member, and an optional format string; the middle
            // argument (the data source) is skipped as long as it holds no comma or parenthesis.
            foreach (Match b in Regex.Matches(code, @"new DevExpress\.XtraReports\.UI\.XRBinding\(\s*""((?:[^""\\\r\n]|\\.)*)"",\s*[^,()]+,\s*""((?:[^""\\\r\n]|\\.)*)""(?:,\s*""((?:[^""\\\r\n]|\\.)*)"")?\s*\)"))
            {
                // Example: "this.label1.DataBindings.Add(new ...XRBinding("Text", null,
                // "Orders.Total"))" gives label1; a binding with no Add before it gets "".
                Match owner = adds.LastOrDefault(o => o.Index < b.Index);
                Bindings.Add(new[] { owner == null ? "" : owner.Groups[1].Value, Unescape(b.Groups[1].Value), Unescape(b.Groups[2].Value), b.Groups[3].Success ? Unescape(b.Groups[3].Value) : "" });
            }

            // Summaries: the XRSummary objects' settings, and the objects they are given to
            HashSet<string> summarised = new HashSet<string>(Regex.Matches(code, @"\b(\w+) = new DevExpress\.XtraReports\.UI\.XRSummary\(\)").Cast<Match>().Select(m => m.Groups[1].Value), StringComparer.Ordinal);
            Dictionary<string, Dictionary<string, string>> summaryProps = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // Takes assignments to Func, Running and FormatString, with or without "this.", and
            // keeps those made on a summary object.
            foreach (Match p in Regex.Matches(code, @"\b(?:this\.)?(\w+)\.(Func|Running|FormatString) = ([^;\r\n]+);"))
                if (summarised.Contains(p.Groups[1].Value))
                {
                    if (!summaryProps.TryGetValue(p.Groups[1].Value, out var props)) summaryProps[p.Groups[1].Value] = props = new Dictionary<string, string>();
                    string raw = p.Groups[3].Value.Trim();
                    Match str = Regex.Match(raw, @"^""((?:[^""\\\r\n]|\\.)*)""$");   // a string literal; anything else is kept by its last name part
                    // Example: "DevExpress.XtraReports.UI.SummaryFunc.Avg" is kept as "Avg"; a
                    // string literal is unescaped.
                    props[p.Groups[2].Value] = str.Success ? Unescape(str.Groups[1].Value) : raw.Substring(raw.LastIndexOf('.') + 1);
                }
            // Each control that is given a known summary yields one entry; settings never assigned
            // default to "Sum", "None" and "".
            foreach (Match s in Regex.Matches(code, @"this\.(\w+)\.Summary = (?:this\.)?(\w+);"))
                if (summarised.Contains(s.Groups[2].Value))
                {
                    var props = summaryProps.TryGetValue(s.Groups[2].Value, out var p) ? p : new Dictionary<string, string>();
                    Summaries.Add(new[] { s.Groups[1].Value, Get(props, "Func", "Sum"), Get(props, "Running", "None"), Get(props, "FormatString", "") });
                }

            // The bands and the controls: each is declared as a field of its type (private XRLabel label1;)
            Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only fields declared with the fully qualified XtraReports UI type are read; the last
            // declaration of a name wins.
            foreach (Match d in Regex.Matches(code, @"^\s*(?:private|public|protected|internal)\s+DevExpress\.XtraReports\.UI\.(\w+)\s+(\w+);", RegexOptions.Multiline))
                types[d.Groups[2].Value] = d.Groups[1].Value;
            // A pseudo-name, so AddRange calls on the report itself have a parent with a type.
            types["(the report)"] = "XtraReport";

            // the hierarchy: this.XRTableRow1.Cells.AddRange(new DevExpress.XtraReports.UI.XRTableCell[] { this.xrTableCell1, ... })
            List<KeyValuePair<string, string>> parentChild = new List<KeyValuePair<string, string>>();
            // Children are listed in the order the array holds them, which BuildPrints relies on
            // for row and cell placement; an AddRange with no object before it belongs to "(the
            // report)".
            foreach (Match row in Regex.Matches(code, @"this\.(?:(\w+)\.)?(?:Controls|Bands|Cells|Rows)\.AddRange\(new [\w.]+\[\]\s*\{([^}]*)\}\)"))
                foreach (Match kid in Regex.Matches(row.Groups[2].Value, @"this\.(\w+)"))
                    parentChild.Add(new KeyValuePair<string, string>(row.Groups[1].Success ? row.Groups[1].Value : "(the report)", kid.Groups[1].Value));

            // each band's page break, group fields and level
            Dictionary<string, string> pageBreaks = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only band-level PageBreak enum values are kept, by object name.
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.PageBreak = DevExpress\.XtraReports\.UI\.PageBreak\.(\w+);"))
                pageBreaks[m.Groups[1].Value] = m.Groups[2].Value;
            Dictionary<string, string> groupFields = new Dictionary<string, string>(StringComparer.Ordinal);
            // Singleline lets the array span lines. Example: GroupField("Client",
            // XRColumnSortOrder.Descending) reads "Client (descending)"; several fields are joined
            // with ", ".
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.GroupFields\.AddRange\(new [\w.]+\[\]\s*\{(.*?)\}\)", RegexOptions.Singleline))
                groupFields[m.Groups[1].Value] = string.Join(", ", Regex.Matches(m.Groups[2].Value, @"new DevExpress\.XtraReports\.UI\.GroupField\(\s*""((?:[^""\\\r\n]|\\.)*)""(?:\s*,\s*DevExpress\.XtraReports\.UI\.XRColumnSortOrder\.(\w+))?\s*\)")
                    .Cast<Match>().Select(f => Unescape(f.Groups[1].Value) + (f.Groups[2].Success ? " (" + f.Groups[2].Value.ToLowerInvariant() + ")" : "")));
            Dictionary<string, string> levels = new Dictionary<string, string>(StringComparer.Ordinal);
            // The level is kept as the digits written, not parsed.
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.Level = (\d+);"))
                levels[m.Groups[1].Value] = m.Groups[2].Value;
            BuildBands(types, parentChild, pageBreaks, groupFields, levels);

            // scripts: this.XRTableCell3.Scripts.OnGetValue = resources.GetString("XRTableCell3.Scripts.OnGetValue"); and this.ScriptsSource = resources.GetString("ScriptsSource");
            foreach (Match m in Regex.Matches(code, @"this\.(?:(\w+)\.)?(Scripts\.On\w+|ScriptsSource|ScriptReferencesString) = (?:resources\.GetString\(""((?:[^""\\\r\n]|\\.)*)""\)|""((?:[^""\\\r\n]|\\.)*)"");"))
            {
                string content;
                if (m.Groups[3].Success)
                {
                    // A key missing from the resource block is noted and the script skipped,
                    // rather than stored empty.
                    if (!strings.TryGetValue(Unescape(m.Groups[3].Value), out content)) { Notes.Add("The script " + m.Groups[3].Value + " is in the resource block but wasn't found there."); continue; }
                }
                else content = Unescape(m.Groups[4].Value);
                // Scripts that are empty or only whitespace are dropped without a note.
                if (string.IsNullOrWhiteSpace(content)) continue;
                string owner = m.Groups[1].Success ? m.Groups[1].Value : "report";
                string which = m.Groups[2].Value;
                if (which == "ScriptReferencesString") ScriptReferences = content.Trim();
                else if (which == "ScriptsSource") Scripts.Add(new Script { Name = owner == "report" ? "ScriptsSource" : owner + ".ScriptsSource", Code = content });
                else if (Regex.IsMatch(content, @"^\s*[A-Za-z_]\w*\s*$")) Handlers.Add(new[] { owner + "." + which.Substring("Scripts.".Length), content.Trim() });
                else Scripts.Add(new Script { Name = owner + "." + which.Substring("Scripts.".Length), Code = content });
            }
            Match lang = Regex.Match(code, @"this\.ScriptLanguage = DevExpress\.XtraReports\.ScriptLanguage\.(\w+);");
            // The language is recorded only when it isn't CSharp.
            if (lang.Success && lang.Groups[1].Value != "CSharp") ScriptLanguage = lang.Groups[1].Value;

            // the controls' printed form: where they are on the page, what they show
            Dictionary<string, Part> parts = new Dictionary<string, Part>(StringComparer.Ordinal);
            // Creates a Part the first time a name is seen, so the assignments below can fill
            // fields in any order.
            Func<string, Part> part = n => { if (!parts.TryGetValue(n, out Part p)) parts[n] = p = new Part(); return p; };
            // Both the integer Point and the float PointFloat forms are read; a value with a
            // suffix such as "37.6F" goes through Number.
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.(?:Location = new System\.Drawing\.Point|LocationFloat = new DevExpress\.Utils\.PointFloat)\(\s*(-?[\d.]+[FfDdMm]?),\s*(-?[\d.]+[FfDdMm]?)\s*\);"))
            { part(m.Groups[1].Value).X = Number(m.Groups[2].Value); part(m.Groups[1].Value).Y = Number(m.Groups[3].Value); }
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.(?:Size = new System\.Drawing\.Size|SizeF = new System\.Drawing\.SizeF)\(\s*(-?[\d.]+[FfDdMm]?),\s*(-?[\d.]+[FfDdMm]?)\s*\);"))
            { part(m.Groups[1].Value).W = Number(m.Groups[2].Value); part(m.Groups[1].Value).H = Number(m.Groups[3].Value); }
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.Weight = (-?[\d.]+[FfDdMm]?);"))
                part(m.Groups[1].Value).Weight = Number(m.Groups[2].Value);
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.Text = (?:resources\.GetString\(""((?:[^""\\\r\n]|\\.)*)""\)|""((?:[^""\\\r\n]|\\.)*)"");"))
            {
                string value = null;
                // A resource key that isn't in strings leaves value null, so the control gets no
                // text.
                if (m.Groups[2].Success) strings.TryGetValue(Unescape(m.Groups[2].Value), out value); else value = Unescape(m.Groups[3].Value);
                part(m.Groups[1].Value).Text = value;
            }
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.PageInfo = DevExpress\.XtraPrinting\.PageInfo\.(\w+);"))
                part(m.Groups[1].Value).PageInfo = m.Groups[2].Value;
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.Format = ""((?:[^""\\\r\n]|\\.)*)"";"))
                part(m.Groups[1].Value).Format = Unescape(m.Groups[2].Value);
            // Only an explicit Visible = false marks a control or band as hidden.
            foreach (Match m in Regex.Matches(code, @"this\.(\w+)\.Visible = false;"))
                part(m.Groups[1].Value).Hidden = true;
            // Runs after BuildBands, which filled the band list and parent map this needs.
            BuildPrints(types, parentChild, parts);

            // the page: orientation, paper size, margins, unit
            Landscape = Regex.IsMatch(code, @"\bthis\.Landscape = true;");
            Match paper = Regex.Match(code, @"\bthis\.PaperKind = System\.Drawing\.Printing\.PaperKind\.(\w+);");
            if (paper.Success) PaperKind = paper.Groups[1].Value;
            Match pw = Regex.Match(code, @"\bthis\.PageWidth = (-?[\d.]+[FfDdMm]?);"), ph = Regex.Match(code, @"\bthis\.PageHeight = (-?[\d.]+[FfDdMm]?);");
            if (pw.Success) PageWidth = Number(pw.Groups[1].Value);
            if (ph.Success) PageHeight = Number(ph.Groups[1].Value);
            Match margins = Regex.Match(code, @"\bthis\.Margins = new System\.Drawing\.Printing\.Margins\(\s*(-?[\d.]+[FfDdMm]?),\s*(-?[\d.]+[FfDdMm]?),\s*(-?[\d.]+[FfDdMm]?),\s*(-?[\d.]+[FfDdMm]?)\s*\);");
            // A margin that doesn't parse becomes 0, so Margins always has four values once the
            // assignment is found.
            if (margins.Success) Margins = Enumerable.Range(1, 4).Select(i => Number(margins.Groups[i].Value) ?? 0).ToArray();
            Match unit = Regex.Match(code, @"\bthis\.ReportUnit = DevExpress\.XtraReports\.UI\.ReportUnit\.(\w+);");
            if (unit.Success) ReportUnit = unit.Groups[1].Value;
        }

        /// <summary>
        /// Returns the fallback when the key is missing, so a summary setting that was never
        /// assigned gets its default.
        /// </summary>
        private static string Get(Dictionary<string, string> p, string key, string otherwise) { return p.TryGetValue(key, out string v) ? v : otherwise; }

        // the resources, one by one: strings kept by their names, pictures found in the other resources' bytes
        private void ReadResources(byte[] resources, Dictionary<string, string> strings)
        {
            // Uses the standard .resources reader; a corrupt block throws, which ParseCode catches
            // and turns into a note.
            using (MemoryStream s = new MemoryStream(resources))
            using (System.Resources.ResourceReader reader = new System.Resources.ResourceReader(s))
            {
                // The names are gathered first, then each entry's raw data is read by name.
                List<string> names = new List<string>();
                var en = reader.GetEnumerator();
                while (en.MoveNext()) names.Add((string)en.Key);
                foreach (string name in names)
                {
                    reader.GetResourceData(name, out string typeCode, out byte[] data);
                    // A string entry's data is a length-prefixed UTF-8 string, which
                    // BinaryReader.ReadString reads.
                    if (typeCode == "ResourceTypeCode.String")
                    {
                        using (BinaryReader r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                            strings[name] = r.ReadString();
                        continue;
                    }
                    // Any other entry is searched for a picture anywhere in its bytes, not only at
                    // the start.
                    Image image = FindImage(data, false);
                    if (image != null) { image.Name = name; Images.Add(image); }
                    else Notes.Add("The resource " + name + " (" + typeCode.Split(',')[0] + ") isn't written out: only scripts and pictures are.");
                }
            }
        }

        // the string literals from position "at", joined with "+" (verbatim or not); ends after the last one
        private static string ReadLiterals(string text, int at, out int end)
        {
            // Collects the joined value of every literal in the chain.
            StringBuilder value = new StringBuilder();
            int i = at; bool read = false;
            while (true)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                // Verbatim literal: a doubled quote stands for one quote, and backslashes stay as
                // written.
                if (i < text.Length && text[i] == '@' && i + 1 < text.Length && text[i + 1] == '"')     // a verbatim string
                {
                    i += 2;
                    while (i < text.Length)
                    {
                        if (text[i] == '"' && i + 1 < text.Length && text[i + 1] == '"') { value.Append('"'); i += 2; continue; }
                        if (text[i] == '"') { i++; break; }
                        value.Append(text[i++]);
                    }
                }
                else if (i < text.Length && text[i] == '"')                                          // a regular string, with \" escapes
                {
                    // The closing quote is found by stepping over each backslash and the character
                    // after it, so \" doesn't end the literal.
                    int close = i + 1;
                    while (close < text.Length && text[close] != '"') close += (text[close] == '\\' ? 2 : 1);
                    // Math.Min keeps an unterminated literal at the end of the text from reading
                    // past it.
                    value.Append(Unescape(text.Substring(i + 1, Math.Min(close, text.Length) - i - 1)));
                    i = close + 1;
                }
                else break;
                read = true;
                int j = i; while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
                // The chain ends unless the next non-space character is '+'. Example: "ab" +
                // @"c""d"; reads ab then c"d and ends just before the semicolon.
                if (j >= text.Length || text[j] != '+') break;
                i = j + 1;
            }
            // end never exceeds the text's length; the result is null when no literal starts at
            // the given position.
            end = Math.Min(i, text.Length);
            return read ? value.ToString() : null;
        }

        // the C# escapes of a regular string literal
        private static string Unescape(string s)
        {
            // Text without backslashes comes back as it is, without a copy.
            if (s.IndexOf('\\') < 0) return s;
            StringBuilder r = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash that is the last character is kept as a plain character.
                if (c != '\\' || i + 1 >= s.Length) { r.Append(c); continue; }
                char e = s[++i];
                switch (e)
                {
                    case 'r': r.Append('\r'); break;
                    case 'n': r.Append('\n'); break;
                    case 't': r.Append('\t'); break;
                    case '0': r.Append('\0'); break;
                    case 'a': r.Append('\a'); break;
                    case 'b': r.Append('\b'); break;
                    case 'f': r.Append('\f'); break;
                    case 'v': r.Append('\v'); break;
                    case 'u': case 'x':
                        int n = 4, v = 0, cnt = 0;
                        for (; cnt < n && i + 1 < s.Length && Uri.IsHexDigit(s[i + 1]); i++, cnt++) v = v * 16 + Convert.ToInt32(s[i + 1].ToString(), 16);
                        // With no hex digit after it, the backslash and the letter are kept as
                        // written.
                        if (cnt == 0) { r.Append('\\').Append(e); continue; }
                        r.Append((char)v);
                        break;
                    default: r.Append(e); break;        // \" \\ \' and any other: the character itself
                }
            }
            return r.ToString();
        }

        // ---- SOAP XML ----

        private void ParseSoap(string text)
        {
            // The version in this description is fixed text; DevExpress below comes from the file
            // itself when it names an assembly.
            Format = "SOAP XML (DevExpress XtraReports 1.x, 2005 or earlier)";

            // which DevExpress the layout was designed with, from an encoded assembly name
            Match av = Regex.Match(text, @"AssemblyName=([^\r\n]+)");
            if (av.Success)
            {
                Match an = Regex.Match(Uri.UnescapeDataString(av.Groups[1].Value), @"^DevExpress\.(XtraReports\w*), Version=([\d.]+)");
                if (an.Success) DevExpress = an.Groups[1].Value + " (" + an.Groups[2].Value + ")";
            }

            // DTD processing is prohibited and no resolver is set, so a DTD in the text fails the
            // load with an XmlException, which is turned into a note.
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
            try { using (XmlReader r = XmlReader.Create(new StringReader(text), settings)) doc.Load(r); }
            catch (XmlException ex) { Notes.Add("The layout couldn't be read as XML (" + ex.Message + "): see layout-original.txt."); return; }

            // an element with href="#id" stands for the element with that id
            Dictionary<string, XmlElement> byId = new Dictionary<string, XmlElement>(StringComparer.Ordinal);
            // Every element in document order; the loops below all walk this one list.
            var all = doc.GetElementsByTagName("*").Cast<XmlElement>().ToList();
            foreach (XmlElement e in all) if (e.HasAttribute("id")) byId[e.GetAttribute("id")] = e;

            // Follows at most one href, then returns the text only when every child is text,
            // whitespace or CDATA; an empty element or one holding child elements gives "".
            Func<XmlElement, string> value = e =>
            {
                if (e.HasAttribute("href") && byId.TryGetValue(e.GetAttribute("href").TrimStart('#'), out XmlElement target)) e = target;
                return e.HasChildNodes && e.ChildNodes.Cast<XmlNode>().All(n => n is XmlText || n is XmlWhitespace || n is XmlCDataSection) ? e.InnerText : "";
            };
            // the name of the object an element belongs to: its parent's <Name> child, "" if there is none
            Func<XmlElement, string> nameOf = e =>
            {
                XmlElement holder = e.ParentNode as XmlElement;
                XmlElement nameElement = holder == null ? null : holder.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == "Name");
                return nameElement != null ? value(nameElement) : "";
            };

            // the bindings (BindingItemN_X_PropertyName/_DataMember/_FormatString), the data members, the scripts, the summaries,
            // the script language, and which pictures and data sources the elements point to
            Dictionary<string, string[]> bindings = new Dictionary<string, string[]>(StringComparer.Ordinal);
            Dictionary<string, string> images = new Dictionary<string, string>(StringComparer.Ordinal);       // the picture's id -> "Object.Image"
            Dictionary<string, string> dataSources = new Dictionary<string, string>(StringComparer.Ordinal);  // the Data element's target id -> its parent's id

            foreach (XmlElement e in all)
            {
                string what = e.LocalName;
                Match binding = Regex.Match(what, @"^BindingItem(\d+)_X_(PropertyName|DataMember|FormatString)$");
                if (binding.Success)
                {
                    // Key is owner name plus index, so the PropertyName, DataMember and
                    // FormatString elements of one BindingItem fill the same array, which is added
                    // to Bindings the first time and filled in place afterwards.
                    string key = nameOf(e) + "\t" + binding.Groups[1].Value;
                    if (!bindings.TryGetValue(key, out string[] b)) { bindings[key] = b = new[] { nameOf(e), "", "", "" }; Bindings.Add(b); }
                    // PropertyName goes to slot 1, DataMember to 2, FormatString to 3.
                    b[binding.Groups[2].Value == "PropertyName" ? 1 : binding.Groups[2].Value == "DataMember" ? 2 : 3] = value(e);
                }
                else if (what == "DataMember") { string member = value(e); if (member.Length > 0) DataMembers.Add(new[] { nameOf(e), member }); }
                else if (what.StartsWith("EventsScript_X_On", StringComparison.Ordinal))
                {
                    string script = value(e);
                    // Example: EventsScript_X_OnBeforePrint under the object named label1 is
                    // stored as "label1.OnBeforePrint"; with no owner name it becomes
                    // "report.OnBeforePrint".
                    if (!string.IsNullOrWhiteSpace(script)) Scripts.Add(new Script { Name = (nameOf(e).Length > 0 ? nameOf(e) : "report") + "." + what.Substring("EventsScript_X_".Length), Code = script });
                }
                else if (what == "Summary_X_Running")   // a summary is kept when it runs over something
                {
                    string running = value(e).Trim();
                    if (running.Length > 0 && running != "None")
                    {
                        // The function and format are read from siblings of the Running element,
                        // under the same object.
                        XmlElement parent = (XmlElement)e.ParentNode;
                        Func<string, string> child = (string s) => { XmlElement v = parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == s); return v != null ? value(v).Trim() : ""; };
                        Summaries.Add(new[] { nameOf(e), child("Summary_X_Func"), running, child("Summary_X_FormatString") });
                    }
                }
                else if (what == "ScriptLanguage")
                {
                    string lang = value(e).Trim();
                    if (lang.Length > 0 && lang != "CSharp") ScriptLanguage = lang;
                }
                else if ((what == "Image" || what.EndsWith("_X_Image", StringComparison.Ordinal)) && e.HasAttribute("href"))
                    images[e.GetAttribute("href").TrimStart('#')] = (nameOf(e).Length > 0 ? nameOf(e) : "report") + "." + what.Replace("_X_", ".");
                else if (what == "Data" && e.HasAttribute("href") && e.ParentNode is XmlElement dataHolder && dataHolder.HasAttribute("id"))
                    dataSources[e.GetAttribute("href").TrimStart('#')] = dataHolder.GetAttribute("id");
            }
            // Runs after all bindings are filled, since the PropertyName element may come after
            // the others.
            foreach (string[] b in Bindings) if (b[1].Length == 0) b[1] = "Text";      // a binding without a property name binds Text

            // ---- the bands and the controls: their types, their parents, page breaks and levels ----

            // an object is a child of the Body with a Name child
            // The objects are the direct children of the SOAP Body that have a Name child. Those
            // with an empty Name are skipped below.
            List<XmlElement> objects = all.Where(e => e.ParentNode is XmlElement p && p.LocalName == "Body" && e.ChildNodes.OfType<XmlElement>().Any(c => c.LocalName == "Name")).ToList();
            Dictionary<string, string> nameById = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> typeById = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> pageBreakById = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, string> levelById = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XmlElement o in objects)
            {
                // An object whose Name is empty is left out of every map, so nothing can point to
                // it as a parent or child.
                string name = value(o.ChildNodes.OfType<XmlElement>().First(c => c.LocalName == "Name"));
                if (name.Length == 0) continue;
                if (o.HasAttribute("id")) nameById[o.GetAttribute("id")] = name;
                XmlElement type = o.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == "Type_X_TypeName");
                // Example: "DevExpress.XtraReports.UI.XRLabel" keeps "XRLabel"; a ReportStorage
                // without a type becomes "XtraReport", and other objects without one get "", so
                // they are neither bands nor printed.
                string typeName = type != null ? value(type) : (o.LocalName == "ReportStorage" ? "XtraReport" : "");
                // Despite the map's name, it is keyed by the object's Name, which is what
                // BuildBands and BuildPrints look up.
                typeById[name] = typeName.Substring(typeName.LastIndexOf('.') + 1);
                XmlElement page = o.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == "PageBreak");
                if (page != null) pageBreakById[name] = value(page).Trim();
                XmlElement level = o.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == "Level");
                if (level != null) levelById[name] = value(level).Trim();
            }
            List<KeyValuePair<string, string>> parentChild = new List<KeyValuePair<string, string>>();
            foreach (XmlElement o in objects)
            {
                string parentName;
                // An object needs its own id mapped to a name to act as a parent; its children are
                // the ItemN and BandN elements pointing to other named objects.
                if (!o.HasAttribute("id") || !nameById.TryGetValue(o.GetAttribute("id"), out parentName)) continue;
                foreach (XmlElement kid in o.ChildNodes.OfType<XmlElement>().Where(c => Regex.IsMatch(c.LocalName, @"^(Item|Band)\d+$") && c.HasAttribute("href")))
                    if (nameById.TryGetValue(kid.GetAttribute("href").TrimStart('#'), out string childName)) parentChild.Add(new KeyValuePair<string, string>(parentName, childName));
            }
            // Group fields are not read from this format, so an empty map leaves every band's
            // GroupFields null.
            BuildBands(typeById, parentChild, pageBreakById, new Dictionary<string, string>(), levelById);

            // the controls' printed form: each object's Bounds (x, y, width, height), Weight, Text, PageInfo, Format and Visible
            Func<XmlElement, string, XmlElement> sub = (e, n) => e != null ? e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == n) : null;
            Func<XmlElement, string, string> sValue = (e, n) => { XmlElement c = sub(e, n); return c != null ? value(c) : null; };
            Dictionary<string, Part> parts = new Dictionary<string, Part>(StringComparer.Ordinal);
            foreach (XmlElement o in objects)
            {
                string name = value(sub(o, "Name"));
                // The first object with a given name wins; later ones with the same name are
                // skipped.
                if (name.Length == 0 || parts.ContainsKey(name)) continue;
                XmlElement bounds = sub(o, "Bounds");
                // Bounds supplies x, y, width and height; anything missing stays null and
                // BuildPrints treats it as 0 or as a share of the parent.
                parts[name] = new Part { X = Number(sValue(bounds, "x")), Y = Number(sValue(bounds, "y")), W = Number(sValue(bounds, "width")), H = Number(sValue(bounds, "height")),
                    Weight = Number(sValue(o, "Weight")), Text = sValue(o, "Text"), PageInfo = sValue(o, "PageInfo"), Format = sValue(o, "Format"),
                    Hidden = (sValue(o, "Visible") ?? "").Trim() == "false" };
            }
            BuildPrints(typeById, parentChild, parts);

            // the page: orientation, paper size, margins, unit, from the ReportStorage object
            XmlElement report = objects.FirstOrDefault(o => o.LocalName == "ReportStorage");
            if (report != null)
            {
                Landscape = (sValue(report, "Landscape") ?? "").Trim() == "true";
                string paper = (sValue(report, "PaperKind") ?? "").Trim();
                if (paper.Length > 0) PaperKind = paper;
                XmlElement size = sub(report, "PageSize"), marg = sub(report, "Margins");
                // Both are set even when PageSize is missing, in which case they become null.
                PageWidth = Number(sValue(size, "width")); PageHeight = Number(sValue(size, "height"));
                // Read in the order x, width, y, height from the Margins element.
                if (marg != null) Margins = new[] { Number(sValue(marg, "x")) ?? 0, Number(sValue(marg, "width")) ?? 0, Number(sValue(marg, "y")) ?? 0, Number(sValue(marg, "height")) ?? 0 };
                string unit = (sValue(report, "ReportUnit") ?? "").Trim();
                if (unit.Length > 0) ReportUnit = unit;
            }

            // Counter for pictures no reference names: "picture 1", "picture 2" and so on, in
            // document order.
            int anonymous = 0;
            foreach (XmlElement e in all)
            {
                if (e.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance") != "SOAP-ENC:base64") continue;   // a picture's bytes
                byte[] data;
                // Content that isn't valid base64 is skipped without a note.
                try { data = Convert.FromBase64String(e.InnerText.Trim()); }
                catch (FormatException) { continue; }
                // atStart is true: the array must begin with a picture's signature to count.
                Image image = FindImage(data, true);
                if (image == null) continue;
                string reference = e.GetAttribute("id"), name;
                // A name is looked for first through a Data pointer to the bytes, then through an
                // image reference pointing straight at them, and only then numbered.
                if (!dataSources.TryGetValue(reference, out string dataSet) || !images.TryGetValue(dataSet, out name))
                {
                    if (!images.TryGetValue(reference, out name))
                        name = "picture " + (++anonymous);
                }
                image.Name = name;
                Images.Add(image);
            }

            // the shorter copy: the base64 pictures, the namespace declarations and the xsi:type attributes taken out
            Trimmed = Regex.Replace(text, "(<SOAP-ENC:Array\\b[^>]*xsi:type=\"SOAP-ENC:base64\"[^>]*>)[^<]*(</SOAP-ENC:Array>)", "$1[taken out by AyaNova move: see images\\]$2");
            // Removes the aN namespace declarations and, below, the xsi:type attributes that use
            // those prefixes, which is why the result no longer parses as XML.
            Trimmed = Regex.Replace(Trimmed, " xmlns:a\\d+=\"[^\"]*\"", "");
            Trimmed = Regex.Replace(Trimmed, " xsi:type=\"a\\d+:\\w+\"", "");
            TrimmedFileName = "layout.xml";
            TrimmedDescription = "the same layout, shorter to read: the pictures (base64), the namespace declarations and the xsi:type attributes are taken out, so it is no longer valid XML. Each object's DevExpress type is kept, in its Type_X_TypeName. A value written once is pointed to elsewhere as href=\"#ref-N\": look for id=\"ref-N\".";
        }

        // Finds a PNG, JPEG, GIF or BMP in the bytes, at their start or anywhere in them, and cuts it out: a PNG ends with its IEND chunk,
        // a JPEG at its last FF D9, a GIF at its last ';', a BMP at the length its header gives
        internal static Image FindImage(byte[] data, bool atStart)
        {
            // Anything shorter than the 8-byte PNG signature is rejected for every format.
            if (data == null || data.Length < 8) return null;
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // With atStart the signature must be at offset 0; otherwise the first place it
            // appears.
            int start = atStart ? (StartsWith(data, 0, png) ? 0 : -1) : IndexOf(data, png, 0);
            if (start >= 0)
            {
                // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte
                // checksum, so the next chunk starts 12 + length bytes later.
                int pos = start + 8;
                while (pos + 12 <= data.Length)
                {
                    long length = ((long)data[pos] << 24) | ((long)data[pos + 1] << 16) | ((long)data[pos + 2] << 8) | data[pos + 3];
                    bool last = data[pos + 4] == 0x49 && data[pos + 5] == 0x45 && data[pos + 6] == 0x4E && data[pos + 7] == 0x44;
                    // A chunk that claims more bytes than remain stops the walk, and the result is
                    // null.
                    if (length > data.Length - pos - 12) break;
                    pos += 12 + (int)length;
                    // Example: an IEND chunk of length 0 at position p ends the picture at p + 12,
                    // so trailing bytes are left out.
                    if (last) return Cut(data, start, pos - start, ".png");
                }
                return null;
            }
            byte[] jpeg = { 255, 216, 255 };
            start = atStart ? (StartsWith(data, 0, jpeg) ? 0 : -1) : IndexOf(data, jpeg, 0);
            if (start >= 0)
            {
                // Searches backwards, so the last end marker in the data ends the picture and
                // anything after it is dropped.
                for (int pos = data.Length - 2; pos > start; pos--)
                    if (data[pos] == 255 && data[pos + 1] == 217) return Cut(data, start, pos + 2 - start, ".jpg");
                return null;
            }
            foreach (string gif in new[] { "GIF87a", "GIF89a" })
            {
                byte[] sig = Encoding.ASCII.GetBytes(gif);
                start = atStart ? (StartsWith(data, 0, sig) ? 0 : -1) : IndexOf(data, sig, 0);
                if (start >= 0)
                {
                    // The last ';' anywhere in the data is taken as the end; one at or before the
                    // start gives null.
                    int end = Array.LastIndexOf(data, (byte)';');       // the GIF trailer
                    return end > start ? Cut(data, start, end + 1 - start, ".gif") : null;
                }
            }
            // a BMP: "BM", its length, and a known header size at offset 14 - at the start only, or anywhere
            for (int pos = 0; pos + 18 <= data.Length; pos = atStart ? data.Length : pos + 1)
                if (data[pos] == 0x42 && data[pos + 1] == 0x4D)
                {
                    // Both integers are read with BitConverter, four bytes each at offsets 2 and
                    // 14 from the "BM".
                    int length = BitConverter.ToInt32(data, pos + 2), header = BitConverter.ToInt32(data, pos + 14);
                    // The declared length must be at least 26 and fit in the remaining bytes, and
                    // the header size must be one of the listed values; otherwise the search moves
                    // on.
                    if (length >= 26 && length <= data.Length - pos && (header == 12 || header == 40 || header == 56 || header == 108 || header == 124))
                        return Cut(data, pos, length, ".bmp");
                }
            return null;
        }

        /// <summary>
        /// Copies the bytes into a new array, so the picture doesn't share storage with the source;
        /// the name is left for the caller.
        /// </summary>
        private static Image Cut(byte[] data, int start, int length, string extension)
        {
            byte[] picture = new byte[length];
            Buffer.BlockCopy(data, start, picture, 0, length);
            return new Image { Extension = extension, Bytes = picture };
        }
        private static bool StartsWith(byte[] data, int at, byte[] sig)
        {
            // A signature that would run past the end of the data never matches.
            if (at + sig.Length > data.Length) return false;
            for (int i = 0; i < sig.Length; i++) if (data[at + i] != sig[i]) return false;
            return true;
        }
        private static int IndexOf(byte[] data, byte[] sig, int from)
        {
            // A plain forward scan that returns the first full match at or after from, or -1.
            for (int i = from; i + sig.Length <= data.Length; i++) if (data[i] == sig[0] && StartsWith(data, i, sig)) return i;
            return -1;
        }
    }
}
