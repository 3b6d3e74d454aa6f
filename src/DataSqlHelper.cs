/*
 * Runs small SQL Server queries for the app and reports failures through return values or out
 * parameters rather than exceptions. The synchronous helpers use TorlevikSqlConnection with
 * Api.Zselect, and the async ones open a SqlConnection with OpenAsync. Every helper except
 * ServerNameAsync reads the connection string from Globals.config, so Config.Read must have run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using TorlevikApi;
using static TorlevikApi.Api;

namespace AlsaLia {

    /// <summary>
    /// SQL functions 
    /// </summary>
    internal static class DataSqlHelper {

        internal static async Task<string> ServerNameAsync(string connectionToSqlServer) {
            using (SqlConnection conn = new SqlConnection(connectionToSqlServer)) {
                try {
                    await conn.OpenAsync();
                } catch (Exception ex) {
                    return ex.Message;
                }
                RetZselectDirectAsync ret = await Api.ZselectDirectAsync(conn, "select @@servername as ret");
                return ret.Error == null ? ret.Result?.ToString() ?? "???" : ret.Error;
            }
        }

        /// <summary>
        /// Returns true both when the place exists and when the connection or query fails. Callers
        /// must check error before trusting the result. mpl[0] is safe because the if/else query
        /// always returns exactly one row.
        /// </summary>
        internal static bool checkMplace(string id_mplace, out string error) {
            bool ret = false;
            error = null;
            // Connection to SQL server
            using (TorlevikSqlConnection handler = new TorlevikSqlConnection(Globals.config.connectionToSqlServer)) {
                if (handler.Connection == null) {
                    error = "SQL connection : " + handler.LastError;
                    return true;
                }            
                List<TabbedPage1.MplaceForSearch> mpl = Api.Zselect<TabbedPage1.MplaceForSearch>(handler.Connection, "if exists(select * from MPLACE where m_id=@id_mplace) select cast(1 as bit) as mplace_exists else select cast(0 as bit) as mplace_exists"
                            , new TorlevikSqlParam[] { new TorlevikSqlParam("@id_mplace", id_mplace, System.Data.SqlDbType.Char) });
                if (mpl == null) {
                    error = Api.LastError;
                    return true;
                }
                ret = mpl[0].mplace_exists;
            }
            return ret;
        }
        /// <summary>
        /// Failure to open returns (false, message), while a failed query returns (true, error), so
        /// a non-null error marks failure in both cases.
        /// </summary>
        internal static async Task<(bool exists, string error)> checkMplaceAsync(string id_mplace) {
            // Connection to SQL server
            using (SqlConnection conn = new SqlConnection(Globals.config.connectionToSqlServer)) {
                try {
                    await conn.OpenAsync();
                } catch (Exception ex) {
                    return (false, ex.Message);
                }
                RetZselecTypeAsync<TabbedPage1.MplaceForSearch> ret = await Api.ZselectAsync<TabbedPage1.MplaceForSearch>(conn, "if exists(select * from MPLACE where m_id=@id_mplace) select cast(1 as bit) as mplace_exists else select cast(0 as bit) as mplace_exists"
                            , new TorlevikSqlParam[] { new TorlevikSqlParam("@id_mplace", id_mplace, System.Data.SqlDbType.Char) });
                return ret.Result == null ? (true, ret.Error) : (ret.Result[0].mplace_exists, null);
            }
        }
        
        /// <summary>
        /// Wake up the Db with a dummy sql command
        /// </summary>
        internal static async Task WakeUpAsync() {
            // Try to connect and wake up the Db
            using (SqlConnection conn = new SqlConnection(Globals.config.connectionToSqlServer)) {
                try {
                    await conn.OpenAsync();
                    await Api.ZselectAsync(conn, "select getdate()");
                } catch { ; } // No op
            }
        }

        /// <summary>
        /// Returns null when the connection or query fails, with error set. promptForSqlLite
        /// becomes true only when the connection itself failed and the local SQLite database file
        /// exists; a failed query never sets it.
        /// </summary>
        internal static List<TabbedPage1.StockForSearch> SelectInstock(string reqSql, TorlevikSqlParam[] sqlParams, out string error, out bool promptForSqlLite) {
            error = null;
            List<TabbedPage1.StockForSearch> instocks = null;
            promptForSqlLite = false;
            bool end = false;
            // Connection to SQL server
            using (TorlevikSqlConnection handler = new TorlevikSqlConnection(Globals.config.connectionToSqlServer)) {
                if (handler.Connection == null) {
                    error = "SQL connection : " + handler.LastError;
                    end = true;
                }
                if (!end) {
                    instocks = Api.Zselect<TabbedPage1.StockForSearch>(handler.Connection, reqSql, sqlParams);
                    if (instocks == null) {
                        error = Api.LastError;
                    }
                }
                else if (System.IO.File.Exists(DataSqlite.dbPath)) 
                    promptForSqlLite = true;
            }
            return instocks;
        }

    }
}
