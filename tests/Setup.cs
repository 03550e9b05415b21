using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace bkpuloadgdrive.tests
{
    [CollectionDefinition("setup")]
    public class SetupCollection : ICollectionFixture<Setup> { }

    public record DriveFile(string Id, string Name, List<string> Parents);

    // The database bkpuloadgdrive_test from src/schema.sql with customer 4711, the Drive stand-in on
    // 127.0.0.1:8766 with an empty storage, and the built program with stubs/Credential and a drive.config.
    public class Setup : IDisposable
    {
        public const string Connection = "Host=127.0.0.1;Username=postgres;Password=postgres;Database=bkpuloadgdrive_test";
        public const string CustId = "4711";
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        static readonly string Build = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
        public readonly string ProgramDir = Path.Combine(Root, "src", Build);
        public readonly string Work = Directory.CreateTempSubdirectory("bkpuloadgdrive-tests").FullName;
        public string Storage => Path.Combine(Work, "storage");
        public readonly ConcurrentQueue<string> DriveLog = new ConcurrentQueue<string>();
        readonly Process drive;

        public Setup()
        {
            // These run on the postgres database, because PostgreSQL cannot drop the database a
            // session is connected to.
            foreach (var sql in new[] { "DROP DATABASE IF EXISTS bkpuloadgdrive_test", "CREATE DATABASE bkpuloadgdrive_test" })
                Run(Connection.Replace("bkpuloadgdrive_test", "postgres"), sql);
            Execute(File.ReadAllText(Path.Combine(Root, "src/schema.sql")));
            Execute("INSERT INTO customer (cust_id) VALUES ($1)", CustId);
            // Every state that an upload row passes through, in order.
            Execute("CREATE TABLE upload_history (n serial, gi_id integer, gi_status text, gi_percent integer)");
            Execute("CREATE FUNCTION log_upload() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN " +
                "INSERT INTO upload_history (gi_id, gi_status, gi_percent) VALUES (NEW.gi_id, NEW.gi_status, NEW.gi_percent); RETURN NEW; END $$");
            // The trigger fires AFTER UPDATE only, so the INSERT that queues a row is not logged,
            // and a row's history begins with its first update.
            Execute("CREATE TRIGGER log_upload AFTER UPDATE ON upload FOR EACH ROW EXECUTE FUNCTION log_upload()");

            Directory.CreateDirectory(Path.Combine(ProgramDir, "Credential"));
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs/Credential")))
                File.Copy(file, Path.Combine(ProgramDir, "Credential", Path.GetFileName(file)), true);
            File.WriteAllText(Path.Combine(ProgramDir, "drive.config"),
                "<appSettings><add key=\"DriveBaseUri\" value=\"http://127.0.0.1:8766/drive/v3/\" /></appSettings>");
            drive = Start(Path.Combine(Root, "stubs/GoogleDrive"), DriveLog, "dotnet",
                Path.Combine(Root, "stubs/GoogleDrive", Build, "GoogleDrive.dll"), "--urls", "http://127.0.0.1:8766", "--Storage", Storage);
            using var http = new HttpClient();
            WaitFor(() => http.GetAsync("http://127.0.0.1:8766/").ContinueWith(t => t.IsCompletedSuccessfully).Result);
        }

        /// <summary>
        /// Walks up from the test output until src/schema.sql is found. The trailing slash is
        /// trimmed so GetDirectoryName moves to the parent and does not return the same folder.
        /// </summary>
        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "src/schema.sql")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        public static Process Start(string workingDirectory, ConcurrentQueue<string> output, string fileName, params string[] args)
        {
            // Only standard output is redirected; standard error stays on the test runner's
            // console.
            var process = Process.Start(new ProcessStartInfo(fileName, args) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true });
            // A null Data marks the end of the stream, so it is not queued.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        // Runs the program as the start command does, until done() holds.
        public void RunProgram(Func<bool> done)
        {
            // The program's output goes into a throwaway queue, and the connection string is
            // passed as its argument.
            using var program = Start(ProgramDir, new ConcurrentQueue<string>(), "dotnet", "bkpuloadgdrive.dll", Connection);
            // Kill(true) ends the whole process tree even when WaitFor fails, so no instance is
            // left running for the next test to find.
            try { WaitFor(done); }
            finally { program.Kill(true); program.WaitForExit(); }
        }

        public static void WaitFor(Func<bool> done)
        {
            // Polls every 200 ms for up to 90 seconds, and checks done once before the first
            // sleep.
            for (var until = DateTime.Now.AddSeconds(90); !done(); Thread.Sleep(200))
                Assert.True(DateTime.Now < until, "timed out");
        }

        public object Execute(string sql, params object[] values) => Run(Connection, sql, values);

        static object Run(string connection, string sql, params object[] values)
        {
            using var con = new NpgsqlConnection(connection);
            using var cmd = new NpgsqlCommand(sql, con);
            // The parameters carry no names, so they bind in order to $1, $2 and so on in the SQL.
            foreach (var value in values) cmd.Parameters.Add(new NpgsqlParameter { Value = value });
            con.Open();
            // Gives the first column of the first row, null when there is no row, and DBNull for
            // an SQL NULL.
            return cmd.ExecuteScalar();
        }

        // The stand-in's folders and files, as it keeps them.
        public List<DriveFile> DriveFiles() =>
            JsonSerializer.Deserialize<List<DriveFile>>(File.ReadAllText(Path.Combine(Storage, "files.json")), JsonSerializerOptions.Web);

        public void Dispose()
        {
            drive.Kill(true);
            drive.WaitForExit();
            Directory.Delete(Work, true);
        }
    }
}
