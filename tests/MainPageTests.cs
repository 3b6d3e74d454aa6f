/*
 * Drives the main page as a user would, with TestApp's button presses, list taps and dialogs, and
 * checks what ends up in its line list. A line needs a code and a usable quantity; with Sqlite
 * validation it also needs an item in the catalog that MakeCatalog writes, and locations are
 * checked against its MPLACE table. Dialogs are modal pages on the navigation stack, so each step
 * waits for a stack depth or a label text before going on.
 */
using static AlsaLia.Tests.TestApp;

namespace AlsaLia.Tests;

public class MainPageTests
{
    [Fact]
    public void New_document_gets_two_lines_from_the_local_catalog_and_opens_again_after_saving()
    {
        UseConfig(Config.ValidationEnum.Sqlite).subdir = "scan";
        MakeCatalog([["I1", "Chair", "111"], ["I2", "Table", "222"], ["I3", "Lamp", "222"]]);

        NewDocument("docA");
        Scan("111", "2");
        // Code 222 matches both I2 and I3, so the page asks which item is meant, and choosing "I3
        // Lamp" adds the line with that item.
        Find<Entry>("txtCode").Text = "222";
        Find<Entry>("txtCode").SendCompleted();
        Choose(Dialog(), "I3 Lamp");
        WaitFor(() => Lines.Count == 2);
        // After each added line the quantity field goes back to qDef, which is 1 here; that is why
        // the 222 line gets quantity 1 although 2 was typed for the first one.
        Assert.Equal("1", Find<Entry>("txtQ").Text);
        Press(MainPage.CurrentPage, "Save");

        NewDocument("docB", "Serial");
        // A Serial document takes the scanned code alone as its line, even though SN1 is not in
        // the catalog.
        Scan("SN1");
        Assert.Equal(["SN1"], Lines.Select(l => l.Text));
        Press(MainPage.CurrentPage, "Save");

        Press(MainPage.CurrentPage, "Open");
        Choose(Dialog(), "docA");
        WaitFor(() => MainPage.LblStem.Text == "docA");
        Assert.Equal(["2 x 111", "1 x 222"], Lines.Select(l => l.Text));
        // The detail shows id and model because UseConfig sets both showIdInList and
        // showModelInList.
        Assert.Equal(["I1 | Chair", "I3 | Lamp"], Lines.Select(l => l.Detail));
    }

    [Fact]
    public void A_line_is_refused_without_code_or_quantity_or_an_item_in_the_catalog()
    {
        UseConfig(Config.ValidationEnum.Sqlite);
        MakeCatalog([["I1", "Chair", "111"]]);
        NewDocument("refused");
        // Each of these four scans is refused: a blank code, a zero quantity, a quantity that is
        // not a number, and a code that is not in the catalog.
        Scan("  ");
        Scan("111", "0");
        Scan("111", "x");
        Scan("999");
        Assert.Empty(Lines);

        // allowQZero lets the zero quantity through, and 111 is in the catalog, so this scan adds
        // a line.
        Globals.config.allowQZero = true;
        Scan("111", "0");
        Assert.Single(Lines);
    }

    [Fact]
    public void Location_before_the_item_must_be_in_the_local_MPLACE()
    {
        UseConfig(Config.ValidationEnum.Sqlite, mplace: true);
        MakeCatalog([["I1", "Chair", "111"]], "M1");
        NewDocument("located", mplaceType: "InputBeforeItem");
        // With InputBeforeItem, only the field for the location before the item is shown.
        Assert.True(Find<Entry>("txtMplaceBefore").IsVisible);
        Assert.False(Find<Entry>("txtMplaceAfter").IsVisible);

        // M9 is not in MPLACE, so the line is refused; M1 is in MPLACE and lands in id_mplace.
        Scan("111", mplaceBefore: "M9");
        Assert.Empty(Lines);
        Scan("111", mplaceBefore: "M1");
        Assert.Equal("M1", Lines.Single().Row["id_mplace"]);
    }

    [Fact]
    public void The_New_dialog_stays_open_on_a_location_that_is_not_in_MPLACE()
    {
        UseConfig(Config.ValidationEnum.Sqlite, mplace: true);
        MakeCatalog([], "M1");
        Page askName = AskNewDocumentName();
        Entry[] entries = Descendants(askName).OfType<Entry>().ToArray();
        entries[0].Text = "nowhere";
        // The name dialog's second entry holds the document's location.
        entries[1].Text = "M9";
        Press(askName, "OK");
        // OK is disabled while the location is checked; once it is enabled again, the dialog is
        // still on top because M9 was refused.
        WaitFor(() => Descendants(askName).OfType<Button>().First(b => b.Text == "OK").IsEnabled);
        Assert.Same(askName, Dialog());

        entries[1].Text = "M1";
        Press(askName, "OK");
        // Once the location is accepted, the MplaceType choice is asked, and the stem label then
        // shows the location.
        Choose(Dialog(), "NoInput");
        WaitFor(() => MainPage.LblStem.Text == "nowhere - Location M1");
    }

    [Fact]
    public void A_new_document_with_a_location_gives_it_to_every_line()
    {
        UseConfig(Config.ValidationEnum.Sqlite, mplace: true);
        MakeCatalog([["I1", "Chair", "111"]], "M1", "M2");
        NewDocument("whole", mplaceType: "InputWithDocumentAndAfter", mplace: "M1");
        Assert.Equal("whole - Location M1", MainPage.LblStem.Text);

        Find<Entry>("txtMplaceAfter").Text = "M2";
        Scan("111");
        // The document's M1 goes into id_mplace of the line, and the after-item field's M2 into
        // id_mplace2; clearing the field afterwards keeps it out of the next test.
        Assert.Equal("M1", Lines.Single().Row["id_mplace"]);
        Assert.Equal("M2", Lines.Single().Row["id_mplace2"]);
        Find<Entry>("txtMplaceAfter").Text = "";
    }

    [Fact]
    public void A_dialog_takes_one_answer_when_tapped_twice_or_after_Cancel()
    {
        UseConfig(Config.ValidationEnum.NoValidation);
        NewDocument("first");
        Press(MainPage.CurrentPage, "Save");

        Press(MainPage.CurrentPage, "Open");
        Page documents = Dialog();
        // After Cancel, the Open dialog ignores the later tap on "first".
        Press(documents, "Cancel");
        Choose(documents, "first");

        Press(MainPage.CurrentPage, "New");
        Page types = Dialog();
        // Only the first tap counts, so Doc is taken and the tap on Serial is ignored.
        Choose(types, "Doc");
        Choose(types, "Serial");
        Page askName = Dialog();
        Press(askName, "Cancel");
        Press(askName, "OK");
        WaitFor(() => MainPage.Navigation.ModalStack.Count == 0);
        // If any second answer had been taken, a new document would have replaced "first" in the
        // label.
        Assert.Equal("first", MainPage.LblStem.Text);
    }

    [Fact]
    public void New_and_Open_are_refused_while_the_config_is_not_valid()
    {
        // Creates the app without UseConfig and reads the config after deleting its file, so
        // Globals.config carries an error; New and Open then open no dialog.
        _ = AppWindow;
        File.Delete(Path.Combine(TorlevikTunnel.PlatformMaui.Api.DefaultDirectory, "TorlevikPda.cfg"));
        Globals.config = Config.Read();
        Press(MainPage.CurrentPage, "New");
        Press(MainPage.CurrentPage, "Open");
        Assert.Empty(MainPage.Navigation.ModalStack);
    }
}
