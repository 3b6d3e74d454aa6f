/*
 * Runs the main page, where scanned codes go into the open Document and a status tab shows the
 * config, TCP and SQLite state. The constructor registers the page in Globals, subscribes to
 * config and SQLite state changes, reads the config and starts the TCP server. New and Open first
 * pass readyForAnotherDocument, which refuses while the config has an error and offers to save
 * changes, then hand the document to showDocument, which sets currentDocument and rebuilds the
 * list. A scan passes through BtnOk_Clicked, which checks quantity and locations, looks the code
 * up through searchStock in SQL Server or the local SQLite catalog, adds the line and resets the
 * entries. saveState and restoreState carry the entries and the open document through StateHelper.
 */
using System.Data;
using SQLite;

using TorlevikApi;
using TorlevikExtensions;

namespace AlsaLia
{
    /// <summary>
    /// The main page: the scan tab, where lines are scanned into the open document, and the status
    /// tab. What the TCP thread changes here goes through the page's Dispatcher.
    /// </summary>
    public partial class TabbedPage1 : TabbedPage
    {
        /// <summary>
        /// Null while no document is open; refreshList then clears the list, and BtnOk and
        /// BtnRemoveAll return at once.
        /// </summary>
        Document? currentDocument;

        public TabbedPage1()
        {
            InitializeComponent();
            Globals.tabbedPage1 = this;
            Globals.ConfigChanged += configChanged;
            // The handler ignores its arguments and only re-shows the status, through the
            // Dispatcher because the state can change on another thread.
            DataSqlite.stateChanged += (s, e) => Dispatcher.Dispatch(showStatus);

            // Nothing else reads the config or starts the TCP server when the app starts.
            Globals.config = Config.Read();
            Globals.tcpServer.Start();
            // This needs the config that was just read, so it must stay after Config.Read.
            txtQ.Text = Globals.config.qDef.ToString();
            // An empty string when no state was ever stored.
            DataSqlite.state = Microsoft.Maui.Storage.Preferences.Get("sqliteState", "");
        }

        /// <summary>
        /// The kinds that BtnNew offers; only Doc can ask for locations there.
        /// </summary>
        public enum DataType { Doc, Serial }

        public enum MplaceType
        {
            NoInput,
            InputBeforeItem,
            InputAfterItem,
            InputBeforeAndAfterItem,
            InputWithDocumentAndBefore,
            InputWithDocumentAndAfter,
        }

        public class MplaceForSearch
        {
            public bool mplace_exists { get; set; }
        }

        /// <summary>
        /// The row shape of the STOCK searches: the property names match the selected column names
        /// (free_field is an alias), so the rows map onto it by name.
        /// </summary>
        public class StockForSearch
        {
            public string s_id { get; set; }
            public string s_modele { get; set; }
            public string s_cle1 { get; set; }
            public string s_cle2 { get; set; }
            public string s_cle3 { get; set; }
            public string free_field { get; set; }

            /// <summary>
            /// For example s_id "A12" and s_modele "Chair" give "A12 Chair"; a null part gives an
            /// empty string there.
            /// </summary>
            public override string ToString() => s_id + " " + s_modele;
        }

        /// <summary>A line of a code-only document: its row and its text.</summary>
        public class SerialRecordDescriptorForObservableCollection
        {
            public SerialRecordDescriptorForObservableCollection(DataRow row, string text)
            {
                Row = row;
                Text = text;
            }
            public DataRow Row { get; }
            public string Text { get; }
            /// <summary>
            /// Only the Doc subclass fills it; code-only lines keep null.
            /// </summary>
            public string Detail { get; protected set; }
        }

        /// <summary>A line of a Doc: as detail, the fields of its item that the config shows in the list.</summary>
        public class DocumentRecordDescriptorForObservableCollection : SerialRecordDescriptorForObservableCollection
        {
            public DocumentRecordDescriptorForObservableCollection(DataRow row, string text) : base(row, text)
            {
                // A missing or non-text stock value gives null here, and the ?. below then leaves
                // every stock field out.
                Document.StockDescriptorForList? stock = Document.StockDescriptorForList.FromJsonString(row["stock"] as string);
                // For example, with showIdInList and showModelInList on, id "A12" and model
                // "Chair", the detail is "A12 | Chair"; empty or blank parts are dropped, so no
                // separator is doubled.
                Detail = string.Join(" | ", new[]
                {
                    Globals.config.showIdInList ? row["id"] as string : null,
                    Globals.config.showModelInList ? stock?.s_modele : null,
                    Globals.config.showCle1InList ? stock?.s_cle1 : null,
                    Globals.config.showCle2InList ? stock?.s_cle2 : null,
                    Globals.config.showCle3InList ? stock?.s_cle3 : null,
                    Globals.config.showFreeInList ? stock?.free_field : null,
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
            }
        }

        #region state
        internal void saveState()
        {
            // With no open document this passes false and a null stem.
            StateHelper.saveState(currentDocument?.IsModified() ?? false, txtMplaceBefore.Text, txtCode.Text, txtMplaceAfter.Text, txtQ.Text, currentDocument?.Stem, currentDocument);
        }

        internal void restoreState()
        {
            Document? document = StateHelper.restoreState(out string? mplaceBefore, out string? code, out string? mplaceAfter, out string? q);
            // A null from StateHelper keeps what the entry already shows.
            txtMplaceBefore.Text = mplaceBefore ?? txtMplaceBefore.Text;
            txtCode.Text = code ?? txtCode.Text;
            txtMplaceAfter.Text = mplaceAfter ?? txtMplaceAfter.Text;
            txtQ.Text = q ?? txtQ.Text;
            // Null when no document was stored.
            if (document != null) showDocument(document);
        }
        #endregion

        #region shown state
        internal void setActivityIndicatorSqlite(bool active)
        {
            // Dispatched, so callers on another thread can use it.
            Dispatcher.Dispatch(() => activityIndicatorSqlite.SetActive(active));
        }

        internal void setMplaceBeforeVisible(bool visible, MplaceType mplaceType)
        {
            txtMplaceBefore.IsVisible = visible;
        }

        internal void setMplaceAfterVisible(bool visible, MplaceType mplaceType)
        {
            txtMplaceAfter.IsVisible = visible;
        }

        /// <summary>Closes the open document when it is the one named.</summary>
        internal void resetCurrentDocum(string stem)
        {
            Dispatcher.Dispatch(() =>
            {
                // Comparing stems leaves the page alone when a different document is closed.
                if (currentDocument?.Stem != stem) return;
                currentDocument = null;
                LblStem.Text = "";
                refreshList();
            });
        }

        void refreshList()
        {
            // The "q" column decides the kind of line: with it, lines carry item details; without
            // it, only the code text.
            lstLines.ItemsSource = currentDocument == null ? null
                : currentDocument.dt.Columns.Contains("q") ? currentDocument.ToObservableCollectionOfDocumentRecordDescriptor()
                : currentDocument.ToObservableCollectionOfSerialRecordDescriptor();
        }

        void showStatus()
        {
            // The ?. lets this run before a config or server exists, leaving the text empty.
            lblConfig.Text = Globals.config?.ToString();
            lblTcp.Text = "TCP : " + Globals.tcpServer?.Status;
            lblSqlite.Text = "SQLite : " + DataSqlite.state;
        }

        /// <summary>
        /// Shows the status at once; for SQL Server validation with no config error, it then
        /// fetches the server's name, appends it and shows the status again.
        /// </summary>
        async void configChanged(EventArgs e)
        {
            Dispatcher.Dispatch(showStatus);
            if (Globals.config?.validation != Config.ValidationEnum.SqlServer || !string.IsNullOrEmpty(Globals.config.error)) return;
            // Config.Read leaves " | " at the end of sqlServer for the server's own name.
            Globals.config.sqlServer += await DataSqlHelper.ServerNameAsync(Globals.config.connectionToSqlServer);
            Dispatcher.Dispatch(showStatus);
        }

        /// <summary>
        /// The status is rebuilt each time the status tab appears.
        /// </summary>
        void StatusPage_Appearing(object sender, EventArgs e) => showStatus();
        #endregion

        #region documents
        /// <summary>
        /// Refuses while the config is not valid; otherwise offers to save the open document when it
        /// has changes. False stops the caller.
        /// </summary>
        async Task<bool> readyForAnotherDocument()
        {
            // A config error blocks both New and Open.
            if (!string.IsNullOrEmpty(Globals.config.error))
            {
                Dialogs.Stop(this, Globals.config.error);
                return false;
            }
            // Answering No goes on without saving, so the changes are dropped; a failed save
            // stops, so the modified document stays open.
            if (currentDocument?.IsModified() == true
                && await Dialogs.AnswerYesNo(this, currentDocument.Stem + "\r\n" + Api.Iif_langue(Globals.langue, "Dokument speichern?", "Save the document?", "Document opslaan?", "Enregistrer le document ?")))
            {
                string? error = currentDocument.Save();
                if (error != null)
                {
                    Dialogs.Stop(this, error);
                    return false;
                }
            }
            return true;
        }

        void showDocument(Document document)
        {
            currentDocument = document;
            // Shows the location fields that the document asks for, or none where locations are off.
            txtMplaceBefore.IsVisible = txtMplaceAfter.IsVisible = false;
            document.MplaceType = document.MplaceType;
            // The document writes its own label text.
            document.setListLabelText(LblStem);
            refreshList();
        }

        async void BtnNew_Clicked(object sender, EventArgs e)
        {
            if (!await readyForAnotherDocument()) return;
            // Null when the dialog is cancelled.
            object? type = await Dialogs.AskList(this, Api.Iif_langue(Globals.langue, "Welcher Typ?", "Which type?", "Welk type?", "Quel type ?"), Enum.GetValues<DataType>());
            if (type == null) return;
            bool isDoc = (DataType)type == DataType.Doc;

            // With a location, the name comes back as "name@location": the location of all lines.
            string? name = await Dialogs.AskString(this, Api.Iif_langue(Globals.langue, "Dokumentname?", "Document name?", "Documentnaam?", "Nom du document ?"), Globals.Mplace && isDoc);
            if (string.IsNullOrEmpty(name)) return;
            // For example "Inv1@A3" gives stem "Inv1" and location "A3"; "Inv1" gives a null
            // location; in "a@b@c" the part "c" is dropped.
            string[] parts = name.Split('@');

            Document document = Document.createNew((DataType)type);
            document.Stem = parts[0];
            document.Id_mplace_all_lines = parts.Length > 1 ? parts[1] : null;
            // Stays NoInput when locations are off or the document is not a Doc.
            MplaceType mplaceType = MplaceType.NoInput;
            if (Globals.Mplace && isDoc)
            {
                object? chosen = await Dialogs.AskList(this, Api.Iif_langue(Globals.langue, "Standorte?", "Locations?", "Locaties?", "Emplacements ?"), Enum.GetValues<MplaceType>());
                // Cancelling here drops the new document and leaves the previous one shown.
                if (chosen == null) return;
                mplaceType = (MplaceType)chosen;
            }
            document.MplaceType = mplaceType;
            showDocument(document);
        }

        async void BtnOpen_Clicked(object sender, EventArgs e)
        {
            if (!await readyForAnotherDocument()) return;
            string dir = Globals.config.dir;
            // A missing folder gives an empty choice list; Directory.GetFiles would throw there.
            string[] stems = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.mxml").Select(Api.JustStem).Order().ToArray() : [];
            object? stem = await Dialogs.AskList(this, Api.Iif_langue(Globals.langue, "Welches Dokument?", "Which document?", "Welk document?", "Quel document ?"), stems);
            if (stem == null) return;

            // Null on failure, with the message in error.
            Document? document = Document.createNewFromXmlFile((string)stem, out string? error);
            if (document == null)
            {
                Dialogs.Stop(this, error);
                return;
            }
            showDocument(document);
        }

        void BtnSave_Clicked(object sender, EventArgs e)
        {
            // With no document, Save is not called, error stays null and nothing is shown.
            string? error = currentDocument?.Save();
            if (error != null) Dialogs.Stop(this, error);
        }

        async void BtnRemoveAll_Clicked(object sender, EventArgs e)
        {
            // Nothing is removed with no open document or when the answer is No.
            if (currentDocument == null
                || !await Dialogs.AnswerYesNo(this, Api.Iif_langue(Globals.langue, "Alle Zeilen löschen?", "Remove all lines?", "Alle lijnen verwijderen?", "Supprimer toutes les lignes ?"))) return;
            currentDocument.RemoveAll();
            refreshList();
        }

        async void LstLines_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The tapped item is the descriptor built by refreshList; its Row is the DataRow to
            // remove.
            var line = (SerialRecordDescriptorForObservableCollection)e.Item;
            if (!await Dialogs.AnswerYesNo(this, line.Text + "\r\n" + Api.Iif_langue(Globals.langue, "Zeile löschen?", "Remove the line?", "Lijn verwijderen?", "Supprimer la ligne ?"))) return;
            currentDocument.Remove(line.Row);
            refreshList();
        }

        async void BtnInfo_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new InfoPage(this));
        }
        #endregion

        #region scan
        /// <summary>Adds the scanned code to the open document, once its quantity, locations and item are found good.</summary>
        async void BtnOk_Clicked(object sender, EventArgs e)
        {
            if (currentDocument == null) return;
            string code = txtCode.Text?.Trim() ?? "";
            if (code == "")
            {
                Dialogs.Stop(this, Api.Iif_langue(Globals.langue, "Kein Code!", "No code!", "Geen code!", "Pas de code !"));
                return;
            }
            // A document without a "q" column takes the bare code: no quantity, location or item
            // check.
            if (!currentDocument.dt.Columns.Contains("q"))
            {
                currentDocument.Add(new Document.DocRecordDescriptorForAdd { cle = code });
                lineAdded();
                return;
            }

            // TryParse uses the current culture, so the decimal separator follows the device.
            // "abc" is refused, "0" is refused unless allowQZero is set, and negative values pass.
            if (!decimal.TryParse(txtQ.Text, out decimal q) || (q == 0 && !Globals.config.allowQZero))
            {
                Dialogs.Stop(this, txtQ.Text + "\r\n" + Api.Iif_langue(Globals.langue, "Ungültige Menge!", "Invalid quantity!", "Ongeldige hoeveelheid!", "Quantité non valide !"));
                return;
            }

            // The document's location comes first; the line's shown locations follow, before then after.
            List<string?> mplaces = new List<string?>();
            // For example, document location "A3" with only the before entry visible and holding
            // "B1" gives ["A3", "B1"], which fill id_mplace and id_mplace2 below; a third location
            // would not be stored.
            if (!string.IsNullOrEmpty(currentDocument.Id_mplace_all_lines)) mplaces.Add(currentDocument.Id_mplace_all_lines);
            // Hidden entries are skipped, so their text is ignored.
            foreach (Entry entry in new[] { txtMplaceBefore, txtMplaceAfter }.Where(entry => entry.IsVisible))
            {
                string mplace = entry.Text?.Trim() ?? "";
                if (!Divers.checkMplace(mplace, out string error))
                {
                    // A non-null error is the checker's own message; a null error means the
                    // location was not found.
                    Dialogs.Stop(this, error != null
                        ? Api.Iif_langue(Globals.langue, "Standort: ", "Location: ", "Locatie: ", "Emplacement : ") + error
                        : mplace + "\r\n" + Api.Iif_langue(Globals.langue, "Standort nicht gefunden!", "Location not found!", "Locatie niet gevonden!", "Emplacement non trouvé !"));
                    return;
                }
                mplaces.Add(mplace);
            }

            StockForSearch? stock = null;
            // With NoValidation the line is added with a null id and null stock.
            if (Globals.config.validation != Config.ValidationEnum.NoValidation)
            {
                List<StockForSearch>? stocks = await searchStock(code);
                // Null means the message has already been shown or the local catalog was declined.
                if (stocks == null) return;
                if (stocks.Count == 0)
                {
                    Dialogs.Stop(this, code + "\r\n" + Api.Iif_langue(Globals.langue, "Artikel nicht gefunden!", "Item not found!", "Artikel niet gevonden!", "Article non trouvé !"));
                    return;
                }
                // Several matches let the user pick one; cancelling gives null and adds nothing.
                stock = stocks.Count == 1 ? stocks[0]
                    : (StockForSearch?)await Dialogs.AskList(this, Api.Iif_langue(Globals.langue, "Welcher Artikel?", "Which item?", "Welk artikel?", "Quel article ?"), stocks);
                if (stock == null) return;
            }

            currentDocument.Add(new Document.DocRecordDescriptorForAdd
            {
                cle = code,
                q = q,
                id = stock?.s_id,
                id_mplace = mplaces.ElementAtOrDefault(0),
                id_mplace2 = mplaces.ElementAtOrDefault(1),
                stock = stock == null ? null : new Document.StockDescriptorForList { s_modele = stock.s_modele, s_cle1 = stock.s_cle1, s_cle2 = stock.s_cle2, s_cle3 = stock.s_cle3, free_field = stock.free_field },
            });
            lineAdded();
        }

        /// <summary>
        /// Leaves the page ready for the next scan: the list is refreshed, the code is cleared, the
        /// quantity goes back to qDef and the code entry takes the focus.
        /// </summary>
        void lineAdded()
        {
            refreshList();
            txtCode.Text = "";
            txtQ.Text = Globals.config.qDef.ToString();
            txtCode.Focus();
        }

        /// <summary>
        /// The items whose id or one of its keys (or, where ARTFOU is there, a supplier reference) is
        /// the code, in the catalog that config.validation names; null, with the error shown, when
        /// the search fails.
        /// </summary>
        async Task<List<StockForSearch>?> searchStock(string code)
        {
            // It reuses @cle, so it is appended after the WHERE clause: for SQL Server only when
            // appl is MFACT or MFD, and for SQLite only when an ARTFOU table exists.
            string artfou = " or s_id in (select id_art from ARTFOU where ref_fou=@cle)";
            if (Globals.config.validation == Config.ValidationEnum.SqlServer)
            {
                // When config.libre is set, that expression is selected as free_field; otherwise
                // free_field stays null.
                string sql = "select s_id, s_modele, s_cle1, s_cle2, s_cle3"
                    + (string.IsNullOrEmpty(Globals.config.libre) ? "" : ", cast(" + Globals.config.libre + " as varchar(max)) as free_field")
                    + " from STOCK where s_id=@cle or s_cle1=@cle or s_cle2=@cle or s_cle3=@cle"
                    + (Globals.config.appl == "MFACT" || Globals.config.appl == "MFD" ? artfou : "");
                List<StockForSearch>? stocks = DataSqlHelper.SelectInstock(sql, new[] { new TorlevikSqlParam("@cle", code, SqlDbType.VarChar) }, out string? error, out bool promptForSqlLite);
                if (stocks != null) return stocks;
                // Without the offer of the local catalog, the error is shown and the search fails.
                if (!promptForSqlLite)
                {
                    Dialogs.Stop(this, error);
                    return null;
                }
                // Yes falls through to the local SQLite search below.
                if (!await Dialogs.AnswerYesNo(this, error + "\r\n" + Api.Iif_langue(Globals.langue, "Lokalen Katalog verwenden?", "Use the local catalog?", "Lokale catalogus gebruiken?", "Utiliser le catalogue local ?"))) return null;
            }

            // Validations other than SqlServer come straight here.
            try
            {
                using SQLiteConnection conn = new SQLiteConnection(DataSqlite.dbPath);
                // Every @cle in the text is the same named parameter with one index in SQLite, so
                // the single argument fills all of them. free_field is not selected here and stays
                // null.
                return conn.Query<StockForSearch>("select s_id, s_modele, s_cle1, s_cle2, s_cle3 from STOCK where s_id=@cle or s_cle1=@cle or s_cle2=@cle or s_cle3=@cle"
                    + (DataSqlite.TableExists<DataSqlite.ARTFOU>(conn) ? artfou : ""), code);
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing database file or STOCK table, is shown and the
                // search returns null.
                Dialogs.Stop(this, ex.Message);
                return null;
            }
        }
        #endregion
    }
}
