/*
 * Reads and writes the customer and upload tables in PostgreSQL. Each public method opens its own
 * connection from the stored connection string, runs one statement and disposes the connection, so
 * no connection or transaction is shared between calls. getCustId reads a customer id, and
 * updateUserDtl writes the account and quota to every customer row, since its UPDATE has no WHERE
 * clause. getPending lists the upload rows still to be sent, and updateStatus records the progress
 * of one of them. Numeric values arrive as strings and pass through number, so null or empty
 * becomes SQL NULL.
 */
using System;
using System.Data;
using Npgsql;

namespace bkpuloadgdrive_datalayer
{
    public class bkpuloadgdrive_datalayer
    {
        private readonly string connectionString;

        public bkpuloadgdrive_datalayer(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public string getCustId()
        {
            using (var con = new NpgsqlConnection(connectionString))
            using (var cmd = new NpgsqlCommand("SELECT cust_id FROM customer LIMIT 1", con))
            {
                con.Open();
                // With no customer row, ExecuteScalar gives null and the cast keeps it null; a
                // NULL cust_id comes back as DBNull, which the cast rejects with an exception.
                return (string)cmd.ExecuteScalar();
            }
        }

        public void updateUserDtl(string name, string email, string photo, string limit, string usage)
        {
            // A limit such as 16106127360 is larger than int can hold, hence the Int64 parameters;
            // a non-numeric limit or usage makes long.Parse throw before any SQL runs.
            execute("UPDATE customer SET user_name = @name, user_email = @email, user_photo = @photo, quota_limit = @limit, quota_usage = @usage",
                new NpgsqlParameter("name", (object)name ?? DBNull.Value),
                new NpgsqlParameter("email", (object)email ?? DBNull.Value),
                new NpgsqlParameter("photo", (object)photo ?? DBNull.Value),
                new NpgsqlParameter("limit", number(limit)) { DbType = DbType.Int64 },
                new NpgsqlParameter("usage", number(usage)) { DbType = DbType.Int64 });
        }

        public DataTable getPending()
        {
            var dt = new DataTable();
            using (var con = new NpgsqlConnection(connectionString))
            using (var da = new NpgsqlDataAdapter("SELECT gi_id, gi_path, gi_status, gi_uri FROM upload WHERE gi_status IN ('upload', 'pending', 'uploading') ORDER BY gi_id", con))
            {
                da.Fill(dt);
            }
            return dt;
        }

        // An empty uri or percent keeps the stored value. The Drive library reports its last
        // progress (100) after the response, so a completed row stays completed.
        public void updateStatus(string gi_id, string status, string uri, string percent)
        {
            // Example: pending with uri s2, then uploading 41, completed and uploading 100 leaves
            // completed, s2 and 100. The CASE keeps the status, but the percent is still taken. An
            // unknown gi_id updates no row and raises no error; a non-numeric one makes int.Parse
            // throw.
            execute("UPDATE upload SET gi_status = CASE WHEN gi_status = 'completed' THEN gi_status ELSE @status END, " +
                    "gi_uri = COALESCE(@uri, gi_uri), gi_percent = COALESCE(@percent, gi_percent) WHERE gi_id = @id",
                new NpgsqlParameter("status", status),
                new NpgsqlParameter("uri", uri == "" ? DBNull.Value : (object)uri) { DbType = DbType.String },
                new NpgsqlParameter("percent", number(percent)) { DbType = DbType.Int64 },
                new NpgsqlParameter("id", int.Parse(gi_id)));
        }

        private static object number(string value)
        {
            // "41" gives 41L, while null or "" gives DBNull, which is what lets the COALESCE calls
            // keep a stored value.
            return string.IsNullOrEmpty(value) ? DBNull.Value : (object)long.Parse(value);
        }

        private void execute(string sql, params NpgsqlParameter[] parameters)
        {
            using (var con = new NpgsqlConnection(connectionString))
            using (var cmd = new NpgsqlCommand(sql, con))
            {
                // The parameters are attached before Open, and the connection is released when the
                // using block ends, even if ExecuteNonQuery throws.
                cmd.Parameters.AddRange(parameters);
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }
    }
}
