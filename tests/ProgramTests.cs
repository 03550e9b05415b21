using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace bkpuloadgdrive.tests
{
    // The built program, run as the start command runs it, against PostgreSQL and the Drive stand-in.
    [Collection("setup")]
    public class ProgramTests
    {
        readonly Setup setup;

        public ProgramTests(Setup setup)
        {
            this.setup = setup;
            // xUnit builds a new instance for each test, so this runs before every test and makes
            // AccountRecorded wait for this run's write rather than an earlier one.
            setup.Execute("UPDATE customer SET user_email = NULL");
        }

        /// <summary>
        /// Execute gives DBNull for a NULL email, which is not a string, so this turns true only
        /// once an email is written.
        /// </summary>
        bool AccountRecorded() => setup.Execute("SELECT user_email FROM customer") is string;

        [Fact]
        public void RecordsTheDriveAccountAndItsQuota()
        {
            setup.RunProgram(AccountRecorded);

            long usage = Directory.GetFiles(setup.Storage).Where(f => Path.GetExtension(f) == "").Sum(f => new FileInfo(f).Length);
            Assert.Equal("Backup User|backup.user@example.com|http://127.0.0.1:8765/photo/backup.user.png|16106127360|" + usage,
                setup.Execute("SELECT concat_ws('|', user_name, user_email, user_photo, quota_limit, quota_usage) FROM customer"));
        }

        [Fact]
        public void ASecondStartSaysItIsAlreadyRunningAndExits()
        {
            var second = new ConcurrentQueue<string>();
            // The second start is made only once the first has recorded the account, so the first
            // is surely up and running.
            setup.RunProgram(() =>
            {
                if (!AccountRecorded()) return false;
                // From another session, as from another terminal.
                using var process = Setup.Start(setup.ProgramDir, second, "setsid", "dotnet", "bkpuloadgdrive.dll", Setup.Connection);
                // The timed wait asserts that the second instance exits by itself. The untimed
                // wait then lets the redirected output finish reaching the queue before it is
                // compared.
                Assert.True(process.WaitForExit(30000));
                process.WaitForExit();
                return true;
            });

            Assert.Equal(new[] { "bkpuloadgdrive is already running! Exiting the application." }, second);
        }

        [Fact]
        public void NewBackupGoesUpInThreeChunksIntoBackup()
        {
            // 25,000,000 bytes in chunks of 10,240,000 make the three ranges checked below. The
            // percents are 10,240,000 / 25,000,000 = 40.96, which becomes 41, and 20,480,000 /
            // 25,000,000 = 81.92, which becomes 82.
            var (zip, bytes) = MakeZip("db_20261201.zip", 25000000);
            int first = Queue(zip), second = Queue(MakeZip("db_20261202.zip", 1000).path);
            setup.RunProgram(() => Status(second) == "completed|100");

            // upload_history logs only updates, so the queued 'upload' state is absent.
            // 'completed|82' followed by 'completed|100' is the late progress call that
            // updateStatus does not let reopen the row.
            Assert.Equal("pending|,uploading|41,uploading|82,completed|82,completed|100", setup.Execute(
                "SELECT string_agg(gi_status || '|' || coalesce(gi_percent::text, ''), ',' ORDER BY n) FROM upload_history WHERE gi_id = $1", first));
            Assert.Equal(new[] { "0-10239999/25000000", "10240000-20479999/25000000", "20480000-24999999/25000000" },
                Puts(setup.Execute("SELECT gi_uri FROM upload WHERE gi_id = $1", first)));
            Assert.Equal(bytes, Stored(InFolder("Backup").Single(f => f.Name == "db_20261201.zip")));
            Assert.Contains(InFolder("Backup"), f => f.Name == "db_20261202.zip");
            Assert.NotNull(InFolder("Archive"));
            // A backup that is not full keeps its local file.
            Assert.True(File.Exists(zip));
        }

        [Fact]
        public void FullBackupArchivesTheEarlierOnesThenDeletesArchiveAndTheLocalFile()
        {
            var (earlier, _) = MakeZip("db_20261203.zip", 1000);
            var (full, bytes) = MakeZip("db_full_20261204.zip", 3000000);
            // Only requests logged after this point belong to this test.
            int from = setup.DriveLog.Count;
            Queue(earlier);
            int gi_id = Queue(full);
            setup.RunProgram(() => Status(gi_id) == "completed|100");

            var log = setup.DriveLog.Skip(from).ToList();
            // FindIndex gives -1 when no PATCH was logged, which fails the range check. Otherwise
            // the first PATCH must come before the last upload-session POST.
            Assert.InRange(log.FindIndex(l => l.StartsWith("PATCH")), 0, log.FindLastIndex(l => l.StartsWith("POST /upload")));
            Assert.Equal(bytes, Stored(Assert.Single(InFolder("Backup"), f => f.Name == "db_full_20261204.zip")));
            Assert.Null(InFolder("Archive"));
            Assert.DoesNotContain(setup.DriveFiles(), f => f.Name == "db_20261203.zip");
            Assert.False(File.Exists(full));
            Assert.True(File.Exists(earlier));
        }

        // A row left 'uploading' is one whose run was interrupted after a chunk.
        [Theory, InlineData("pending"), InlineData("uploading")]
        public async Task RowLeftPendingOrUploadingResumesItsSessionWithTheMissingBytesOnly(string status)
        {
            // The status goes into the name so each theory case works on its own file.
            var (zip, bytes) = MakeZip("db_20261205_" + status + ".zip", 25000000);
            // The session as an interrupted run leaves it: its first chunk is on the stand-in.
            using var http = Drive();
            var session = (await http.PostAsync("http://127.0.0.1:8766/upload/drive/v3/files?uploadType=resumable",
                JsonContent.Create(new { name = Path.GetFileName(zip) }))).Headers.Location.ToString();
            // Sends bytes 0 to 10239999 by hand, as a run interrupted after its first chunk would
            // leave them.
            var put = new HttpRequestMessage(HttpMethod.Put, session) { Content = new ByteArrayContent(bytes, 0, 10240000) };
            put.Content.Headers.ContentRange = new ContentRangeHeaderValue(0, 10239999, 25000000);
            await http.SendAsync(put);

            int gi_id = Queue(zip, status, session);
            setup.RunProgram(() => Status(gi_id) == "completed|100");

            Assert.Equal(new[] { "0-10239999/25000000", "*/25000000", "10240000-20479999/25000000", "20480000-24999999/25000000" }, Puts(session));
            Assert.Equal(bytes, Stored(setup.DriveFiles().Single(f => f.Name == Path.GetFileName(zip))));
        }

        [Fact]
        public async Task FullBackupIsLeftQueuedWhileTheCustomerFolderHoldsTwoArchives()
        {
            int first = Queue(MakeZip("db_20261207.zip", 1000).path);
            setup.RunProgram(() => Status(first) == "completed|100");
            using var http = Drive();
            // The customer's folder is the one whose name ends in "_4711".
            var customer = setup.DriveFiles().Single(f => f.Name.EndsWith("_" + Setup.CustId));
            // The first run has already made one Archive folder, so this adds a second under the
            // same customer folder.
            var second = await (await http.PostAsync("http://127.0.0.1:8766/drive/v3/files", JsonContent.Create(new
                { name = "Archive", mimeType = "application/vnd.google-apps.folder", parents = new[] { customer.Id } }))).Content.ReadFromJsonAsync<DriveFile>();
            try
            {
                var (full, _) = MakeZip("db_full_20261208.zip", 1000);
                // The later row names a file that is never made, so its turn to 'filenotfound|' is
                // the signal that the run has reached a row after the full backup.
                int gi_id = Queue(full), after = Queue(Path.Combine(setup.Work, "db_20261209.zip"), "pending");
                setup.RunProgram(() => Status(after) == "filenotfound|");

                Assert.Equal("upload|", Status(gi_id));
                Assert.True(File.Exists(full));
            }
            finally
            {
                // Removes the row left queued and the extra Archive folder, so later tests find
                // the customer folder with one Archive.
                setup.Execute("DELETE FROM upload WHERE gi_status = 'upload'");
                await http.DeleteAsync("http://127.0.0.1:8766/drive/v3/files/" + second.Id);
            }
        }

        [Fact]
        public void MissingFileIsMarkedFileNotFoundWithoutAnUploadSession()
        {
            // This path is never created.
            int from = setup.DriveLog.Count, gi_id = Queue(Path.Combine(setup.Work, "db_20261206.zip"));
            setup.RunProgram(() => Status(gi_id) == "filenotfound|");

            Assert.DoesNotContain(setup.DriveLog.Skip(from), l => l.StartsWith("POST /upload"));
        }

        HttpClient Drive()
        {
            var http = new HttpClient();
            var token = JsonDocument.Parse(File.ReadAllText(Path.Combine(setup.ProgramDir, "Credential/Google.Apis.Auth.OAuth2.Responses.TokenResponse-user")));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.RootElement.GetProperty("access_token").GetString());
            return http;
        }

        (string path, byte[] bytes) MakeZip(string name, int size)
        {
            var bytes = new byte[size];
            // Random content makes a misplaced or missing chunk show up in the byte comparison
            // with the stored file.
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(setup.Work, name), bytes);
            return (Path.Combine(setup.Work, name), bytes);
        }

        /// <summary>
        /// Defaults to a freshly queued 'upload' row with no session, and returns the new gi_id.
        /// </summary>
        int Queue(string path, string status = "upload", string uri = null) =>
            (int)setup.Execute("INSERT INTO upload (gi_path, gi_status, gi_uri) VALUES ($1, $2, $3) RETURNING gi_id", path, status, (object)uri ?? DBNull.Value);

        /// <summary>
        /// Gives for example "completed|100", or "filenotfound|" when gi_percent is NULL.
        /// </summary>
        string Status(int gi_id) => (string)setup.Execute("SELECT gi_status || '|' || coalesce(gi_percent::text, '') FROM upload WHERE gi_id = $1", gi_id);

        // The byte range of each PUT that the stand-in took on the session.
        IEnumerable<string> Puts(object session) =>
            setup.DriveLog.Where(l => l.StartsWith("PUT " + new Uri((string)session).PathAndQuery + " bytes ")).Select(l => l.Split(' ')[3]);

        byte[] Stored(DriveFile file) => File.ReadAllBytes(Path.Combine(setup.Storage, file.Id));

        // What lies in the customer's folder's subfolder; null where there is no such subfolder.
        List<DriveFile> InFolder(string name)
        {
            var files = setup.DriveFiles();
            // Assert.Single fails the test unless exactly one customer folder exists.
            var customer = Assert.Single(files, f => f.Name.EndsWith("_" + Setup.CustId));
            // SingleOrDefault throws if the customer folder holds two folders of this name, which
            // is why the two-Archive test removes its extra one.
            var folder = files.SingleOrDefault(f => f.Name == name && f.Parents.Contains(customer.Id));
            return folder == null ? null : files.Where(f => f.Parents.Contains(folder.Id)).ToList();
        }
    }
}
