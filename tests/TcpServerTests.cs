/*
 * Talks to the app's TCP server on port 10101 through TestApp.Send, one command per connection, as
 * a name and an optional argument after '=', framed by <EOF>. Each answer is checked: "OK", "OK"
 * followed by '|'-separated items, or an error text. The commands act on files under the documents
 * folder and the config's directory, and names that would lead outside it are refused.
 */
using static AlsaLia.Tests.TestApp;

namespace AlsaLia.Tests;

public class TcpServerTests
{
    static string Dir => Globals.config.dir;

    [Fact]
    public void SendConfig_writes_the_file_that_Config_Read_reads()
    {
        UseConfig(Config.ValidationEnum.NoValidation);
        // The sent text becomes the config file and is read back at once, so version 99 shows up
        // as the version error; deleting the file afterwards keeps it out of other tests.
        Assert.Equal("OK", Send("SendConfig=99\r\n127.0.0.1"));
        Assert.Equal("Config file content is not valid ! (version)", Globals.config.error);
        File.Delete(Path.Combine(TorlevikTunnel.PlatformMaui.Api.DefaultDirectory, "TorlevikPda.cfg"));
    }

    [Fact]
    public void CreatreSubDir_makes_the_folder_and_refuses_one_outside_documents()
    {
        UseConfig(Config.ValidationEnum.NoValidation);
        Assert.Equal("OK", Send("CreatreSubDir=site1"));
        // The folder is made under Documents in the HOME that TestApp sets.
        Assert.True(Directory.Exists(Path.Combine(Home, "Documents", "site1")));
        // "../outside" would leave the documents folder, so it is refused and no folder is made.
        Assert.Equal("Invalid directory : ../outside", Send("CreatreSubDir=../outside"));
        Assert.False(Directory.Exists(Path.Combine(Home, "outside")));
    }

    [Fact]
    public void ListXmls_lists_the_document_stems()
    {
        UseConfig(Config.ValidationEnum.NoValidation).subdir = "list";
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, "a.mxml"), "");
        File.WriteAllText(Path.Combine(Dir, "b.mxml"), "");
        File.WriteAllText(Path.Combine(Dir, "c.txt"), "");

        // The answer is "OK" followed by each stem after a '|'; the order is not fixed, so the
        // stems are sorted, and c.txt is left out because only .mxml files are listed.
        string[] answer = Send("ListXmls").Split('|');
        Assert.Equal("OK", answer[0]);
        Assert.Equal(["a", "b"], answer.Skip(1).Order());
    }

    [Fact]
    public void UploadXml_answers_each_failure_with_its_own_text()
    {
        UseConfig(Config.ValidationEnum.SqlServer).subdir = "upload";
        Directory.CreateDirectory(Dir);
        // A name with a path part is refused outright, while a missing file gets an answer with
        // the full path that was looked for.
        Assert.Equal("Invalid file name : ../x", Send("UploadXml=../x"));
        Assert.Equal("File not found : " + Path.Combine(Dir, "missing.mxml"), Send("UploadXml=missing"));

        Document document = Document.createNew(TabbedPage1.DataType.Doc);
        document.Stem = "up";
        document.Add(new Document.DocRecordDescriptorForAdd { cle = "111", q = 1 });
        Assert.Null(document.Save());
        // The file exists, but the server in UseConfig's default connection string cannot be
        // reached, so the answer carries the SQL error.
        Assert.StartsWith("SQL error : ", Send("UploadXml=up"));
    }

    [Fact]
    public void DeleteXml_deletes_the_file_and_closes_it_when_open()
    {
        UseConfig(Config.ValidationEnum.NoValidation);
        NewDocument("todelete");
        Press(MainPage.CurrentPage, "Save");
        string file = Path.Combine(Dir, "todelete.mxml");
        Assert.True(File.Exists(file));

        Assert.Equal("Invalid file name : ../todelete", Send("DeleteXml=../todelete"));
        Assert.True(File.Exists(file));
        Assert.Equal("OK", Send("DeleteXml=todelete"));
        Assert.False(File.Exists(file));
        // Deleting the file of the open document also closes it, so the stem label is empty and no
        // lines are shown.
        Assert.Equal("", MainPage.LblStem.Text);
        Assert.Empty(Lines);
    }

    [Fact]
    public void PrepareCatalog_runs_in_a_thread_and_reports_its_error_in_the_state()
    {
        UseConfig(Config.ValidationEnum.Sqlite);
        MakeCatalog([["I1", "Chair", "111"]]);
        ActivityIndicator indicator = Find<ActivityIndicator>("activityIndicatorSqlite");

        // The command is answered OK at once and runs on a thread; since the server cannot be
        // reached, the failure appears later in DataSqlite.state and the busy indicator stops.
        Assert.Equal("OK", Send("PrepareCatalog=select s_id,s_modele,s_cle1,s_cle2,s_cle3 from stock"));
        WaitFor(() => DataSqlite.state.StartsWith("SQL connection : ") && !indicator.IsRunning);
        // The Sqlite label repeats that state after "SQLite : ".
        Assert.Equal("SQLite : " + DataSqlite.state, Find<Label>("lblSqlite").Text);
        Assert.False(DataSqlite.checkMplace("M1", out _));
    }

    [Fact]
    public void Any_other_command_is_unknown()
    {
        // Any name that is not a known command gets this answer, even without an '='.
        Assert.Equal("Unknown command !", Send("Hello"));
    }
}
