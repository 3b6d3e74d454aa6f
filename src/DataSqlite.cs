/*
 * Copies reference data from SQL Server into a local SQLite file, and looks up location ids in
 * that file. prepareInSeparateThread splits the caller's query text, and GetSqlData runs the STOCK
 * select, plus the ARTFOU and MPLACE selects when asked, on one SQL Server connection. The rows
 * are then inserted into the given SQLite connection one table at a time. Progress and errors go
 * out through the static state property, and the final row counts are also saved in preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.SqlClient;
using SQLite;

using TorlevikApi;

using TorlevikTunnel;


namespace AlsaLia
{
    static class DataSqlite
    {
        internal static string dbPath { get; } = Path.Combine(TorlevikTunnel.PlatformMaui.Api.DefaultDirectory, "TorlevikPda.sqlite");
        /// <summary>
        /// Each assignment raises stateChanged with a null sender, even when the text does not
        /// change, so listeners see every progress step and error in order.
        /// </summary>
        internal static string state
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                stateChanged?.Invoke(null, new EventArgs());
            }
        }
        static string _state = "";
        internal static event EventHandler stateChanged;

        /// <summary>
        /// s_id is the primary key, so a second row with an existing id makes the STOCK insert
        /// throw. ARTFOU and MPLACE have no key and accept duplicate rows.
        /// </summary>
        public class STOCK
        {
            [PrimaryKey, MaxLength(10), Indexed]
            public string s_id { get; set; }
            [MaxLength(80), Indexed]
            public string s_modele { get; set; }
            [MaxLength(20), Indexed]
            public string s_cle1 { get; set; }
            [MaxLength(20), Indexed]
            public string s_cle2 { get; set; }
            [MaxLength(20), Indexed]
            public string s_cle3 { get; set; }
            public bool s_mplace { get; set; }
        }


        public class ARTFOU
        {
            [MaxLength(10), Indexed]
            public string id_art { get; set; }
            [MaxLength(20), Indexed]
            public string ref_fou { get; set; }
        }


        public class MPLACE
        {
            [MaxLength(10), Indexed]
            public string m_id { get; set; }
        }



        /// <summary>
        /// Looks up the class name of T in sqlite_master. ExecuteScalar yields null when no row
        /// matches, so a missing table gives false.
        /// </summary>
        public static bool TableExists<T>(SQLiteConnection connection)
        {
            SQLiteCommand command = connection.CreateCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=?", typeof(T).Name);
            return command.ExecuteScalar<string>() != null;
        }


        // chargement de la table locale sqlite des articles
        public static void PrepareInSeparateThread(SQLiteConnection sqliteConn, string reqSql)
        {
            // The activity indicator is switched off after the load in both cases: when it
            // succeeds, and when it stops on a reported error, because those error paths return
            // normally.
            prepareInSeparateThread(sqliteConn, reqSql);
            Globals.tabbedPage1.setActivityIndicatorSqlite(false);
        }
        static void prepareInSeparateThread(SQLiteConnection sqliteConn, string reqSql)
        {
            // Blank lines are dropped, so the first non-empty line is the STOCK query. The second
            // line is used for ARTFOU only when it begins with lowercase "select". For example,
            // "select…STOCK\r\n\r\nselect…ARTFOU" gives two queries, while a second line starting
            // with "SELECT" is ignored.
            string[] lines = reqSql.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            var reqSqlStock = lines[0];
            string? reqSqlArtfou = null;
            if (lines.Length > 1 && lines[1].StartsWith("select"))
                reqSqlArtfou = lines[1];

            string? reqSqlMplace = null;
            if (Globals.Mplace)
                reqSqlMplace = "select m_id from MPLACE";

            // All SQL Server reads finish before any SQLite write, so a failed select leaves the
            // local tables as they were.
            RetGetSqlData retq = GetSqlData(reqSqlStock, reqSqlArtfou, reqSqlMplace);
            if (retq.state != null)
            {
                state = retq.state;
                return;
            }

            try
            {
                state = Api.Iif_langue(Globals.langue, "STOCK aktuallisierung...", "updating STOCK...", "STOCK updaten...", "mise à jour STOCK...");
                // InsertAll with runInTransaction true inserts the whole list in one transaction,
                // so an error rolls back only this table's rows.
                sqliteConn.InsertAll(retq.lStock!, true);
            }
            catch (SQLiteException ex)
            {
                state = "Insert STOCK : " + ex.Message;
                return;
            }
            catch (Exception ex)
            {
                state = "Insert STOCK : " + ex.Message;
                return;
            }

            if (retq.lArtfou != null)
            {
                try
                {
                    state = Api.Iif_langue(Globals.langue, "ARTFOU aktuallisierung...", "updating ARTFOU...", "ARTFOU updaten...", "mise à jour ARTFOU...");
                    sqliteConn.InsertAll(retq.lArtfou!, true);
                }
                catch (SQLiteException ex)
                {
                    state = "Insert ARTFOU : " + ex.Message;
                    return;
                }
                catch (Exception ex)
                {
                    state = "Insert ARTFOU : " + ex.Message;
                    return;
                }
            }

            if (retq.lMplace != null)
            {
                try
                {
                    state = Api.Iif_langue(Globals.langue, "MPLACE aktuallisierung...", "updating MPLACE...", "MPLACE updaten...", "mise à jour MPLACE...");
                    sqliteConn.InsertAll(retq.lMplace!, true);
                }
                catch (SQLiteException ex)
                {
                    state = "Insert MPLACE : " + ex.Message;
                    return;
                }
                catch (Exception ex)
                {
                    state = "Insert MPLACE : " + ex.Message;
                    return;
                }
            }

            try
            {
                // Reached only after every insert succeeded; the caller's connection is closed and
                // disposed here and must not be used afterwards.
                sqliteConn?.Close();
                sqliteConn?.Dispose();
            }
            catch
            {
            }

            // For example, 1200 stock rows and 300 ARTFOU rows with locations off give "#STOCK =
            // 1200 | #ARTFOU = 300".
            state = $"#STOCK = {retq.lStock!.Count}"
                  + (retq.lArtfou != null ? $" | #ARTFOU = {retq.lArtfou.Count}" : "")
                  + (retq.lMplace != null ? $" | #MPLACE = {retq.lMplace.Count}" : "");
            Microsoft.Maui.Storage.Preferences.Set("sqliteState", state);
        }

        /// <summary>
        /// Stops at the first failed select and puts a prefixed message in state. A null state
        /// means every requested list is non-null.
        /// </summary>
        private static RetGetSqlData GetSqlData(string reqSqlStock, string? reqSqlArtfou, string? reqSqlMplace)
        {
            RetGetSqlData ret = new RetGetSqlData();

            using (var cnx = new TorlevikSqlConnection(Globals.config.connectionToSqlServer))
            {
                if (cnx.Connection == null)
                {
                    ret.state = "SQL connection : " + cnx.LastError;
                    return ret;
                }

                ret.lStock = Api.Zselect<STOCK>(cnx.Connection, reqSqlStock);
                if (ret.lStock == null)
                {
                    ret.state = "Select STOCK : " + Api.LastError;
                    return ret;
                }

                if (reqSqlArtfou != null)
                {
                    ret.lArtfou = Api.Zselect<ARTFOU>(cnx.Connection, reqSqlArtfou);
                    if (ret.lArtfou == null)
                    {
                        ret.state = "Select ARTFOU : " + Api.LastError;
                        return ret;
                    }
                }

                if (reqSqlMplace != null)
                {
                    ret.lMplace = Api.Zselect<MPLACE>(cnx.Connection, reqSqlMplace);
                    if (ret.lMplace == null)
                    {
                        ret.state = "Select MPLACE : " + Api.LastError;
                        return ret;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Each call opens its own connection on dbPath. EXISTS always yields one row, so q[0] is
        /// present. Any exception, such as a missing MPLACE table, returns false with error set, so
        /// callers must check error before trusting false.
        /// </summary>
        internal static bool checkMplace(string id_mplace, out string error)
        {
            error = null;
            bool ret = false;

            try
            {
                using (SQLiteConnection sqliteConn = new SQLiteConnection(dbPath, storeDateTimeAsTicks: true))
                {
                    var q = sqliteConn.Query<TabbedPage1.MplaceForSearch>("select exists(select * from MPLACE where m_id=?) as mplace_exists", id_mplace);
                    ret = q[0].mplace_exists;   // 0 = not exist, 1 = exist
                }
            }
            catch (SQLiteException ex)
            {
                error = ex.Message;
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return ret;
        }



        /// <summary>
        /// state is null on success. A list is null when its query was not requested or was never
        /// reached.
        /// </summary>
        public class RetGetSqlData
        {
            public List<STOCK>? lStock;
            public List<ARTFOU>? lArtfou;
            public List<MPLACE>? lMplace;
            public string? state;
        }
    }
}
