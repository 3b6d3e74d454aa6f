/*
 * Wraps one DataTable that is either a document table (key, quantity, id, location and stock
 * columns) or a key-only table, and tracks its row states. createNew or createNewFromXmlFile build
 * the table, Add and Remove edit rows, and the ToObservableCollection methods feed lists. Save
 * writes the table with its schema to an .mxml file. Id_mplace_all_lines and MplaceType are stored
 * in the table's ExtendedProperties so that a reload restores them. Setting MplaceType also shows
 * or hides the before and after location inputs on Globals.tabbedPage1.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using static AlsaLia.TabbedPage1;

namespace AlsaLia
{
	class Document
	{
		internal DataTable dt { get; private set; }
		internal Document (DataTable dt)
		{
			this.dt = dt;
			TableName = dt.TableName;
		}
		internal string TableName { get; private set; }
		internal string Stem { get; set; }
		/// <summary>
		/// When set, Add writes this location into each new line's id_mplace, and the list label
		/// shows it.
		/// </summary>
		internal string? Id_mplace_all_lines { get; set; } = null;

        private MplaceType _mplaceType;
        /// <summary>
        /// Assignments are ignored unless Globals.Mplace is on, so the getter keeps the previous
        /// value, which is the enum default at first. The before input shows for the three before
        /// types and the after input for the three after types, so InputBeforeAndAfterItem shows
        /// both.
        /// </summary>
        internal MplaceType MplaceType
        {
            get => _mplaceType;
            set
            {
                if (Globals.Mplace)
                {
                    _mplaceType = value;
                    Globals.tabbedPage1.setMplaceBeforeVisible(value == MplaceType.InputBeforeItem || 
                        value == MplaceType.InputBeforeAndAfterItem ||
                        value == MplaceType.InputWithDocumentAndBefore, value);
                    Globals.tabbedPage1.setMplaceAfterVisible(
                        value == MplaceType.InputAfterItem || 
                        value == MplaceType.InputBeforeAndAfterItem ||
                        value == MplaceType.InputWithDocumentAndAfter, value);
                }
            }
        }

        internal void AcceptChanges()
		{
			dt.AcceptChanges();
		}
		/// <summary>
		/// Writes to Globals.config.dir plus Stem plus .mxml, and returns null on success or the
		/// exception message on failure.
		/// </summary>
		internal string? Save()
		{
			// sauvegarde l'id_mplace_all_lines et le MplaceType dans les ExtendedProperties
			dt.ExtendedProperties["Id_mplace_all_lines"] = Id_mplace_all_lines;
			// Stored as the enum; createNewFromXmlFile reads it back through ToString and
			// TryParse.
			dt.ExtendedProperties["MplaceType"] = MplaceType;
			string fileName = Path.Combine(Globals.config.dir, Stem + ".mxml");

			try
			{
				using (var w = new StreamWriter(fileName, false, Encoding.UTF8))
				{
					// WriteSchema keeps the column types and ExtendedProperties, so the file
					// reloads with the same layout.
					dt.WriteXml(w, XmlWriteMode.WriteSchema);
				}
			}
			catch (Exception e)
			{
				return e.Message;
			}

			// Reached only after a successful write, so after a failed save IsModified still
			// reports the pending changes.
			dt.AcceptChanges();
			return null;
		}

		/// <summary>
		/// Returns true as soon as one row is Added, Modified or Deleted; an empty table, or one
		/// just saved or accepted, gives false.
		/// </summary>
		internal bool IsModified()
		{
			foreach (DataRow dr in dt.Rows)
			{
				if (dr.RowState == DataRowState.Added ||
						dr.RowState == DataRowState.Modified ||
						dr.RowState == DataRowState.Deleted)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Deletes the row as RemoveAll does, so IsModified and saveState see its Deleted state.
		/// </summary>
		internal void Remove(object dataRow)
		{
			((DataRow)dataRow).Delete();
		}

		internal void RemoveAll()
		{
			// Select() returns an array copy, so deleting rows while looping does not disturb an
			// enumeration of Rows.
			foreach (var dr in dt.Select())
			{
				dr.Delete();
			}
		}
		internal class DocRecordDescriptorForAdd
		{
			internal string cle { get; set; }
			internal decimal q { get; set; }
			internal string id { get; set; }
			internal string? id_mplace { get; set; }
			internal string? id_mplace2 { get; set; }
			internal StockDescriptorForList? stock { get; set; }
        }

		public class StockDescriptorForList
		{
			public string s_modele { get; set; }
			public string s_cle1 { get; set; }
			public string s_cle2 { get; set; }
			public string s_cle3 { get; set; }
			public string free_field { get; set; }

			public string ToJsonString()
			{
				return JsonConvert.SerializeObject(this);
			}

			/// <summary>
			/// Blank input and JSON that fails to parse both yield null instead of an exception.
			/// </summary>
			public static StockDescriptorForList? FromJsonString(string s)
			{
				if (string.IsNullOrWhiteSpace(s))
				{
					return null;
				}
				try
				{
					return JsonConvert.DeserializeObject<StockDescriptorForList>(s);
				}
				catch
				{
					return null;
				}
			}
		}

        internal void Add(DocRecordDescriptorForAdd docRecordDescriptor)
		{
			// The q column tells document tables from key-only tables. Values are passed by
			// position, so they must follow createNew's column order: cle, q, id, id_mplace,
			// stock, id_mplace2.
			if (dt.Columns.Contains("q"))
			{
				dt.Rows.Add
				(
					docRecordDescriptor.cle,
					docRecordDescriptor.q,
					docRecordDescriptor.id,
					docRecordDescriptor.id_mplace,
					docRecordDescriptor.stock?.ToJsonString() ?? "",
					docRecordDescriptor.id_mplace2
				);
				if (!string.IsNullOrEmpty(Id_mplace_all_lines))
				{
					// Overrides the line's own location; for example, a line added with id_mplace
					// A while Id_mplace_all_lines is B ends up with B.
					dt.Rows[dt.Rows.Count - 1]["id_mplace"] = Id_mplace_all_lines;
				}
			}
			else
			{
				dt.Rows.Add(docRecordDescriptor.cle);
			}
		}

		internal ObservableCollection<DocumentRecordDescriptorForObservableCollection> ToObservableCollectionOfDocumentRecordDescriptor()
		{
			ObservableCollection<DocumentRecordDescriptorForObservableCollection> ret = new ObservableCollection<DocumentRecordDescriptorForObservableCollection>();
			foreach (DataRow dr in dt.Rows)
			{
				// Reading current values of a deleted row throws, so deleted and detached rows are
				// skipped; each item's text is transformQ of q, then " x ", then cle.
				if (dr.RowState != DataRowState.Deleted && dr.RowState != DataRowState.Detached)
					ret.Add(new DocumentRecordDescriptorForObservableCollection(
						dr, Divers.transformQ(Convert.ToDecimal(dr["q"])) + " x " + (string)dr["cle"])
					);
			}
			return ret;
		}

		internal ObservableCollection<SerialRecordDescriptorForObservableCollection> ToObservableCollectionOfSerialRecordDescriptor()
		{
			ObservableCollection<SerialRecordDescriptorForObservableCollection> ret = new ObservableCollection<SerialRecordDescriptorForObservableCollection>();
			foreach (DataRow dr in dt.Rows)
			{
				if (dr.RowState != DataRowState.Deleted && dr.RowState != DataRowState.Detached)
					ret.Add(new SerialRecordDescriptorForObservableCollection(dr, (string)dr["cle"])
					);
			}
			return ret;
		}

		internal void setListLabelText(Microsoft.Maui.Controls.Label label)
		{
			if (!string.IsNullOrEmpty(Id_mplace_all_lines))
			{
				// Iif_langue picks the location suffix for Globals.langue, so the label reads
				// stem, suffix, then the location id.
				label.Text = Stem + TorlevikApi.Api.Iif_langue(Globals.langue, " - Standort ", " - Location ", " - Locatie ", " - Emplac. ") + Id_mplace_all_lines;
			}
			else
			{
				label.Text = Stem;
			}
		}

		internal static Document createNew(DataType dataType)
		{
			DataTable dt;
			// Doc tables get six columns in the order Add relies on; any other data type gets only
			// cle.
			if (dataType == DataType.Doc)
			{
				dt = new DataTable(dataType.ToString()) { };
				dt.Columns.Add("cle", typeof(string));
				dt.Columns.Add("q", typeof(decimal));
				dt.Columns.Add("id", typeof(string));
				// Assigning an id longer than 10 characters to this column throws.
				dt.Columns["id"].MaxLength = 10;
				dt.Columns.Add("id_mplace", typeof(string));
				dt.Columns.Add("stock", typeof(string));
				dt.Columns.Add("id_mplace2", typeof(string));
			}
			else
			{
				dt = new DataTable(dataType.ToString()) { };
				dt.Columns.Add("cle", typeof(string));
			}
			Document document = new Document(dt);
			return document;
		}

        internal static Document? createNewFromXmlFile(string stem, out string? error)
        {
			error = null;
            DataSet? ds = TorlevikApi.Api.DataSetFromXmlFile(Path.Combine(Globals.config.dir, stem + ".mxml"));
            if (ds == null)
            {
                error = TorlevikApi.Api.LastError;
                return null;
            }
            DataTable dt = ds.Tables[0];

            // rétro-compatibilité, certains documents n'ont pas de colonne id_mplace, stock ou id_mplace2
            if (!dt.Columns.Contains("id_mplace"))
            {
                dt.Columns.Add("id_mplace", typeof(string));
            }
			if (!dt.Columns.Contains("stock"))
			{
				dt.Columns.Add("stock", typeof(string));
			}
			if(!dt.Columns.Contains("id_mplace2"))
			{
				dt.Columns.Add("id_mplace2", typeof(string));
            }
            // Commits the loaded rows so a freshly opened document starts with IsModified false.
            dt.AcceptChanges();

            Document doc = new Document(dt) { Stem = stem };

            // l'id_mplace à appliquer sur ttes les lignes se trouve dans ExtendedProperties
            if (dt.ExtendedProperties.ContainsKey("Id_mplace_all_lines"))
            {
                doc.Id_mplace_all_lines = (string)dt.ExtendedProperties["Id_mplace_all_lines"];
            }
            // la variable MplaceType se trouve normalement dans ExtendedProperties
            if (dt.ExtendedProperties.ContainsKey("MplaceType") &&
				MplaceType.TryParse(dt.ExtendedProperties["MplaceType"].ToString(), out MplaceType type))
			{
				// Goes through the setter, so the tab page inputs update only when Globals.Mplace
				// is on.
				doc.MplaceType = type;
			}

            return doc;
        }
    }
}
