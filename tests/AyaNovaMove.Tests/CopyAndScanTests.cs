/*
 * Makes a working copy of a v7 sample and checks it. The scan's counts must match the sample:
 * records, work order lines, wiki files, linked documents by kind, and custom reports. Its text
 * summary is checked too. A second test copies an older sample and checks that the copy's schema
 * is raised to the current one. Every copy is passed to Discard in a finally block, and Discard
 * leaves CopyFile null afterwards.
 */
using System.IO;
using System.Linq;
using GARRATO.AyaNova.BLL;
using Xunit;

namespace AyaNovaMove.Tests
{
    /// <summary>The working copy (made, brought up to date, signed in) and the scan of it.</summary>
    public class CopyAndScanTests
    {
        [Fact]
        public void ScanOfTheSampleCountsItsRecordsFilesLinksAndReports()
        {
            var copy = Env.Copy(Env.Sample);
            try
            {
                Assert.StartsWith(Env.Moves, copy.WorkFolder);
                var scan = Scan.Run(copy.Settings, copy.CopyFile, copy.WorkFolder, s => { });

                // Single throws if a label is missing or appears twice, so a renamed row fails the
                // test here.
                long Count(string label) => scan.Records.Single(r => r.Label == label).Value;
                // The expected counts line up, position by position, with the labels: 4 parts, 3
                // loan items, and so on.
                Assert.Equal(new long[] { 4, 3, 3, 1, 1, 3, 3 }, new[] { "Parts", "Loan items", "Service work orders", "Quotes", "Preventive maintenance", "Clients", "Users" }.Select(Count));
                Assert.Equal(6, scan.WorkOrderItems);
                Assert.Equal(10, scan.WorkOrderLines);
                Assert.Equal(5, scan.WikiFiles);
                Assert.Equal(287, scan.WikiFileBytes);
                // The linked documents by what they point at: files found here, a missing file,
                // a web address, a folder.
                Assert.Equal(6, scan.AssignedDocs);
                Assert.Equal(3, scan.AssignedDocFilesFound);
                Assert.EndsWith("missing-datasheet.pdf", Assert.Single(scan.AssignedDocsMissing));
                Assert.Equal(1, scan.AssignedDocWebLinks);
                Assert.Equal(1, scan.AssignedDocFolderLinks);
                // Both custom reports are written out, one folder each, from both layout formats.
                Assert.Equal(2, scan.Reports.Written.Count);
                Assert.All(scan.Reports.Written, r => Assert.True(File.Exists(Path.Combine(r.Folder, "report.md"))));
                Assert.Contains(scan.Reports.Written, r => File.Exists(Path.Combine(r.Folder, "layout.cs")));

                // The Hosted target is what makes the summary include the "Hosted by us: " line
                // checked below.
                var text = scan.ToText(Env.Config(Env.Sample), TargetKind.Hosted);
                Assert.Contains("Database: on this computer, " + Path.Combine(Env.Sample, "AYANOVA.FDB"), text);
                Assert.Contains("Hosted by us: ", text);
                Assert.Contains("Part price list", text);
            }
            finally
            {
                copy.Discard(s => { });
            }
        }

        [Fact]
        public void AnOlderCopyIsBroughtUpToDate()
        {
            var copy = Env.Copy(Env.MakeSample("v7-old", "--old"));
            try
            {
                Assert.Equal(2, copy.Session.SchemaAtStart);
                Assert.Equal(3, copy.Session.SchemaNow);
                // After the upgrade, the library's global flag no longer reports an outdated
                // schema.
                Assert.False(AyaBizUtils.SchemaOutdated);
                Assert.False(copy.CopyFile == null || !File.Exists(copy.CopyFile));
            }
            finally
            {
                copy.Discard(s => { });
            }
            // Discard clears CopyFile as well as removing the copy.
            Assert.Null(copy.CopyFile);
        }
    }
}
