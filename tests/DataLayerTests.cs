/*
 * Tests the data layer directly against the test database shared through the "setup" collection
 * fixture. One test checks which upload rows getPending returns and in what order. The other steps
 * updateStatus through a row's states and reads the row back.
 */
using System.Data;
using Xunit;

namespace bkpuloadgdrive.tests
{
    [Collection("setup")]
    public class DataLayerTests
    {
        readonly Setup setup;
        readonly bkpuloadgdrive_datalayer.bkpuloadgdrive_datalayer objDl = new bkpuloadgdrive_datalayer.bkpuloadgdrive_datalayer(Setup.Connection);

        public DataLayerTests(Setup setup)
        {
            this.setup = setup;
        }

        [Fact]
        public void GetPendingGivesTheQueuedPendingAndUploadingRowsOldestFirst()
        {
            // TRUNCATE drops rows left by earlier tests. The 'completed' and 'filenotfound' rows
            // are the ones getPending must leave out, and the NULL uri checks that a missing
            // session comes back as null.
            setup.Execute("TRUNCATE upload; INSERT INTO upload (gi_path, gi_status, gi_uri) VALUES ('a.zip', 'completed', NULL), " +
                "('b.zip', 'pending', 'http://127.0.0.1/s1'), ('c.zip', 'filenotfound', NULL), ('d.zip', 'upload', NULL), ('e.zip', 'uploading', 'http://127.0.0.1/s3')");
            var rows = objDl.getPending().Rows.Cast<DataRow>().ToList();

            Assert.Equal(new[] { "b.zip", "d.zip", "e.zip" }, rows.Select(r => r.Field<string>("gi_path")));
            Assert.Equal(new[] { "http://127.0.0.1/s1", null, "http://127.0.0.1/s3" }, rows.Select(r => r.Field<string>("gi_uri")));
        }

        [Fact]
        public void CompletedRowStaysCompletedAfterTheLateUploadingCall()
        {
            string gi_id = setup.Execute("INSERT INTO upload (gi_path) VALUES ('f.zip') RETURNING gi_id").ToString();
            objDl.updateStatus(gi_id, "pending", "http://127.0.0.1/s2", "");
            objDl.updateStatus(gi_id, "uploading", "", "41");
            objDl.updateStatus(gi_id, "completed", "", "");
            objDl.updateStatus(gi_id, "uploading", "", "100");

            Assert.Equal("completed|http://127.0.0.1/s2|100", setup.Execute(
                "SELECT gi_status || '|' || gi_uri || '|' || gi_percent FROM upload WHERE gi_id = " + gi_id));
        }
    }
}
