/*
 * Checks the app's start-up and window life cycle through TestApp, which builds the app once for
 * all tests. It covers the main page and TCP server that the start sets up, the state file written
 * on stop and read on resume, and the version shown in the info dialog.
 */
using static AlsaLia.Tests.TestApp;

namespace AlsaLia.Tests;

public class AppTests
{
    [Fact]
    public void Start_reads_the_config_and_listens_on_10101()
    {
        Assert.Same(MainPage, Globals.tabbedPage1);
        // StartConfigError holds the config error captured when the window was first created, so
        // it keeps the missing-file text even after other tests replace Globals.config.
        Assert.Equal("File TorlevikPda.cfg not found !", StartConfigError);
        Assert.Equal("OK port=10101", Globals.tcpServer.Status);
        Assert.Equal("TCP : OK port=10101", Find<Label>("lblTcp").Text);
        Assert.True(Application.Current.Resources.TryGetValue(typeof(Button).FullName, out _));
    }

    [Fact]
    public void Sleep_saves_the_fields_and_stops_the_server_and_resume_restores_them_once()
    {
        UseConfig(Config.ValidationEnum.NoValidation);
        Entry code = Find<Entry>("txtCode");
        code.Text = "12345";
        string stateFile = Path.Combine(TorlevikTunnel.PlatformMaui.Api.DefaultDirectory, "MercatorPda.state");

        // Stopping writes MercatorPda.state and shuts the server, so a new connection fails with a
        // SocketException.
        AppWindow.Stopped();
        Assert.True(File.Exists(stateFile));
        Assert.Throws<System.Net.Sockets.SocketException>(() => Send("ListXmls"));

        code.Text = "changed";
        AppWindow.Resumed();
        Assert.Equal("12345", code.Text);
        Assert.False(File.Exists(stateFile));
        Assert.StartsWith("OK", Send("ListXmls"));

        // The second Resumed finds no state file, since the first one deleted it, so the edited
        // text stays; clearing the field afterwards keeps it out of later tests.
        code.Text = "again";
        AppWindow.Resumed();
        Assert.Equal("again", code.Text);
        code.Text = "";
    }

    [Fact]
    public void MainActivity_records_the_version_that_the_about_page_shows()
    {
        new MainActivity().PerformCreate(null);
        Assert.Equal("1.0", Globals.AppVersion);

        Press(MainPage.CurrentPage, "Info");
        Page info = Dialog();
        Assert.IsType<InfoPage>(info);
        Assert.Equal("V. 1.0", info.FindByName<Label>("lblVersion").Text);
        Press(info, "OK");
        WaitFor(() => MainPage.Navigation.ModalStack.Count == 0);
    }
}
