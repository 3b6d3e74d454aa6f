using System.Data;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using MauiHost;
using SQLite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlsaLia.Tests;

/// <summary>
/// The app as the start builds it, once for all tests (its TCP server holds port 10101), in a HOME
/// of the tests' own, with the helpers that drive it.
/// </summary>
static class TestApp
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "alsalia-tests-" + Environment.ProcessId);
    static IWindow window;
    static string startConfigError;

    [ModuleInitializer]
    internal static void SetHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    /// <summary>The app's window, created and started as the start does on first use.</summary>
    public static IWindow AppWindow
    {
        get
        {
            if (window == null)
            {
                HostPlatform.Init();
                window = MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>().CreateWindow(null);
                window.Created();
                startConfigError = Globals.config.error;
            }
            return window;
        }
    }

    public static TabbedPage1 MainPage => (TabbedPage1)((Window)AppWindow).Page;

    public static string StartConfigError
    {
        get
        {
            _ = AppWindow;
            return startConfigError;
        }
    }

    /// <summary>A config as Config.Read would give it, set behind the licence check.</summary>
    public static Config UseConfig(Config.ValidationEnum validation, bool mplace = false, string connection = "server=127.0.0.1,1;database=db;Connect Timeout=1")
    {
        _ = AppWindow;
        Globals.Mplace = mplace;
        Globals.config = new Config
        {
            validation = validation,
            qDef = 1,
            showIdInList = true,
            showModelInList = true,
            appl = "MFACT",
            connectionToSqlServer = connection,
        };
        return Globals.config;
    }

    /// <summary>A new local catalog with the given items (id, model, key 1) and locations.</summary>
    public static void MakeCatalog(string[][] items, params string[] mplaces)
    {
        File.Delete(DataSqlite.dbPath);
        using SQLiteConnection conn = new SQLiteConnection(DataSqlite.dbPath);
        conn.CreateTable<DataSqlite.STOCK>();
        conn.CreateTable<DataSqlite.MPLACE>();
        conn.InsertAll(items.Select(i => new DataSqlite.STOCK { s_id = i[0], s_modele = i[1], s_cle1 = i[2] }));
        conn.InsertAll(mplaces.Select(m => new DataSqlite.MPLACE { m_id = m }));
    }

    /// <summary>Sends one command to the app's TCP server on this machine and returns its answer.</summary>
    public static string Send(string command)
    {
        using TcpClient client = new TcpClient("127.0.0.1", 10101);
        NetworkStream stream = client.GetStream();
        stream.Write(Encoding.UTF8.GetBytes(command + "<EOF>"));
        StringBuilder answer = new StringBuilder();
        byte[] buffer = new byte[4096];
        while (!answer.ToString().EndsWith("<EOF>"))
        {
            int n = stream.Read(buffer);
            if (n == 0) break;
            answer.Append(Encoding.UTF8.GetString(buffer, 0, n));
        }
        return answer.ToString().Replace("<EOF>", "");
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }

    public static T Find<T>(string name) where T : Element => MainPage.FindByName<T>(name);

    public static IEnumerable<Element> Descendants(Element element) =>
        ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(e => Descendants(e).Prepend(e));

    /// <summary>The dialog on top once the modal stack has reached the given depth.</summary>
    public static Page Dialog(int depth = 1)
    {
        WaitFor(() => MainPage.Navigation.ModalStack.Count == depth);
        return MainPage.Navigation.ModalStack.Last();
    }

    public static void Press(Page page, string text) =>
        Descendants(page).OfType<Button>().First(b => b.Text == text).SendClicked();

    /// <summary>Taps the first item of the dialog's list whose text is the given one.</summary>
    public static void Choose(Page dialog, string text)
    {
        ListView list = Descendants(dialog).OfType<ListView>().First();
        int index = list.ItemsSource.Cast<object>().Select(o => o.ToString()).ToList().IndexOf(text);
        Assert.True(index >= 0, text);
        list.NotifyRowTapped(index, null);
    }

    /// <summary>
    /// The name dialog of a new document of the given type, reached through the main page's New
    /// button once the open document is saved (the question whether to save it would never be
    /// answered here).
    /// </summary>
    public static Page AskNewDocumentName(string type = "Doc")
    {
        Directory.CreateDirectory(Globals.config.dir);
        Press(MainPage.CurrentPage, "Save");
        Press(MainPage.CurrentPage, "New");
        Choose(Dialog(), type);
        return Dialog();
    }

    /// <summary>A new document made through the main page's New button and its dialogs.</summary>
    public static void NewDocument(string name, string type = "Doc", string mplaceType = null, string mplace = null)
    {
        Page askName = AskNewDocumentName(type);
        Entry[] entries = Descendants(askName).OfType<Entry>().ToArray();
        entries[0].Text = name;
        if (mplace != null) entries[1].Text = mplace;
        Press(askName, "OK");
        if (mplaceType != null) Choose(Dialog(), mplaceType);
        WaitFor(() => MainPage.LblStem.Text.StartsWith(name) && MainPage.Navigation.ModalStack.Count == 0);
    }

    public static List<TabbedPage1.SerialRecordDescriptorForObservableCollection> Lines =>
        (Find<ListView>("lstLines").ItemsSource?.Cast<TabbedPage1.SerialRecordDescriptorForObservableCollection>() ?? []).ToList();

    /// <summary>Scans a code with a quantity (and the location before the item) and presses OK.</summary>
    public static void Scan(string code, string q = "1", string mplaceBefore = null)
    {
        Find<Entry>("txtMplaceBefore").Text = mplaceBefore;
        Find<Entry>("txtQ").Text = q;
        Find<Entry>("txtCode").Text = code;
        Find<Button>("btnOk").SendClicked();
    }
}
