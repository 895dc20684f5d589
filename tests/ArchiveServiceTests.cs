/*
 * Integration tests that drive the archive service against the shared MySQL database named by the
 * SelraNia connection string and against the built ArchiveService.exe. Reset seeds settings and
 * items for the database tests, Sql runs single statements, Start launches a process and collects
 * its standard output, and WaitFor polls for an outcome. Non-public members of ArchiveService are
 * reached through reflection.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using MySqlConnector;
using SelraNia.Server.Data.Dashboard;
using Xunit;

// The tests share one database server.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelraNia.ArchiveService.Tests
{
    public class ArchiveServiceTests
    {
        /// <summary>
        /// A relative path, resolved against the current directory at run time.
        /// </summary>
        const string Exe = "../../../../src/bin/Debug/net48/ArchiveService.exe";

        static object Sql(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["SelraNia"].ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        // A closed and an open item, and both run times at the returned minute; the minute's last
        // seconds are waited out first so that it does not turn mid-test.
        static string Reset(string archiveEnabled)
        {
            // At second 50, for example, this sleeps (60 - 50) * 1000 = 10,000 ms, and the minute
            // read below is the next one.
            if (DateTime.Now.Second >= 45)
                Thread.Sleep((60 - DateTime.Now.Second) * 1000);
            // H gives the hour without a leading zero, such as 8:05, the same hour:minute shape
            // the run-time test parses.
            string minute = DateTime.Now.ToString("H:mm");
            Sql("DELETE FROM Items; DELETE FROM SelraNiaArchive.Items; DELETE FROM ServerSettings");
            // @p1 appears twice, so both run times get the same minute.
            Sql("INSERT INTO ServerSettings VALUES ('ArchiveEnabled', @p0), ('AutoArchiveRunTime', @p1), ('ArchiveTime', @p1)", archiveEnabled, minute);
            Sql("INSERT INTO Items (Title, Folder, IsClosed) VALUES ('closed', 'Inbox', 1), ('open', 'Inbox', 0)");
            // Drops settings cached earlier in this test process so the rows just inserted are the
            // ones read.
            SettingsModal.Modal.Clear();
            return minute;
        }

        static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times, 100 ms apart (about 20 seconds), then checks once more so the
            // result reflects the final state.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        static Process Start(string file, string arguments, StringBuilder output)
        {
            var process = new Process { StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true } };
            // The handler runs on another thread, hence the lock, which the printed check in the
            // test also takes.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            // Asynchronous reading can only begin after the process has started.
            process.BeginOutputReadLine();
            return process;
        }

        [Fact]
        public void ServiceHost_LogsStartAndStopOnSigterm()
        {
            var output = new StringBuilder();
            // A new lock file name for each run keeps a lock left by another host from stopping
            // this one.
            var host = Start("mono-service", $"--debug -l:/tmp/{Guid.NewGuid()}.lock {Exe}", output);
            Func<string, Func<bool>> printed = text => () => { lock (output) return output.ToString().Contains(text); };
            Assert.True(WaitFor(printed("ArchiveService Start")));
            // Sends SIGTERM through the kill command; the test then waits only for the Stop text,
            // not for the host to exit.
            Process.Start("kill", "-TERM " + host.Id).WaitForExit();
            Assert.True(WaitFor(printed("ArchiveService Stop")));
        }

        [Fact]
        public void ConsoleStart_ArchivesClosedItemsOnly()
        {
            Reset("true");
            var output = new StringBuilder();
            var service = Start("mono", Exe + " DEBUG", output);
            // Compared with 0L because COUNT(*) returns a long; a boxed int 0 would never be
            // equal.
            bool moved = WaitFor(() => Sql("SELECT COUNT(*) FROM Items WHERE Title = 'closed'").Equals(0L));
            // Closed in the same minute, after the run: it waits for the next run.
            Sql("INSERT INTO Items (Title, Folder, IsClosed) VALUES ('late', 'Inbox', 1)");
            // Gives the running service a second in which it could move the late item before it is
            // killed.
            Thread.Sleep(1000);
            service.Kill();
            // The captured output becomes the failure message.
            Assert.True(moved, output.ToString());
            Assert.Equal("closed", Sql("SELECT GROUP_CONCAT(Title) FROM SelraNiaArchive.Items"));
            Assert.Equal("Inbox", Sql("SELECT Folder FROM Items WHERE Title = 'open'"));
            Assert.Equal("Inbox", Sql("SELECT Folder FROM Items WHERE Title = 'late'"));
        }

        [Fact]
        public void Settings_ConvertStoredValuesAndStayCachedUntilClear()
        {
            string minute = Reset("true");
            Assert.True(SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false));
            Assert.Equal(minute, SettingsModal.Modal.GetServerSettings("ArchiveTime", ""));
            Assert.Equal("none", SettingsModal.Modal.GetServerSettings("Missing", "none"));

            Sql("UPDATE ServerSettings SET Value = 'false' WHERE Name = 'ArchiveEnabled'");
            // Still true, because the cached value hides the database change until Clear.
            Assert.True(SettingsModal.Modal.GetServerSettings("ArchiveEnabled", false));
            SettingsModal.Modal.Clear();
            Assert.False(SettingsModal.Modal.GetServerSettings("ArchiveEnabled", true));
        }

        [Fact]
        public void RunTime_IsValidOnlyForWholeHourColonMinute()
        {
            // Time is a private nested type, built from text through its string constructor.
            Type time = typeof(ArchiveService).GetNestedType("Time", BindingFlags.NonPublic);
            Func<string, object> parse = text => Activator.CreateInstance(time, text);
            Func<object, bool> isValid = value => (bool)time.GetMethod("IsValid").Invoke(value, null);

            object halfPastEight = parse("8:30");
            Assert.True(isValid(halfPastEight));
            Assert.Equal(8, time.GetProperty("Hour").GetValue(halfPastEight));
            Assert.Equal(30, time.GetProperty("Minute").GetValue(halfPastEight));
            // Each malformed text must construct without throwing yet report IsValid as false;
            // passing the text as the message names the failing case.
            foreach (string text in new[] { "ab:30", "8:xx", "8:30:00", "" })
                Assert.False(isValid(parse(text)), text);
        }

        [Fact]
        public void HourlyReset_RereadsSettingsWhileArchivingIsOff()
        {
            Reset("false");
            var service = new ArchiveService();
            MethodInfo tick = typeof(ArchiveService).GetMethod("OnTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance);
            tick.Invoke(service, null);

            Sql("UPDATE ServerSettings SET Value = 'true' WHERE Name = 'ArchiveEnabled'");
            // Sets LastResetCache two hours back through reflection. The following ticks then run
            // as if more than an hour has passed since the last reset. The final assert needs them
            // to act on the 'true' written just before, even though the first tick ran while the
            // setting was 'false'.
            typeof(ArchiveService).GetProperty("LastResetCache", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, DateTime.Now.AddHours(-2));
            tick.Invoke(service, null);
            tick.Invoke(service, null);

            Assert.Equal("closed", Sql("SELECT GROUP_CONCAT(Title) FROM SelraNiaArchive.Items"));
        }
    }
}
