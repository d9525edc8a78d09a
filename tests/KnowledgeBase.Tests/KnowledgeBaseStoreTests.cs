/*
 * xUnit tests for KnowledgeBaseStore's file persistence, each run in its own temporary directory
 * that Dispose deletes. They check saveFile/loadFile round trips of schema, rows and relations,
 * appending data-only files to existing tables, the fileName-based overloads, how text values are
 * converted on load, and which failures reach the caller. Sample builds the shared fixture with a
 * composite key and relation. WriteRecords writes input files by hand as length-prefixed strings,
 * and AssertSameRows compares the results row by row.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using KnowledgeBase;
using Xunit;

public class KnowledgeBaseStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own directory and
    /// no files are shared.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("kb").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string FilePath(string name) => Path.Combine(dir, name);

    // Ordini (chiave Anno + Numero) e Righe (Id AutoIncrement), legate da Anno + Numero.
    private static DataSet Sample()
    {
        var ds = new DataSet();
        var ord = ds.Tables.Add("Ordini");
        ord.Columns.Add("Anno", typeof(int));
        ord.Columns.Add("Numero", typeof(long));
        ord.Columns.Add("Cliente", typeof(string));
        ord.PrimaryKey = new[] { ord.Columns["Anno"], ord.Columns["Numero"] };
        var rig = ds.Tables.Add("Righe");
        rig.Columns.Add("Id", typeof(int)).AutoIncrement = true;
        rig.Columns.Add("Anno", typeof(int));
        rig.Columns.Add("Numero", typeof(long));
        rig.Columns.Add("Prezzo", typeof(double));
        rig.Columns.Add("Evaso", typeof(bool));
        rig.Columns.Add("Data", typeof(DateTime));
        rig.PrimaryKey = new[] { rig.Columns["Id"] };
        // Composite-key relation: both key columns must come back in the same order for the
        // round-trip assertions to pass.
        ds.Relations.Add("OrdiniRighe", ord.PrimaryKey, new[] { rig.Columns["Anno"], rig.Columns["Numero"] });
        ord.Rows.Add(2024, 1L, "Rossi");
        ord.Rows.Add(2024, 2L, "Bianchi");
        // The 500 ms part and the 0.1 price check that loading keeps sub-second time and exact
        // double values, because rows are compared by value and by type.
        rig.Rows.Add(null, 2024, 1L, 12.75, true, new DateTime(2024, 3, 1, 10, 20, 30, 500));
        rig.Rows.Add(null, 2024, 2L, 0.1, false, new DateTime(1999, 12, 31));
        return ds;
    }

    /// <summary>
    /// BinaryWriter.Write(string) emits a 7-bit-encoded length prefix and then the encoded bytes.
    /// This lets tests build input files directly, including malformed ones.
    /// </summary>
    private void WriteRecords(string name, params string[] records)
    {
        using var bw = new BinaryWriter(File.Create(FilePath(name)), new UTF8Encoding(true));
        foreach (var s in records)
        {
            bw.Write(s);
        }
    }

    private static string[] Names(DataColumn[] cols) => cols.Select(c => c.ColumnName).ToArray();

    /// <summary>
    /// Rows are matched by index, so order matters. Assert.Equal on the object arrays also needs
    /// matching element types, so a long 1L would not equal an int 1.
    /// </summary>
    private static void AssertSameRows(DataTable expected, DataTable actual)
    {
        Assert.Equal(expected.Rows.Count, actual.Rows.Count);
        for (int i = 0; i < expected.Rows.Count; i++)
        {
            Assert.Equal(expected.Rows[i].ItemArray, actual.Rows[i].ItemArray);
        }
    }

    [Fact]
    public void SaveFileAndLoadFileRoundTripSchemaAndRows()
    {
        var ds = Sample();
        new KnowledgeBaseStore().saveFile(FilePath("kb.dat"), ds);

        var store = new KnowledgeBaseStore();
        store.loadFile(FilePath("kb.dat"));
        var loaded = store.dsData;

        Assert.Equal(new[] { "Ordini", "Righe" }, loaded.Tables.Cast<DataTable>().Select(t => t.TableName));
        foreach (DataTable tb in ds.Tables)
        {
            var lt = loaded.Tables[tb.TableName];
            Assert.Equal(tb.Columns.Cast<DataColumn>().Select(c => (c.ColumnName, c.DataType, c.AutoIncrement)),
                         lt.Columns.Cast<DataColumn>().Select(c => (c.ColumnName, c.DataType, c.AutoIncrement)));
            Assert.Equal(Names(tb.PrimaryKey), Names(lt.PrimaryKey));
            AssertSameRows(tb, lt);
        }
        var rel = Assert.Single(loaded.Relations.Cast<DataRelation>());
        Assert.Equal("OrdiniRighe", rel.RelationName);
        Assert.Equal("Ordini", rel.ParentTable.TableName);
        Assert.Equal("Righe", rel.ChildTable.TableName);
        Assert.Equal(new[] { "Anno", "Numero" }, Names(rel.ParentColumns));
        Assert.Equal(new[] { "Anno", "Numero" }, Names(rel.ChildColumns));
    }

    [Fact]
    public void RoundTripKeepsNullsSkipsDeletedRowsAndLoadsChildTablesFirst()
    {
        var ds = new DataSet();
        var figli = ds.Tables.Add("Figli");
        figli.Columns.Add("IdPadre", typeof(int));
        figli.Columns.Add("Quantita", typeof(int));
        figli.Columns.Add("Nota", typeof(string));
        figli.Columns.Add("Evaso", typeof(bool));
        figli.Columns.Add("Data", typeof(DateTime));
        // Figli is added before its parent Padri, so loading must handle a child table coming
        // first while constraints stay enforced.
        var padri = ds.Tables.Add("Padri");
        padri.Columns.Add("Id", typeof(int));
        ds.Relations.Add("PadriFigli", padri.Columns["Id"], figli.Columns["IdPadre"]);
        padri.Rows.Add(1);
        padri.Rows.Add(2);
        // All nullable fields are null, and loading must give DBNull for them rather than the type
        // defaults that empty text produces in ReaderValueRules.
        figli.Rows.Add(1, null, null, null, null);
        ds.AcceptChanges();
        // After AcceptChanges this row is marked Deleted rather than removed. The save must leave
        // it out, so only Id 1 is loaded.
        padri.Rows[1].Delete();
        new KnowledgeBaseStore().saveFile(FilePath("kb.dat"), ds);

        var store = new KnowledgeBaseStore();
        store.loadFile(FilePath("kb.dat"));
        Assert.Equal(new object[] { 1 }, Assert.Single(store.dsData.Tables["Padri"].Rows.Cast<DataRow>()).ItemArray);
        Assert.Equal(new object[] { 1, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value },
                     Assert.Single(store.dsData.Tables["Figli"].Rows.Cast<DataRow>()).ItemArray);
        Assert.True(store.dsData.EnforceConstraints);
    }

    [Fact]
    public void OnlyDataFileIsAppendedToExistingTables()
    {
        var ds = Sample();
        new KnowledgeBaseStore().saveOnlyDataFile(FilePath("dati.dat"), ds);

        var store = new KnowledgeBaseStore();
        // Clone copies the schema only. The extra Verdi row checks that loading a data-only file
        // appends after existing rows: that gives 3 Ordini rows, with Verdi still at index 0.
        store.dsData = ds.Clone();
        store.dsData.Tables["Ordini"].Rows.Add(2023, 9L, "Verdi");
        store.loadFile(FilePath("dati.dat"));

        var ord = store.dsData.Tables["Ordini"];
        Assert.Equal(3, ord.Rows.Count);
        Assert.Equal(new object[] { 2023, 9L, "Verdi" }, ord.Rows[0].ItemArray);
        Assert.Equal(ds.Tables["Ordini"].Rows[1].ItemArray, ord.Rows[2].ItemArray);
        AssertSameRows(ds.Tables["Righe"], store.dsData.Tables["Righe"]);
    }

    [Fact]
    public void OverloadsUseFileNameAndSkipEmptyData()
    {
        var store = new KnowledgeBaseStore();
        store.dsData = Sample();
        // No fileName has been set yet, so the parameterless save must write nothing.
        store.saveFile();
        Assert.Empty(Directory.GetFiles(dir));

        store.fileName = FilePath("kb.dat");
        store.saveFile();
        var reader = new KnowledgeBaseStore();
        reader.fileName = FilePath("kb.dat");
        reader.loadFile();
        AssertSameRows(store.dsData.Tables["Righe"], reader.dsData.Tables["Righe"]);
        // The same data saved through the explicit-path overload must give byte-identical output.
        store.saveFile(FilePath("kb2.dat"));
        Assert.Equal(File.ReadAllBytes(FilePath("kb.dat")), File.ReadAllBytes(FilePath("kb2.dat")));

        store.saveOnlyDataFile(FilePath("dati.dat"));
        store.fileName = FilePath("dati2.dat");
        store.saveOnlyDataFile();
        Assert.Equal(File.ReadAllBytes(FilePath("dati.dat")), File.ReadAllBytes(FilePath("dati2.dat")));
        // BinaryWriter prefixes "DT" with its length byte 2, so a data-only file is expected to
        // begin with that record.
        Assert.StartsWith("\u0002DT", File.ReadAllText(FilePath("dati.dat")));

        var before = File.ReadAllBytes(FilePath("kb.dat"));
        var empty = new KnowledgeBaseStore();
        empty.dsData = new DataSet();
        // The one-argument overload does not write an empty dsData, so the earlier file bytes stay
        // untouched.
        empty.saveFile(FilePath("kb.dat"));
        Assert.Equal(before, File.ReadAllBytes(FilePath("kb.dat")));

        // Passing an empty DataSet explicitly truncates the file to zero bytes instead, and
        // loading that file yields no tables.
        empty.saveFile(FilePath("kb.dat"), new DataSet());
        Assert.Equal(0, new FileInfo(FilePath("kb.dat")).Length);
        var vuoto = new KnowledgeBaseStore();
        vuoto.loadFile(FilePath("kb.dat"));
        Assert.Empty(vuoto.dsData.Tables);

        // A row-less clone is saved to check that the relation still loads and Righe stays empty.
        new KnowledgeBaseStore().saveFile(FilePath("schema.dat"), Sample().Clone());
        var schema = new KnowledgeBaseStore();
        schema.loadFile(FilePath("schema.dat"));
        Assert.Single(schema.dsData.Relations);
        Assert.Empty(schema.dsData.Tables["Righe"].Rows);
    }

    [Fact]
    public void ReaderValueRules()
    {
        // Column name/value pairs follow the table name T and RW. Day-first and month-first text
        // must both parse to the same moment. Empty text must become DateTime.MinValue for a
        // DateTime column and 0 for an int column, and Nota, which is never written, must stay
        // DBNull.
        WriteRecords("valori.dat", "DT", "T", "RW", "Giorno", "25/12/2010 13:45:30", "Mese", "12/25/2010 13:45:30",
                     "Vuota", "", "Numero", "");
        var ds = new DataSet();
        var t = ds.Tables.Add("T");
        t.Columns.Add("Giorno", typeof(DateTime));
        t.Columns.Add("Mese", typeof(DateTime));
        t.Columns.Add("Vuota", typeof(DateTime));
        t.Columns.Add("Numero", typeof(int));
        t.Columns.Add("Nota", typeof(string));

        var store = new KnowledgeBaseStore();
        store.dsData = ds;
        store.loadFile(FilePath("valori.dat"));

        var row = Assert.Single(t.Rows.Cast<DataRow>());
        Assert.Equal(new DateTime(2010, 12, 25, 13, 45, 30), row["Giorno"]);
        Assert.Equal(new DateTime(2010, 12, 25, 13, 45, 30), row["Mese"]);
        Assert.Equal(DateTime.MinValue, row["Vuota"]);
        Assert.Equal(0, row["Numero"]);
        Assert.Equal(DBNull.Value, row["Nota"]);
    }

    [Fact]
    public void MissingFileIsSkippedOtherErrorsReachTheCaller()
    {
        var ds = Sample();
        var store = new KnowledgeBaseStore();
        store.dsData = ds;
        // A missing file is skipped: dsData stays the same object and keeps its two Ordini rows.
        store.loadFile(FilePath("manca.dat"));
        Assert.Same(ds, store.dsData);
        Assert.Equal(2, ds.Tables["Ordini"].Rows.Count);

        // Unlike a missing file on load, a missing directory on save is not swallowed.
        Assert.Throws<DirectoryNotFoundException>(() => store.saveFile(FilePath("manca/kb.dat"), ds));
        // Anno is an int column, so "x" cannot be parsed and the FormatException propagates to the
        // caller.
        WriteRecords("errato.dat", "DT", "Ordini", "RW", "Anno", "x");
        Assert.Throws<FormatException>(() => store.loadFile(FilePath("errato.dat")));
    }
}
