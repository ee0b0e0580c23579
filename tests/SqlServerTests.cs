/*
 * Tests Module1.GetTableNames and ImportBtrFiles against a SqlServerStandIn whose tables live in a
 * SQLite file inside a temporary folder for each test instance. Setup and checks go straight to
 * that file through Sql. WriteBtrFile writes the Btr input files as DataTable XML into the same
 * folder, and Import points ImportBtrFiles at that folder with a connection string. Dispose stops
 * the server first and then deletes the folder along with the database in it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit;

// listing tables and importing Btr files, against the SQL Server stand-in on a free port, its data in
// a SQLite file of the test's own
public unsafe class SqlServerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and catalog.db.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly SqlServerStandIn server;

    public SqlServerTests()
    {
        // Port 0 lets the server take a free port, and ConnectionString reads the actual port back
        // from server.Port.
        server = new SqlServerStandIn(0, Path.Combine(folder, "catalog.db"));
    }

    private static K_SqlBulkImExportCtrl* T => (K_SqlBulkImExportCtrl*)Module1.KGetSqlBulkImExport();

    private string ConnectionString => "Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=sa";

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(folder, true);
    }

    private List<string> Sql(string sql)
    {
        var rows = new List<string>();
        // Pooling=false makes each call fully close its SQLite connection, so no call holds the
        // file open for the next one or for the folder delete in Dispose.
        using (var db = new SqliteConnection("Data Source=" + Path.Combine(folder, "catalog.db") + ";Pooling=false"))
        {
            db.Open();
            SqliteCommand command = db.CreateCommand();
            command.CommandText = sql;
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Only the first column is read, as a string, so callers join columns in SQL
                    // (C0 || ' ' || C1) to check several at once; DDL statements just return an
                    // empty list.
                    rows.Add(reader.GetString(0));
                }
            }
        }
        return rows;
    }

    private void WriteBtrFile(string name, params object[][] rows)
    {
        var table = new DataTable(name);
        // Column types come from the first row only, and the columns are named C0, C1, … to match
        // the test tables, so later rows must fit those types.
        foreach (object value in rows[0])
        {
            table.Columns.Add("C" + table.Columns.Count, value.GetType());
        }
        foreach (object[] row in rows)
        {
            table.Rows.Add(row);
        }
        // The file takes the table argument's name plus .xml, e.g. Btr_Artikel.xml, and is
        // imported into BTR_ARTIKEL even though the case differs.
        table.WriteXml(Path.Combine(folder, name + ".xml"));
    }

    private bool Import(string connectionString)
    {
        return Module1.ImportBtrFiles(T, K_Host.MakeLStringW(folder), K_Host.MakeLStringW(connectionString));
    }

    [Fact]
    public void GetTableNamesKeepsTheUserTablesThatMatchSorted()
    {
        Sql("create table KST_B (X int); create table KST_A (X int); create table ALU_C (X int); create table ROLL_D (X int); create view KST_V as select * from KST_A");

        // The view KST_V matches KST_ but is left out, and the names come back sorted no matter
        // the order in which they were created.
        Assert.Equal(new[] { "ALU_C", "KST_A", "KST_B" }, Module1.GetTableNames(T, ConnectionString, new[] { new Regex("KST_"), new Regex("ALU_"), new Regex("_D") }, false));
        // With true the names carry the dbo. prefix and are matched in that form; Escape is needed
        // because an unescaped dot matches any character.
        Assert.Equal(new[] { "dbo.KST_A", "dbo.KST_B" }, Module1.GetTableNames(T, ConnectionString, new[] { new Regex(Regex.Escape("dbo.KST_")), new Regex("KST_") }, true));
    }

    [Fact]
    public void ImportBtrFilesReplacesTheRowsOfEachTableByThoseOfItsFile()
    {
        Sql("create table BTR_ARTIKEL (C0 int, C1 nvarchar(50)); create table BTR_FARBE (C0 nvarchar(20)); insert into BTR_ARTIKEL values (9, 'alt')");
        WriteBtrFile("Btr_Artikel", new object[] { 1, "Fenster" }, new object[] { 2, "O'Tür" });
        WriteBtrFile("Btr_Farbe", new object[] { "weiß" });

        Assert.True(Import(ConnectionString));
        // A second import leaves the same two rows, not four, and row 9 is gone, so each import
        // replaces the table's rows instead of adding to them.
        Assert.True(Import(ConnectionString));

        Assert.Equal(new[] { "1 Fenster", "2 O'Tür" }, Sql("select C0 || ' ' || C1 from BTR_ARTIKEL order by C0"));
        Assert.Equal(new[] { "weiß" }, Sql("select C0 from BTR_FARBE"));
    }

    [Fact]
    public void ImportBtrFilesWhoseBulkCopyFailsKeepsTheOldRows()
    {
        Sql("create table BTR_FARBE (C0 nvarchar(20)); insert into BTR_FARBE values ('alt')");
        // The second value adds an int column C1 that BTR_FARBE lacks, so the import throws
        // InvalidOperationException and the row 'alt' survives.
        WriteBtrFile("Btr_Farbe", new object[] { "weiß", 1 });

        Assert.Throws<InvalidOperationException>(() => Import(ConnectionString));

        Assert.Equal(new[] { "alt" }, Sql("select C0 from BTR_FARBE"));
    }

    [Fact]
    public void ImportBtrFilesFromAServerThatCannotBeOpenedImportsNothingAndSaysSo()
    {
        // Binding to port 0 and then stopping gives a port that was free a moment ago and now has
        // no listener, and Connect Timeout=2 keeps the failed open short.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Sql("create table BTR_FARBE (C0 nvarchar(20))");
        WriteBtrFile("Btr_Farbe", new object[] { "weiß" });

        // Unlike the failed bulk copy, this failure is reported as false rather than thrown, and
        // the empty table shows nothing was written.
        Assert.False(Import("Data Source=127.0.0.1," + port + ";User ID=sa;Password=sa;Connect Timeout=2"));

        Assert.Empty(Sql("select C0 from BTR_FARBE"));
    }
}
