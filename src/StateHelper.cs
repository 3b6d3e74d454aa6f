/*
 * Saves the screen inputs and the open document into one state file and rebuilds them later.
 * saveState writes a data set holding a one-row State table and, when a document is open, a copy
 * of its rows with deleted ones flagged. restoreState reads the file, deletes the flagged rows
 * again, restores the modified flag, and returns the rebuilt Document along with the input texts.
 * It then deletes the file.
 */
using TorlevikTunnel.PlatformMaui;
using System.Data;
using static AlsaLia.TabbedPage1;

namespace AlsaLia;

static class StateHelper
{
    internal static void saveState(
        bool isModified,
        string txtMplaceBefore,
		string txtCodeText,
        string txtMplaceAfter,
        string txtQText,
        string stem,
        Document? currentDocument)
    {
        DataSet ds = new DataSet("AppState");
        DataTable dt0 = new DataTable("State");
        // Stored as a string column: the bool becomes "True" or "False", which Convert.ToBoolean
        // reads back in restoreState.
        dt0.Columns.Add("isModified", typeof(string));
        dt0.Columns.Add("mplace_before", typeof(string));
		dt0.Columns.Add("code", typeof(string));
		dt0.Columns.Add("mplace_after", typeof(string));
		dt0.Columns.Add("q", typeof(string));
        dt0.Columns.Add("stem", typeof(string));
        dt0.Columns.Add("id_mplace_all_lines", typeof(string));
        // The enum-typed column lets restoreState cast the value straight back to MplaceType.
        dt0.Columns.Add("mplace_type", typeof(MplaceType));

        dt0.Rows.Add
        (
            isModified,
            txtMplaceBefore,
			txtCodeText,
            txtMplaceAfter,
			txtQText,
			stem,
            currentDocument?.Id_mplace_all_lines ?? "",
            currentDocument?.MplaceType ?? MplaceType.NoInput
        );
        ds.Tables.Add(dt0);

        if (currentDocument != null)
        {
            // Clone copies only the columns, giving the document's layout plus the deleted flag.
            ds.Tables.Add(currentDocument.dt.Clone());
            ds.Tables[1].Columns.Add("deleted", typeof(bool));

            foreach (DataRow dr in currentDocument.dt.Rows)
            {
                DataRow dr2 = ds.Tables[1].NewRow();
                // Deleted rows have no current values, so the state is recorded in a deleted column
                // and their original values are copied; the live document keeps its deletion.
                dr2["deleted"] = dr.RowState == DataRowState.Deleted;
                DataRowVersion version = DataRowVersion.Default;
                if (Convert.ToBoolean(dr2["deleted"]))
                {
                    version = DataRowVersion.Original;
                }
                foreach (DataColumn dc in currentDocument.dt.Columns)
                {
                    dr2[dc.ColumnName] = dr[dc, version];
                }
                ds.Tables[1].Rows.Add(dr2);
            }
        }

        String fileName = Path.Combine(Api.DefaultDirectory, "MercatorPda.state");
        // Write errors are swallowed, so a failed snapshot is lost without notice.
        try
        {
            using var w = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);
            ds.WriteXml(w, XmlWriteMode.WriteSchema);
        }
        catch
        {
        }
    }

	/// <summary>
	/// Returns null, with the out strings left null, when there is no file, the file fails to load,
	/// or no stem was saved.
	/// </summary>
	internal static Document? restoreState(out string? txtMplaceBeforeText, out string? txtCodeText, out string? txtMplaceAfterText, out string? txtQText)
    {
        Document? currentDocument = null;
        txtMplaceBeforeText = null;
		txtCodeText = null;
		txtMplaceAfterText = null;
		txtQText = null;

        String fileName = Path.Combine(Api.DefaultDirectory, "MercatorPda.state");
        if (File.Exists(fileName))
        {
            DataSet? ds = TorlevikApi.Api.DataSetFromXmlFile(fileName);
            if (ds != null)
            {
                // Contains checks let state files written without the location columns still load.
                if (ds.Tables[0].Columns.Contains("mplace_before") && ds.Tables[0].Rows[0]["mplace_before"] != DBNull.Value)
                    txtMplaceBeforeText = (string)ds.Tables[0].Rows[0]["mplace_before"];

                if (ds.Tables[0].Rows[0]["code"] != DBNull.Value)
                    txtCodeText = (string)ds.Tables[0].Rows[0]["code"];

                if (ds.Tables[0].Columns.Contains("mplace_after") && ds.Tables[0].Rows[0]["mplace_after"] != DBNull.Value)
                    txtMplaceAfterText = (string)ds.Tables[0].Rows[0]["mplace_after"];

                if (ds.Tables[0].Rows[0]["q"] != DBNull.Value)
                    txtQText = (string)ds.Tables[0].Rows[0]["q"];

                if (ds.Tables[0].Rows[0]["stem"] != DBNull.Value)
                {
                    DataTable dt = ds.Tables[1];

                    // delete all rows marqued as deleted
                    bool hasChanges = false;
                    // deleted was written as a bool, so this filter matches the rows recorded as
                    // deleted and deletes them again, restoring their Deleted state.
                    foreach (DataRow dr in dt.Select("deleted=1"))
                    {
                        dr.Delete();
                        hasChanges = true;
                    }

                    // if not isModified, AcceptChanges, else if no row has been deleted and there is at least one row, simulate a change ( to restore rowState )
                    if (Convert.ToBoolean(ds.Tables[0].Rows[0]["isModified"]))
                    {
                        if (!hasChanges && dt.Rows.Count > 0)
                            dt.Rows[0][0] = dt.Rows[0][0]; // simulate changes, max recovery data, IsModified shoud be return true
                    }
                    else
                    {
                        dt.AcceptChanges();
                    }

                    // Dropped after use so the rebuilt table has only the document's own columns.
                    dt.Columns.Remove("deleted");
                    currentDocument = new Document(dt) { Stem = (string)ds.Tables[0].Rows[0]["stem"] };
                    if (ds.Tables[0].Columns.Contains("id_mplace_all_lines") && ds.Tables[0].Rows[0]["id_mplace_all_lines"] != DBNull.Value)
                    {
                        currentDocument.Id_mplace_all_lines = (string)ds.Tables[0].Rows[0]["id_mplace_all_lines"];
                    }
                    if (ds.Tables[0].Columns.Contains("mplace_type") && ds.Tables[0].Rows[0]["mplace_type"] != DBNull.Value)
                    {
                        // The setter also refreshes the location inputs on the tab page when
                        // Globals.Mplace is on.
                        currentDocument.MplaceType = (MplaceType)ds.Tables[0].Rows[0]["mplace_type"];
                    }
                    currentDocument.setListLabelText(Globals.tabbedPage1.LblStem);
                    // Removing the State table leaves the document table as the data set's only
                    // table.
                    ds.Tables.RemoveAt(0);
                }
            }
            try
            {
                // The file is removed whether or not a document was rebuilt, and a failed delete
                // is ignored.
                File.Delete(fileName);
            }
            catch { }
        }
        return currentDocument;
    }
}
