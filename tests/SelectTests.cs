/*
 * Tests that Module1's select builders write the export's SELECT text into a SqlCommand, starting
 * from the prefix Command, then the bracketed table name, then a WHERE clause chosen by the table.
 * Each builder gets the control pointer from T and id lists built by L through K_Host, and the
 * assertions read back CommandText and Parameters. Filtered calls BuildFilteredSelect with one
 * fixed set of three different lists, so the list that shows up in the clause tells which one the
 * table picks.
 */
using System.Data.SqlClient;
using Xunit;

// the export selects, with id lists made as the host makes them
public unsafe class SelectTests
{
    /// <summary>
    /// Command ends with an open bracket, so every builder has to close the table name itself; the
    /// expected strings are built as Command + table + "]" + where.
    /// </summary>
    private const string Command = "SELECT * FROM [";

    /// <summary>
    /// Each access calls KGetSqlBulkImExport again and casts the pointer it returns; no test keeps
    /// its own copy.
    /// </summary>
    private static K_SqlBulkImExportCtrl* T => (K_SqlBulkImExportCtrl*)Module1.KGetSqlBulkImExport();

    /// <summary>
    /// The ids go straight to K_Host.MakeStringList, and L() with no arguments gives the empty list
    /// the Materialpreise test needs.
    /// </summary>
    private static K_String_List* L(params string[] ids) => K_Host.MakeStringList(ids);

    private static string Filtered(string table)
    {
        var readCommand = new SqlCommand();
        // The lists differ on purpose: H1 alone, P1 and P2, B1 alone. For example, KST_PROFILEALLG
        // gives IN ('P1', 'P2') from the second list and alu_beschichter gives IN ('B1') from the
        // third. The builder must return true before the text is checked.
        Assert.True(Module1.BuildFilteredSelect(T, Command, readCommand, table, L("H1"), L("P1", "P2"), L("B1")));
        return readCommand.CommandText;
    }

    [Fact]
    public void FilteredSelectTakesTheRowsOfTheHersteller()
    {
        Assert.Equal("SELECT * FROM [KST_Hersteller] WHERE HST_ID IN ('H1')", Filtered("KST_Hersteller"));
    }

    [Theory]
    [InlineData("KST_PROFILEALLG", " WHERE P01_PROFILGRUPPE IN ('P1', 'P2')")]
    [InlineData("alu_beschichter", " WHERE BS_ID IN ('B1')")]
    [InlineData("ALU_PROFILGRUPPEN", " WHERE PG_HERSTELLER IN ('H1')")]
    [InlineData("ROLL_PANZERSYSTEM", " WHERE S02_HERSTELLER IN ('H1')")]
    [InlineData("KST_UNBEKANNT", "")]
    [InlineData("BTR_X", "")]
    public void TheTableChoosesTheColumnAndTheList(string table, string where)
    {
        // Unmatched tables such as KST_UNBEKANNT and BTR_X get no WHERE at all, and the lower-case
        // alu_beschichter still matches its rule.
        Assert.Equal(Command + table + "]" + where, Filtered(table));
    }

    [Fact]
    public void IntervallSelectAddsTheIntervalToTheProfilgruppenFilter()
    {
        var readCommand = new SqlCommand();
        Module1.BuildIntervallSelect(T, Command, readCommand, "KST_ProfAusfuehrungTab", L("H1"), L("P1"), "7");

        // The interval value goes in as the parameter @IntervallID, not into the text, and ORDER
        // BY keeps the rows ascending by the same PR7_ID column.
        Assert.Equal("SELECT * FROM [KST_ProfAusfuehrungTab] WHERE PR7_PROFILGRUPPE IN ('P1') AND PR7_ID > @IntervallID ORDER BY PR7_ID", readCommand.CommandText);
        Assert.Equal("7", readCommand.Parameters["@IntervallID"].Value);
    }

    [Fact]
    public void WithoutAnIntervalOnlyTheOrderStays()
    {
        var readCommand = new SqlCommand();
        Module1.BuildIntervallSelectUnfiltered(T, Command, readCommand, "PRFIVW_BEDINGUNGEN", "3");
        // Building twice on one command with 3 and then 5 leaves one parameter holding 5 and the
        // clause written once, so a builder replaces what it finds instead of appending.
        Module1.BuildIntervallSelectUnfiltered(T, Command, readCommand, "PRFIVW_BEDINGUNGEN", "5");
        Assert.Equal("SELECT * FROM [PRFIVW_BEDINGUNGEN] WHERE BED_ID > @IntervallID ORDER BY BED_ID", readCommand.CommandText);
        Assert.Equal("5", ((SqlParameter)Assert.Single(readCommand.Parameters)).Value);

        readCommand = new SqlCommand();
        // A null interval drops both the comparison and the parameter, leaving only the ORDER BY.
        Module1.BuildIntervallSelectUnfiltered(T, Command, readCommand, "KST_DIFFENTRY", null);
        Assert.Equal("SELECT * FROM [KST_DIFFENTRY] ORDER BY DIF_ID", readCommand.CommandText);
        Assert.Empty(readCommand.Parameters);
    }

    [Fact]
    public void TransTexteSelectTakesTheSectionsOfTheHersteller()
    {
        var readCommand = new SqlCommand();
        Module1.BuildTransTexteSelect(T, Command, readCommand, "ALU_TRANSTEXTE", L("AB", "CD"));
        Assert.Equal("SELECT * FROM [ALU_TRANSTEXTE] WHERE TRA_SECTION IN ('AB', 'CD')", readCommand.CommandText);
    }

    [Fact]
    public void DiffEntrySelectKeepsClass202()
    {
        var readCommand = new SqlCommand();
        Module1.BuildDiffEntrySelect(T, Command, readCommand, "KST_DIFFENTRY", L("AB"));
        // The OR keeps rows of class 202 even when their key path is in none of the listed
        // sections.
        Assert.Equal("SELECT * FROM [KST_DIFFENTRY] WHERE DIF_KEYPATH0 IN ('AB') OR DIF_CLASSNR = 202", readCommand.CommandText);
    }

    [Fact]
    public void MaterialpreiseSelectHasNoFilterForAnEmptyCustomerList()
    {
        var readCommand = new SqlCommand();
        // An empty list gives no WHERE at all rather than IN (); the same command is then reused
        // with C1, and its text is rewritten.
        Module1.BuildMaterialpreiseSelect(T, Command, readCommand, "KST_MATERIALPREISE", L());
        Assert.Equal("SELECT * FROM [KST_MATERIALPREISE]", readCommand.CommandText);

        Module1.BuildMaterialpreiseSelect(T, Command, readCommand, "KST_MATERIALPREISE", L("C1"));
        Assert.Equal("SELECT * FROM [KST_MATERIALPREISE] WHERE MAT_HERSTELLER IN ('C1')", readCommand.CommandText);
    }

    [Fact]
    public void TableNamesAndIdsAreQuoted()
    {
        // A bracket inside the name is doubled, so KST_A]B becomes [KST_A]]B], and a quote inside
        // an id is doubled, so O'Neil becomes 'O''Neil'.
        Assert.Equal("SELECT * FROM [KST_A]]B]", Filtered("KST_A]B"));

        var readCommand = new SqlCommand();
        Module1.BuildTransTexteSelect(T, Command, readCommand, "KST_TRANSTEXTE", L("O'Neil"));
        Assert.Equal("SELECT * FROM [KST_TRANSTEXTE] WHERE TRA_SECTION IN ('O''Neil')", readCommand.CommandText);
    }
}
