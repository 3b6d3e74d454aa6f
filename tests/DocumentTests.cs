/*
 * Checks how a Document keeps its lines across a save to its XML file and across the saved app
 * state: the document-wide location, MplaceType, removed lines and the modified flag.
 * TwoLineDocument builds the shared input, two lines where only the first has locations of its
 * own, and each test sets the config it needs first.
 */
using System.Data;
using static AlsaLia.Tests.TestApp;

namespace AlsaLia.Tests;

public class DocumentTests
{
    static Document TwoLineDocument(string stem)
    {
        Document document = Document.createNew(TabbedPage1.DataType.Doc);
        document.Stem = stem;
        document.Id_mplace_all_lines = "DOCLOC";
        document.MplaceType = TabbedPage1.MplaceType.InputWithDocumentAndBefore;
        document.Add(new Document.DocRecordDescriptorForAdd { cle = "111", q = 2, id = "I1", id_mplace = "M1", id_mplace2 = "M2" });
        document.Add(new Document.DocRecordDescriptorForAdd { cle = "222", q = 1.5m, id = "I2" });
        return document;
    }

    [Fact]
    public void Saved_document_opens_again_with_its_lines_location_and_MplaceType()
    {
        UseConfig(Config.ValidationEnum.NoValidation, mplace: true).N_DEC_Q = 2;
        Assert.Null(TwoLineDocument("saved").Save());

        Document opened = Document.createNewFromXmlFile("saved", out string error);
        Assert.Null(error);
        Assert.False(opened.IsModified());
        Assert.Equal("DOCLOC", opened.Id_mplace_all_lines);
        Assert.Equal(TabbedPage1.MplaceType.InputWithDocumentAndBefore, opened.MplaceType);
        // With N_DEC_Q set to 2, quantities show two decimals, so 2 becomes "2.00" and 1.5 becomes
        // "1.50"; the state test below leaves N_DEC_Q unset and shows "2".
        Assert.Equal(["2.00 x 111", "1.50 x 222"], opened.ToObservableCollectionOfDocumentRecordDescriptor().Select(l => l.Text));
        // The document-wide DOCLOC takes the place of the line's own M1 in id_mplace, while its M2
        // stays in id_mplace2.
        Assert.Equal("DOCLOC", opened.dt.Rows[0]["id_mplace"]);
        Assert.Equal("M2", opened.dt.Rows[0]["id_mplace2"]);

        Assert.Null(Document.createNewFromXmlFile("never-saved", out error));
        Assert.NotNull(error);
    }

    [Fact]
    public void A_removed_line_makes_a_saved_document_modified_and_leaves_its_file_once_saved()
    {
        UseConfig(Config.ValidationEnum.NoValidation);
        Assert.Null(TwoLineDocument("removed").Save());
        Document opened = Document.createNewFromXmlFile("removed", out _);

        // Removing one row from a document that was just opened and not yet edited is enough to
        // make IsModified true.
        opened.Remove(opened.dt.Rows[0]);
        Assert.True(opened.IsModified());
        Assert.Null(opened.Save());
        Assert.Equal(["222"], Document.createNewFromXmlFile("removed", out _).dt.Rows.Cast<DataRow>().Select(r => r["cle"]));
    }

    [Fact]
    public void State_keeps_a_deleted_row_deleted_and_the_document_modified()
    {
        UseConfig(Config.ValidationEnum.NoValidation, mplace: true);
        Document document = TwoLineDocument("state");
        // AcceptChanges marks both lines unchanged, so the Delete below keeps the second row in
        // the table as Deleted instead of dropping it, and that Deleted row is what the state has
        // to carry over.
        document.AcceptChanges();
        document.dt.Rows[1].Delete();

        StateHelper.saveState(document.IsModified(), "B", "C", "A", "3", document.Stem, document);
        // saveState leaves the deletion pending; the row is still Deleted after the save.
        Assert.Equal(DataRowState.Deleted, document.dt.Rows[1].RowState);
        Document restored = StateHelper.restoreState(out string before, out string code, out string after, out string q);

        Assert.Equal(["B", "C", "A", "3"], new[] { before, code, after, q });
        Assert.Equal("state", restored.Stem);
        // restoreState also sets the main page's stem label and adds the document-wide location to
        // it.
        Assert.Equal("state - Location DOCLOC", MainPage.LblStem.Text);
        Assert.Equal(TabbedPage1.MplaceType.InputWithDocumentAndBefore, restored.MplaceType);
        Assert.True(restored.IsModified());
        Assert.Equal(["2 x 111"], restored.ToObservableCollectionOfDocumentRecordDescriptor().Select(l => l.Text));
        // A second restore returns null, so a saved state is used only once.
        Assert.Null(StateHelper.restoreState(out _, out _, out _, out _));
    }
}
