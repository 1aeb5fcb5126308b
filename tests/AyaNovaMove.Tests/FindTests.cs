/*
 * Checks that V7Config finds and reads config.txt, and that FindPage.Problem returns null when the
 * move can go on and otherwise a sentence with the reason. Config writes a minimal config.txt with
 * the given connection type, database type and connection string into a folder of its own, then
 * loads it the same way the sample is loaded.
 */
using System.IO;
using AyaNovaMove.UI;
using Xunit;

namespace AyaNovaMove.Tests
{
    /// <summary>Step 1: finding v7's config.txt, and the reasons the move stops early.</summary>
    public class FindTests
    {
        static V7Config Config(string name, string connectionType, string databaseType, string connection)
        {
            var folder = Path.Combine(Env.Root, "find", name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "config.txt"), "<configuration><ConnectionType>" + connectionType + "</ConnectionType><DataBaseType>" + databaseType
                + "</DataBaseType><DataBaseConnectionString>" + connection + "</DataBaseConnectionString><DataPortalConnection>http://portal.invalid/</DataPortalConnection></configuration>");
            return V7Config.Load(V7Config.FindConfigFile(folder));
        }

        [Fact]
        public void FindSaysWhereTheDatabaseIsOrWhyTheMoveCantGoOn()
        {
            // The sample folder holds a local Firebird database, so there is no problem, and the
            // description gives its full path.
            var sample = V7Config.Load(V7Config.FindConfigFile(Env.Sample));
            Assert.Null(FindPage.Problem(sample));
            Assert.Equal("on this computer, " + Path.Combine(Env.Sample, "AYANOVA.FDB"), sample.DescribeForPeople());

            var empty = Path.Combine(Env.Root, "find", "empty");
            Directory.CreateDirectory(empty);
            // A folder without config.txt gives null rather than throwing.
            Assert.Null(V7Config.FindConfigFile(empty));

            // The XML is cut short, so Load throws a MoveException that says the file is damaged.
            File.WriteAllText(Path.Combine(empty, "config.txt"), "<configuration><DataBaseType>");
            Assert.Contains("is damaged", Assert.Throws<MoveException>(() => V7Config.Load(Path.Combine(empty, "config.txt"))).Message);

            // Each case stops for its own reason: a Data Portal connection, a local database path
            // that doesn't exist, a Firebird server on another machine, and SQL Server elsewhere,
            // each named by its host.
            Assert.Contains("Data Portal", FindPage.Problem(Config("portal", "DataPortal", "FireBird", "")));
            Assert.Contains("isn't there", FindPage.Problem(Config("gone", "Firebird", "FireBird", "ServerType=1;DataBase=" + Path.Combine(Env.Root, "none.fdb"))));
            Assert.Contains("Firebird server at elsewhere.invalid", FindPage.Problem(Config("fbserver", "Firebird", "FireBird", "ServerType=0;DataSource=elsewhere.invalid;DataBase=C:\\AyaNova\\AYANOVA.FDB")));
            Assert.Contains("SQL Server at elsewhere.invalid", FindPage.Problem(Config("sql", "Firebird", "MSSQL", "Data Source=elsewhere.invalid;Initial Catalog=AyaNova;User Id=sa;Password=x")));
        }
    }
}
