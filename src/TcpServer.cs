/*
 * Runs a TCP command server on port 10101 for a remote client that sends text commands ending in
 * "<EOF>" and gets back one reply string per command. Start creates the listening Server and
 * records the outcome in Status. ClientConnect attaches ReadData and OnClose to each new
 * connection. ReadData picks a branch by command prefix, then writes configuration, creates
 * folders, lists, deletes or uploads .mxml files into a SQL Server temporary table, or rebuilds
 * the local SQLite catalog on a background thread. It shares state through Globals (config, Mplace
 * flags, the tabbed page) and DataSqlite. Stop closes the server so a later Start can open a new
 * one.
 */
using TorlevikApi;
using TorlevikClientServer;
using Microsoft.Data.SqlClient;
using TorlevikTunnel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Threading;
using SQLite;


namespace AlsaLia
{
    /// <summary>
    /// Holds at most one listening Server at a time and exposes the outcome of the last Start call
    /// as text.
    /// </summary>
    public class TcpServer
    {
        /// <summary>
        /// Null before the first successful Start, after a failed Start and after Stop; Start only
        /// creates a new Server while this is null.
        /// </summary>
        Server? server;

        /// <summary>
        /// Reports only what Start did; it is not changed by Stop or by client traffic.
        /// </summary>
        internal string status = "Not started";
        public string Status
        {
            get
            {
                return this.status;
            }
        }

        /// <summary>
        /// Calling Start while a server already exists creates nothing and only refreshes the
        /// status text with the port. If construction throws, server stays null and the method
        /// returns early, so a later call tries again.
        /// </summary>
        public void Start()
        {
            if (server == null)
            {
                try
                {
                    server = new Server(10101, new ClientEvent(this.ClientConnect));
                }
                catch (System.Net.Sockets.SocketException se)
                {
                    // Socket failures are reported as the socket error code, then the message,
                    // then " / " and the inner message when there is one.
                    status = se.SocketErrorCode.ToString() + " " + se.Message + (se.InnerException != null ? " / " + se.InnerException.Message : "");
                    return;
                }
                catch (System.Exception ex)
                {
                    status = ex.Message + (ex.InnerException != null ? " / " + ex.InnerException.Message : "");
                    return;
                }
            }

            // Reached after a successful creation or when the server was already running.
            this.status = "OK port=" + server.Port.ToString();
        }

        public void Stop()
        {
            if (server != null)
            {
                server.Close();
                // Clearing the field lets the next Start create a fresh Server.
                server = null;
            }
        }

        /// <summary>
        /// Called for each incoming connection. The same "&lt;EOF&gt;" marker is stripped again by
        /// ReadData.
        /// </summary>
        bool ClientConnect(Server serv, ClientInfo new_client)
        {
            new_client.Delimiter = "<EOF>";
            new_client.OnRead += new ConnectionRead(this.ReadData);
            new_client.OnClose += new ConnectionClosed(this.OnClose);

            // Returning false would refuse the client.
            return true;                    // Return true to accept this client.  Return false to close the connection
        }

        /// <summary>
        /// Reports whether path resolves to baseDir or to something under it; an empty baseDir
        /// means the current directory. The separator is appended before the prefix test so that a
        /// sibling folder does not pass: with root "/data/docs", the path "/data/docs2/a" is
        /// compared against "/data/docs/" and fails. The comparison is ordinal, so it is
        /// case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string full = Path.GetFullPath(path);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The folder itself counts as inside, and this must be tested before the separator
                // is added.
                if (full == root) return true;
                root += Path.DirectorySeparatorChar;
            }
            return full.StartsWith(root, StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes the handlers added in ClientConnect. Delegates built from the same instance and
        /// method compare equal, so the new instances here remove the originals.
        /// </summary>
        void OnClose(ClientInfo ci)
        {
            ci.OnRead -= new ConnectionRead(this.ReadData);
            ci.OnClose -= new ConnectionClosed(this.OnClose);
        }

        /// <summary>
        /// Branches on the command prefix. Each Substring offset equals the length of its prefix
        /// (11, 14, 10, 10, 15), so renaming a prefix means changing its offset too. "ListXmls" has
        /// no "=" and matches any text that starts with it.
        /// </summary>
        void ReadData(ClientInfo ci, string text)
        {
            // Removes every occurrence of the marker, not just a trailing one.
            text = text.Replace("<EOF>", "");

            // Stays null while no step has failed; the PrepareCatalog branch tests for null to
            // decide whether to go on to the next step.
            string? retour = null;

            if (text.StartsWith("SendConfig="))
            {
                try
                {
                    // Overwrites the whole file (append is false) in UTF-8. The config is then
                    // re-read so later commands use the new directory and connection string.
                    using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(TorlevikTunnel.PlatformMaui.Api.DefaultDirectory, "TorlevikPda.cfg"), false, System.Text.Encoding.UTF8))
                    {
                        sw.WriteLine(text.Substring(11));
                    }
                    Globals.config = Config.Read();
                    retour = "OK";
                }
                catch (System.Exception ex)
                {
                    retour = ex.Message;
                }
            }
            else if (text.StartsWith("CreatreSubDir="))
            {
                try
                {
                    // The requested name is relative to MyDocuments and is rejected if it resolves
                    // outside that folder, for example through "..".
                    string sBase = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                    string sDir = System.IO.Path.Combine(sBase, text.Substring(14));
                    if (!IsInsideFolder(sBase, sDir))
                    {
                        retour = "Invalid directory : " + text.Substring(14);
                    }
                    else
                    {
                        // An existing folder is not an error; the reply is still "OK".
                        if (!Directory.Exists(sDir))
                        {
                            Directory.CreateDirectory(sDir);
                        }
                        retour = "OK";
                    }
                }
                catch (System.Exception ex)
                {
                    retour = ex.Message;
                }
            }
            else if (text.StartsWith("ListXmls"))
            {
                try
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // Searches only the top level of the configured folder. The reply is "OK"
                    // followed by "|" and Api.JustStem of each file, or just "OK" when there are
                    // none.
                    string[] files = Directory.GetFiles(Globals.config.dir, "*.mxml");
                    for (int i = 0; i < files.Length; i++)
                    {
                        sb.Append("|" + Api.JustStem(files[i]));
                    }
                    retour = "OK" + sb.ToString();
                }
                catch (System.Exception ex)
                {
                    retour = ex.Message;
                }
            }
            else if (text.StartsWith("UploadXml="))
            {
                try
                {
                    // The client sends the name without the ".mxml" extension; it is added here
                    // and the result must stay inside the configured folder.
                    string nomXml = Path.Combine(Globals.config.dir, text.Substring(10) + ".mxml");
                    if (!IsInsideFolder(Globals.config.dir, nomXml))
                    {
                        retour = "Invalid file name : " + text.Substring(10);
                    }
                    else if (!File.Exists(nomXml))
                    {
                        retour = "File not found : " + nomXml;
                    }
                    else
                    {
                        // A name starting with "##" makes a SQL Server global temporary table. The
                        // full name is sent back after "OK" so the client can refer to it.
                        string sTab = "##PTDROID_" + Api.Ident();
                        try
                        {
                            using (Microsoft.Data.SqlClient.SqlConnection conn = new Microsoft.Data.SqlClient.SqlConnection(Globals.config.connectionToSqlServer))
                            {
                                // Only the first table of the loaded DataSet is used. Errors while
                                // loading are caught below as "SQL error".
                                DataSet ds = Api.DataSetFromXmlFile(nomXml);

                                // On verifie si les colonnes id_mplace,id_mplace2.. sont utilisées
                                if (!Globals.Mplace && ds.Tables[0].Columns.Contains("id_mplace"))
                                {
                                    // Location columns are dropped when location support is off,
                                    // so the CREATE TABLE below leaves out their matching columns.
                                    ds.Tables[0].Columns.Remove("id_mplace");
                                }
                                if (!Globals.Mplace && ds.Tables[0].Columns.Contains("id_mplace2"))
                                {
                                    ds.Tables[0].Columns.Remove("id_mplace2");
                                }
                                // The stock column is never uploaded.
                                if (ds.Tables[0].Columns.Contains("stock")) ds.Tables[0].Columns.Remove("stock");

                                string moreColumns = "";
                                // SqlBulkCopy without column mappings matches columns by position,
                                // so the columns added here must follow the order of the
                                // DataTable's columns after the removals above.
                                if (ds.Tables[0].Columns.Contains("q")) moreColumns += ",q decimal(20,10),id char(10)";
                                if (ds.Tables[0].Columns.Contains("id_mplace")) moreColumns += ",id_mplace char(10),id_mplace2 char(10),lib_mplace varchar(MAX),lib_mplace2 varchar(MAX),id_depot char(10),id_depot2 char(10)";

                                // For a file with a q column and no location columns this gives
                                // "CREATE TABLE ##PTDROID_… (cle varchar(MAX),q decimal(20,10),id
                                // char(10))".
                                string sql = string.Format("CREATE TABLE {0} (cle varchar(MAX){1})", sTab, moreColumns);
                                conn.Open();
                                using (Microsoft.Data.SqlClient.SqlCommand cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, conn))
                                {
                                    cmd.ExecuteNonQuery();
                                }
                                using (Microsoft.Data.SqlClient.SqlBulkCopy sqlBulkCopy = new Microsoft.Data.SqlClient.SqlBulkCopy(conn, Microsoft.Data.SqlClient.SqlBulkCopyOptions.Default, null))
                                {
                                    sqlBulkCopy.DestinationTableName = sTab;
                                    sqlBulkCopy.WriteToServer(ds.Tables[0]);
                                }
                                // After loading, location ids that have no row in MPLACE are set
                                // to null. Then the label and depot columns of both locations are
                                // filled from the matching MPLACE row.
                                if (ds.Tables[0].Columns.Contains("id_mplace"))
                                {
                                    using (Microsoft.Data.SqlClient.SqlCommand cmd2 = new Microsoft.Data.SqlClient.SqlCommand(string.Format("update {0} set id_mplace=null where not exists(select * from MPLACE where {0}.id_mplace COLLATE DATABASE_DEFAULT = mplace.m_id COLLATE DATABASE_DEFAULT) \r\n" +
                                       "update {0} set id_mplace2=null where not exists(select * from MPLACE where {0}.id_mplace2 COLLATE DATABASE_DEFAULT = mplace.m_id COLLATE DATABASE_DEFAULT) \r\n" +
                                       "update {0} set lib_mplace=mplace.m_nom,id_depot=mplace.m_id_depot from MPLACE where ({0}.id_mplace COLLATE DATABASE_DEFAULT = mplace.m_id COLLATE DATABASE_DEFAULT) and ({0}.id_mplace is not null)" +
                                       "update {0} set lib_mplace2=mplace.m_nom,id_depot2=mplace.m_id_depot from MPLACE where ({0}.id_mplace2 COLLATE DATABASE_DEFAULT = mplace.m_id COLLATE DATABASE_DEFAULT) and ({0}.id_mplace2 is not null)", sTab),
                                       conn))
                                    {
                                        cmd2.ExecuteNonQuery();
                                    }
                                }
                                // Reply format is "OK" immediately followed by the table name,
                                // with no separator.
                                retour = "OK" + sTab;
                                conn.Close();
                            }
                        }
                        catch (Microsoft.Data.SqlClient.SqlException sqlx)
                        {
                            retour = "SQL error : " + sqlx.Message;
                        }
                        catch (System.Exception ex)
                        {
                            // Non-SQL failures inside the upload, such as XML loading errors, get
                            // the same "SQL error : " prefix.
                            retour = "SQL error : " + ex.Message;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Catches failures while building or checking the path, such as invalid
                    // characters in the name.
                    retour = ex.Message;
                }
            }

            else if (text.StartsWith("DeleteXml="))
            {
                try
                {
                    string nomXml = Path.Combine(Globals.config.dir, text.Substring(10) + ".mxml");
                    if (!IsInsideFolder(Globals.config.dir, nomXml))
                    {
                        retour = "Invalid file name : " + text.Substring(10);
                    }
                    else
                    {
                        if (File.Exists(nomXml))
                        {
                            File.Delete(nomXml);
                        }
                        // The current document is reset even when no file existed.
                        Globals.tabbedPage1.resetCurrentDocum(text.Substring(10));
                        retour = "OK";
                    }
                }
                catch (System.Exception ex)
                {
                    retour = ex.Message;
                }
            }

            else if (text.StartsWith("PrepareCatalog="))
            {
                // Remplace la requete standard par la requete pour le serveur
                String reqSql = text.Substring(15);

                // Adds an s_mplace column just before every " from stock" in the client's query.
                // MplaceWithLot is checked first, so it wins over Mplace. With neither flag set,
                // "select a from stock" becomes "select a, cast(0 as bit) as s_mplace from stock".
                if (Globals.MplaceWithLot)
                {
                    reqSql = reqSql.Replace(" from stock", ",(case when s_lot=1 then cast(0 as bit) else s_mplace end) as s_mplace from stock");
                }
                else if (Globals.Mplace)
                {
                    reqSql = reqSql.Replace(" from stock", ",s_mplace from stock");
                }
                else
                {
                    reqSql = reqSql.Replace(" from stock", ", cast(0 as bit) as s_mplace from stock");
                }

                // On efface la base d'abord si elle existe
                if (File.Exists(DataSqlite.dbPath))
                {
                    try
                    {
                        // The old database is deleted first so the catalog is rebuilt from an
                        // empty file. A failed delete sets retour, and that skips every later
                        // step.
                        File.Delete(DataSqlite.dbPath);
                        DataSqlite.state = Api.Iif_langue(Globals.langue, "besteht nicht!", "does not exist!", "bestaat niet!", "n'existe pas !");
                    }
                    catch (System.Exception ex)
                    {
                        retour = "Delete " + DataSqlite.dbPath + " : " + ex.Message;
                    }
                }

                // Declared out here so the failure branch can close the connection if it was
                // opened.
                SQLiteConnection? sqliteConn = null;

                if (retour == null)
                {
                    try
                    {
                        sqliteConn = new SQLiteConnection(DataSqlite.dbPath, true);
                        // Each table is created only if it is missing. ARTFOU is created only for
                        // the applications MFACT and MFD, and MPLACE only when location support is
                        // on.
                        if (!DataSqlite.TableExists<DataSqlite.STOCK>(sqliteConn)) sqliteConn.CreateTable<DataSqlite.STOCK>();
                        if (Globals.config.appl == "MFACT" || Globals.config.appl == "MFD")
                        {
                            if (!DataSqlite.TableExists<DataSqlite.ARTFOU>(sqliteConn)) sqliteConn.CreateTable<DataSqlite.ARTFOU>();
                        }
                        if (Globals.Mplace)
                        {
                            if (!DataSqlite.TableExists<DataSqlite.MPLACE>(sqliteConn)) sqliteConn.CreateTable<DataSqlite.MPLACE>();
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        retour = DataSqlite.dbPath + " : " + ex.Message;
                    }
                    catch (System.Exception ex)
                    {
                        retour = DataSqlite.dbPath + " : " + ex.Message;
                    }
                }

                if (retour == null)
                {
                    // The activity indicator is switched on before the thread starts.
                    Globals.tabbedPage1.setActivityIndicatorSqlite(true);

                    // On lance le thread dans une fonction anonyme pour passer des params
                    new Thread(() => DataSqlite.PrepareInSeparateThread(sqliteConn, reqSql)).Start();

                    // "OK" only means the fill thread has started, not that the catalog is ready.
                    // The open connection is handed to that thread.
                    retour = "OK";
                }
                else
                {
                    try
                    {
                        // On failure the connection is closed and the half-built database file is
                        // removed. Errors during this cleanup are ignored.
                        if (sqliteConn != null)
                        {
                            sqliteConn.Close();
                            sqliteConn.Dispose();
                        }
                    }
                    catch { }

                    try
                    {
                        File.Delete(DataSqlite.dbPath);
                    }
                    catch { }

                    // The state text is reset to the language-specific "does not exist" message,
                    // as after a successful delete above.
                    DataSqlite.state = Api.Iif_langue(Globals.langue, "besteht nicht!", "does not exist!", "bestaat niet!", "n'existe pas !");
                }
            }

            else
            {
                retour = "Unknown command !";
            }

            // Each message gets exactly one reply, sent on the same connection.
            ci.Send(retour);
        }
    }
}
