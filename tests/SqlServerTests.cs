/*
 * Runs the commands and checks that reach SQL Server against a TdsServer that answers from a
 * SQLite file holding STOCK, ARTFOU and MPLACE. PrepareCatalog copies those tables into the local
 * catalog, and UploadXml writes a saved document's lines into a table on the server. SqlServer
 * validation sends location checks and item lookups from the main page to the server. Each test
 * gets a fresh file and a TdsServer on its own port.
 */
using SQLite;
using SqlServerStandIn;
using static AlsaLia.Tests.TestApp;

namespace AlsaLia.Tests;

/// <summary>The commands and checks that reach SQL Server, run against the stand-in.</summary>
public class SqlServerTests
{
    /// <summary>
    /// The stand-in on a free port, with a SQLite file of the test's own that holds the ERP's STOCK,
    /// ARTFOU and MPLACE; answers the connection string that points at it.
    /// </summary>
    static string StandIn(out string erpFile)
    {
        // A Guid in the file name keeps each test's ERP file apart, so rows written by one test
        // are never seen by another.
        erpFile = Path.Combine(Home, "erp-" + Guid.NewGuid().ToString("N") + ".sqlite");
        using (SQLiteConnection erp = new SQLiteConnection(erpFile))
        {
            erp.Execute("create table STOCK (s_id char(10), s_modele varchar(80), s_cle1 varchar(20), s_cle2 varchar(20), s_cle3 varchar(20), s_mplace bit)");
            // I1 has s_mplace 1 and I2 has 0; they are read back from the local catalog as True
            // and False.
            erp.Execute("insert into STOCK values ('I1', 'Chair', '111', null, null, 1), ('I2', 'Table', '222', null, null, 0)");
            erp.Execute("create table ARTFOU (id_art char(10), ref_fou varchar(20))");
            // REF-T is a supplier reference for I2, which is how a scan of REF-T finds I2.
            erp.Execute("insert into ARTFOU values ('I2', 'REF-T')");
            erp.Execute("create table MPLACE (m_id char(10), m_nom varchar(50), m_id_depot char(10))");
            erp.Execute("insert into MPLACE values ('A1', 'Aisle 1', 'D1')");
        }
        // Port 0 lets the TdsServer take a free port, and the connection string then names that
        // port.
        return $"server=127.0.0.1,{new TdsServer(erpFile, 0).Port};database=erp;Connect Timeout=5;Encrypt=false";
    }

    [Fact]
    public void PrepareCatalog_copies_the_servers_tables_into_the_local_catalog()
    {
        UseConfig(Config.ValidationEnum.Sqlite, mplace: true, connection: StandIn(out _));

        // The command carries one select per line, STOCK first and then ARTFOU; it is answered OK
        // at once while the copy goes on, and MPLACE is copied and counted even though no query
        // for it is given.
        Assert.Equal("OK", Send("PrepareCatalog=select s_id,s_modele,s_cle1,s_cle2,s_cle3 from stock\r\nselect id_art,ref_fou from ARTFOU"));
        WaitFor(() => DataSqlite.state.StartsWith('#'));
        // The state starts with '#' once the copy has succeeded, and gives the row count of each
        // table.
        Assert.Equal("#STOCK = 2 | #ARTFOU = 1 | #MPLACE = 1", DataSqlite.state);
        using (SQLiteConnection local = new SQLiteConnection(DataSqlite.dbPath))
        {
            Assert.Equal(["I1 Chair True", "I2 Table False"], local.Table<DataSqlite.STOCK>().OrderBy(s => s.s_id).Select(s => $"{s.s_id} {s.s_modele} {s.s_mplace}"));
            Assert.Equal("I2", local.Table<DataSqlite.ARTFOU>().Single(a => a.ref_fou == "REF-T").id_art);
        }
        Assert.True(DataSqlite.checkMplace("A1", out _));

        // A query on a missing table is still answered OK; the failure shows only in the state,
        // after the name of the table being selected.
        Assert.Equal("OK", Send("PrepareCatalog=select s_id from absent"));
        WaitFor(() => DataSqlite.state.StartsWith("Select STOCK : "));
        Assert.Equal("Select STOCK : no such table: absent", DataSqlite.state);
    }

    [Fact]
    public void UploadXml_copies_the_document_into_a_server_table_with_its_locations()
    {
        UseConfig(Config.ValidationEnum.SqlServer, mplace: true, connection: StandIn(out string erpFile)).subdir = "upload-server";
        Directory.CreateDirectory(Globals.config.dir);
        Document document = Document.createNew(TabbedPage1.DataType.Doc);
        document.Stem = "up";
        document.Add(new Document.DocRecordDescriptorForAdd { cle = "111", q = 2.5m, id = "I1", id_mplace = "A1" });
        // The first line has only a location before the item and the second only one after it; Z9
        // is not in MPLACE.
        document.Add(new Document.DocRecordDescriptorForAdd { cle = "REF-T", q = 1, id = "I2", id_mplace = "Z9", id_mplace2 = "A1" });
        Assert.Null(document.Save());

        string answer = Send("UploadXml=up");
        // The text after "OK" names the table that holds the upload, and the query below uses that
        // name as it is.
        Assert.StartsWith("OK##PTDROID_", answer);
        using SQLiteConnection erp = new SQLiteConnection(erpFile);
        // Each location comes with its name and depot from MPLACE, so A1 gives "Aisle 1" and "D1";
        // the second line's Z9 comes out empty along with its name and depot, shown as "-".
        Assert.Equal("111 2.5 I1 A1 Aisle 1 D1 - - - | REF-T 1 I2 - - - A1 Aisle 1 D1", erp.ExecuteScalar<string>(
            "select group_concat(line, ' | ') from (select concat_ws(' ', cle, q, id, ifnull(id_mplace, '-'), ifnull(lib_mplace, '-'), ifnull(id_depot, '-'),"
            + $" ifnull(id_mplace2, '-'), ifnull(lib_mplace2, '-'), ifnull(id_depot2, '-')) as line from [{answer.Substring(2)}] order by cle)"));
    }

    [Fact]
    public async Task With_SqlServer_validation_the_main_page_and_the_location_checks_ask_the_server()
    {
        UseConfig(Config.ValidationEnum.SqlServer, connection: StandIn(out _));
        // The config label is awaited until it ends with this machine's name, which is where the
        // TdsServer runs.
        WaitFor(() => Find<Label>("lblConfig").Text.EndsWith("SQL Server = " + Environment.MachineName));

        Assert.True(Divers.checkMplace("A1", out string error));
        Assert.False(Divers.checkMplace("Z9", out error));
        Assert.Null(error);
        Assert.Equal((true, null), await Divers.checkMplaceAsync("A1"));
        // A reached server answers an unknown location with false and no error, unlike the
        // unreachable case in MplaceTests.
        Assert.Equal((false, null), await Divers.checkMplaceAsync("Z9"));

        NewDocument("fromserver");
        // REF-T is not an s_cle key but ARTFOU's reference for I2, so the line shows I2's model.
        Scan("REF-T", "3");
        WaitFor(() => Lines.Count == 1);
        Assert.Equal("I2 | Table", Lines.Single().Detail);
    }
}
