using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BlogWiki.Poc.Common;
using Xunit;

namespace BlogWiki.Poc.Tests
{
    /// <summary>
    /// Starts its own SQL Server stand-in (stubs/SqlServer) on a free port with BlogWiki.Poc.Common/BlogWiki.sql,
    /// so these tests need nothing else running, and stops it after.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        readonly Process process;

        public string ConnectionString { get; private set; }

        public SqlServerFixture()
        {
            // A null root stops the fixture with a message naming the test's base directory.
            string root = CoreFarmTests.Root();
            if (root == null) throw new InvalidOperationException("BlogWiki.Poc.sln not found above " + AppDomain.CurrentDomain.BaseDirectory);

            string configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/bin/Release/") ? "Release" : "Debug";
            string exe = new[] { configuration, "Debug", "Release" }
                .Select(c => Path.Combine(root, "stubs", "SqlServer", "bin", c, "net48", "SqlServer.exe"))
                .FirstOrDefault(File.Exists);
            if (exe == null) throw new InvalidOperationException("stubs/SqlServer is not built: run dotnet build BlogWiki.Poc.sln");
            string schema = Path.Combine(root, "BlogWiki.Poc.Common", "BlogWiki.sql");

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The exe and schema paths are quoted so spaces in them survive, and the port goes
            // between them; output is redirected so the ready line can be read.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " \"" + schema + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // The stand-in writes one line once it listens (or exits with the reason on stderr).
            var firstLine = process.StandardOutput.ReadLineAsync();
            // Waits at most 30 seconds for the first line; a timeout leaves line null.
            string line = firstLine.Wait(TimeSpan.FromSeconds(30)) ? firstLine.Result : null;
            // Without the listening line the process is killed if still running, and its stderr
            // goes into the exception message.
            if (line == null || !line.Contains("listening"))
            {
                if (!process.HasExited) process.Kill();
                string error = process.StandardError.ReadToEnd();
                process.Dispose();
                throw new InvalidOperationException("SQL Server stand-in did not start: " + line + " " + error);
            }
            // Keep draining its output so a full pipe never blocks it.
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();

            // Pooling=false makes each SqlConnection open its own connection instead of reusing
            // one from a pool.
            ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=BlogWiki;User ID=sa;Password=blogwiki;Pooling=false";
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already gone, for
            // instance between the HasExited check and Kill; catching it keeps Dispose from
            // failing, and WaitForExit waits up to five seconds.
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    public class SqlServerTests : IClassFixture<SqlServerFixture>
    {
        /// <summary>
        /// xUnit creates a class instance per test, so each test gets its own agent over the shared
        /// server.
        /// </summary>
        readonly SqlDbAgent agent;

        public SqlServerTests(SqlServerFixture server)
        {
            agent = new SqlDbAgent { ConnectionString = server.ConnectionString };
        }

        static List<SqlParameter> Parameters(params object[] nameValues)
        {
            var list = new List<SqlParameter>();
            for (int i = 0; i < nameValues.Length; i += 2)
                list.Add(new SqlParameter((string)nameValues[i], nameValues[i + 1]));
            return list;
        }

        [Fact]
        public void SqlServer_StatisticsOfTheLatestDay_InRankOrder_OneRowANameADay()
        {
            // An earlier day whose short date sorts after today's as text: it must not count as the latest.
            string earlier = "12/31/2023";
            // Counts of 99 would top both lists if this day were taken as the latest, so their
            // absence below proves the selects pick today by date.
            agent.ExecuteQuery("dbo.up_InsertTeamBlogRank", Parameters("@BlogName", "Old", "@BlogUrl", "http://portal/old", "@PostCnt", "99", "@UpdateDate", earlier), CommandType.StoredProcedure);
            agent.ExecuteQuery("dbo.up_InsertTags", Parameters("@TagName", "Old", "@TagCnt", "99", "@UpdateDate", earlier), CommandType.StoredProcedure);

            // Today, twice, as BlogStatisticJob sends it (counts as text, the date as a short date string).
            string today = DateTime.Now.ToShortDateString();
            // The same three blogs and tags are sent twice for today.
            for (int run = 0; run < 2; run++)
            {
                foreach (var blog in new[] { new[] { "Beta", "9" }, new[] { "Alpha", "10" }, new[] { "Gamma", "1" } })
                    agent.ExecuteQuery("dbo.up_InsertTeamBlogRank",
                        Parameters("@BlogName", blog[0], "@BlogUrl", "http://portal/" + blog[0].ToLowerInvariant(), "@PostCnt", blog[1], "@UpdateDate", today),
                        CommandType.StoredProcedure);
                foreach (var tag in new[] { new[] { "Event", "3" }, new[] { "News", "12" }, new[] { "공지", "5" } })
                    agent.ExecuteQuery("dbo.up_InsertTags", Parameters("@TagName", tag[0], "@TagCnt", tag[1], "@UpdateDate", today), CommandType.StoredProcedure);
            }

            // As TeamBlogRank and BlogSearchBar call them: the procedure's name as CommandType.Text, no parameters.
            DataTable rank = agent.GetDataSet("dbo.up_SelectTeamBlogRank", new List<SqlParameter>(), CommandType.Text).Tables[0];
            // Rank order is by post count, highest first: Alpha 10, Beta 9, Gamma 1, although they
            // were inserted as Beta, Alpha, Gamma.
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, rank.Rows.Cast<DataRow>().Select(r => (string)r["BlogName"]));
            Assert.Equal(new[] { "http://portal/alpha", "http://portal/beta", "http://portal/gamma" }, rank.Rows.Cast<DataRow>().Select(r => (string)r["BlogUrl"]));
            Assert.Equal(new[] { 10, 9, 1 }, rank.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["PostCnt"])));

            DataTable tags = agent.GetDataSet("dbo.up_SelectInterestTags", new List<SqlParameter>(), CommandType.Text).Tables[0];
            // Tags likewise by count: News 12, the non-Latin tag 5, Event 3; its name must come
            // back intact.
            Assert.Equal(new[] { "News", "공지", "Event" }, tags.Rows.Cast<DataRow>().Select(r => (string)r["TagName"]));

            // The second run replaced the day's rows rather than adding to them.
            DataTable count = agent.GetDataSet("SELECT COUNT(*) AS Cnt FROM dbo.TeamBlogRank WHERE UpdateDate = @UpdateDate",
                Parameters("@UpdateDate", today), CommandType.Text).Tables[0];
            // Two runs of three inserts each leave three rows for today.
            Assert.Equal(3, Convert.ToInt32(count.Rows[0]["Cnt"]));
        }
    }
}
