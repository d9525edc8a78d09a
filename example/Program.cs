/*
 * Builds a two-table DataSet with a primary key, an auto-increment column and a relation, then
 * writes it with saveFile. It reads the file back through a second KnowledgeBaseStore and prints
 * every table's columns, rows and relations, so the output shows what survived the round trip.
 */
using System;
using System.Data;
using KnowledgeBase;

// Esempio: crea un piccolo dataset, lo salva con saveFile e lo ricarica con loadFile.
string file = args.Length > 0 ? args[0] : "esempio.kb";

var ds = new DataSet();
var clienti = ds.Tables.Add("Clienti");
clienti.Columns.Add("Id", typeof(int));
clienti.Columns.Add("Nome", typeof(string));
clienti.PrimaryKey = new[] { clienti.Columns["Id"] };
var ordini = ds.Tables.Add("Ordini");
ordini.Columns.Add("Numero", typeof(int)).AutoIncrement = true;
ordini.Columns.Add("IdCliente", typeof(int));
ordini.Columns.Add("Importo", typeof(double));
ordini.Columns.Add("Data", typeof(DateTime));
ordini.PrimaryKey = new[] { ordini.Columns["Numero"] };
ds.Relations.Add("ClientiOrdini", clienti.Columns["Id"], ordini.Columns["IdCliente"]);
clienti.Rows.Add(1, "Rossi");
clienti.Rows.Add(2, "Bianchi");
// Passing null for the AutoIncrement column Numero lets the table number the rows itself. With the
// default seed 0 and step 1, the two orders get Numero 0 and 1.
ordini.Rows.Add(null, 1, 120.5, new DateTime(2024, 5, 10));
ordini.Rows.Add(null, 2, 80.0, new DateTime(2024, 6, 2));

new KnowledgeBaseStore().saveFile(file, ds);

// A fresh store is used, so everything printed comes from the file and not from ds.
var store = new KnowledgeBaseStore();
store.loadFile(file);

foreach (DataTable tb in store.dsData.Tables)
{
    Console.WriteLine("Tabella " + tb.TableName);
    foreach (DataColumn col in tb.Columns)
    {
        Console.WriteLine("  " + col.ColumnName + " " + col.DataType + (col.AutoIncrement ? " AutoIncrement" : ""));
    }
    foreach (DataRow row in tb.Rows)
    {
        Console.WriteLine("  riga: " + string.Join(" | ", row.ItemArray));
    }
}
foreach (DataRelation rel in store.dsData.Relations)
{
    // Only the first column pair is printed, which is enough because the relation built above
    // links a single column.
    Console.WriteLine("Relazione " + rel.RelationName + ": " + rel.ParentTable.TableName + "." + rel.ParentColumns[0].ColumnName
        + " -> " + rel.ChildTable.TableName + "." + rel.ChildColumns[0].ColumnName);
}
