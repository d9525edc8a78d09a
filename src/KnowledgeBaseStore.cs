/*
 * Stores a DataSet in a binary file as a flat sequence of length-prefixed strings, each tag
 * followed by its operands, and reads it back. Saving deletes any existing file. SaveSchema then
 * writes TAB, COL, KEY and RELTM/RELTD records for tables, columns, primary keys and relations,
 * and SaveData writes DT, RW and column-name/value pairs; the data-only saves skip the schema
 * part. Loading reverses this: when dsData is null, ReadSchema rebuilds the tables and relations
 * and hands the tag that stopped it to ReadData. Otherwise only ReadData runs and appends rows to
 * the existing DataSet. The fileName and dsData properties are the shared state that every public
 * method reads or sets before the private helpers run.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace KnowledgeBase
{
    public class KnowledgeBaseStore
    {
        // --- Variabili private
        private DataSet m_dsData;
        /// <summary>
        /// Path used by every load and save; the overloads that take a file store it here first, so
        /// later parameterless calls reuse it.
        /// </summary>
        private string m_fileName;

        // --- Proprietà pubbliche
        public DataSet dsData
        {
            // dsData also selects the load mode: null makes ReadFile rebuild the schema from the
            // file, while a non-null DataSet is filled with the file's rows only.
            get
            {
                return m_dsData;
            }
            set
            {
                m_dsData = value;
            }
        }

        public string fileName
        {
            get
            {
                return m_fileName;
            }
            set
            {
                m_fileName = value;
            }
        }
        // --- Metodi pubblici

        // reset delle variabili
        public KnowledgeBaseStore()
        {
            // Starting with an empty path and a null DataSet means the first load reads both
            // schema and data from the file.
            fileName = "";
            dsData = null;
        }

        // carica file senza specificarne il nome
        public void loadFile()
        {
            // Only a missing file is ignored, leaving dsData as it was; an empty fileName or other
            // I/O errors propagate from the FileStream constructor.
            try
            {
                ReadFile();
            }
            catch (FileNotFoundException) {
                // no action
            }
        }

        // carica file specificando il nome
        public void loadFile(string file)
        {
            // The path is kept even when the file turns out to be missing, so a later saveFile()
            // writes to it.
            fileName = file;
            try
            {
                ReadFile();
            }
            catch (FileNotFoundException) {
                // no action
            }
        }

        // --- Metodi privati

        // procedura di caricamento file
        private void ReadFile()
        {
            // FileMode.Open throws FileNotFoundException for a missing file before any state
            // changes, which is the exception loadFile catches.
            FileStream fs;
            fs = new FileStream(fileName, FileMode.Open);
            BinaryReader br;
            br = new BinaryReader(fs, new UTF8Encoding(true));
            // bData records whether the caller supplied a DataSet; if so, the file must hold only
            // data records, as saveOnlyDataFile writes, because a schema tag would be taken for a
            // column name by ReadData.
            bool bData = true;
            if (dsData == null)
            {
                // dsData is set before ReadSchema runs, so if reading the schema throws, dsData
                // stays an empty DataSet and the next load takes the data-only path.
                dsData = new DataSet();
                bData = false;
            }
            string rt = "";

            try
            {
                if (!bData)
                {
                    // ReadSchema returns the tag that stopped it, DT or empty at end of file,
                    // through rt.
                    dsData = ReadSchema(br, ref rt);
                }
                // When rt is still empty, ReadData reads the first tag itself, if there is one.
                ReadData(br, rt);
            }
            finally
            {
                // Closing in finally releases the file even when a record is malformed and a read
                // throws.
                br.Close();
                fs.Close();
            }
        }


        // salvataggio schema e dati
        public void saveFile()
        {
            // The single & evaluates both operands, so dsData must be non-null even when fileName
            // is empty; with no tables nothing is written and an existing file is left untouched.
            if (fileName != "" & dsData.Tables.Count != 0)
            {
                try
                {
                    // false writes the schema before the data, giving a file that loadFile can
                    // read into a null dsData.
                    SalvaFile(false);
                }
                catch (Exception) {
                    // throw; rethrows the original exception with its stack trace, so callers see
                    // the same exception as without the try.
                    throw;
                }
            }
        }

        // salvataggio schema e dati specificando il file
        public void saveFile(string file)
        {
            // Unlike saveFile(), there is no empty-path check here, and with no tables the new
            // path is stored but no file is written.
            fileName = file;
            if (dsData.Tables.Count > 0)
            {
                try
                {
                    SalvaFile(false);
                }
                catch (Exception) {
                    throw;
                }
            }
        }

        // salvataggio schema e dati specificando il file ed il dataset
        public void saveFile(string file, DataSet ds)
        {
            // No table-count check: a DataSet with no tables still replaces the file, producing an
            // empty file that ReadSchema reads as having no tables.
            fileName = file;
            dsData = ds;
            try
            {
                SalvaFile(false);
            }
            catch (Exception) {
                throw;
            }
        }

        // salvataggio solo dati
        public void saveOnlyDataFile()
        {
            // Same guard as saveFile(); the resulting file has no TAB or KEY records, so it can
            // only be loaded into a dsData that already has matching tables and columns.
            if (fileName != "" & dsData.Tables.Count != 0)
            {
                try
                {
                    SalvaFile(true);
                }
                catch (Exception) {
                    throw;
                }
            }
        }

        // salvataggio solo dati specificando il file
        public void saveOnlyDataFile(string file)
        {
            // The path is stored even when there are no tables and nothing is written.
            fileName = file;
            if (dsData.Tables.Count > 0)
            {
                try
                {
                    SalvaFile(true);
                }
                catch (Exception) {
                    throw;
                }
            }
        }

        // salvataggio solo dati specificando il file ed il dataset
        public void saveOnlyDataFile(string file, DataSet ds)
        {
            // The given DataSet becomes dsData, so later saves and loads work on it.
            fileName = file;
            dsData = ds;
            try
            {
                SalvaFile(true);
            }
            catch (Exception) {
                throw;
            }
        }

        // procedura di salvataggio file
        private void SalvaFile(bool onlyData)
        {
            // Deleting first lets FileMode.CreateNew below succeed, since CreateNew throws
            // IOException when the file already exists.
            if (File.Exists(fileName))
            {
                // cancella il file se esiste già
                File.Delete(fileName);
            }

            FileStream fs;
            fs = new FileStream(fileName, FileMode.CreateNew);
            BinaryWriter bw;
            // Strings are written with a length prefix, so names and values may contain any
            // characters without escaping or separators.
            bw = new BinaryWriter(fs, new UTF8Encoding(true));

            try
            {
                // salvataggio schema e dati
                if (!onlyData)
                {
                    // Schema records must come first because ReadSchema stops at the first DT tag,
                    // and ReadData looks tables and columns up by name.
                    SaveSchema(bw);
                }
                SaveData(bw);
            }
            finally
            {
                bw.Close();
                fs.Close();
            }
        }

        // procedura di caricamento schema
        private DataSet ReadSchema(BinaryReader r, ref string sRecType)
        {
            // pk and prevpk are reused buffers: within a table, pk collects the KEY columns; in a
            // relation, pk collects parent columns and prevpk child columns. NumPkCols counts the
            // entries in whichever buffer is being filled, and pending columns are applied when
            // the next TAB or RELTM arrives or when the loop ends.
            DataSet ds = new DataSet();
            DataTable tb = new DataTable();
            DataColumn col;
            string TipoRec;
            string PrevRec = "";
            DataColumn[] pk = null;
            DataColumn[] prevpk = null;
            int NumPkCols = 0;
            int i = 0;
            string RelationName = "";
            string RelTable = "";

            // An empty file, as saveFile(file, ds) writes for a data set with no tables, has no tag.
            TipoRec = r.BaseStream.Position < r.BaseStream.Length ? r.ReadString() : "";
            // Column names and tags share one string stream, so a column named TAB, COL, KEY,
            // RELTM, RELTD or DT would be read as that tag.
            while (TipoRec != "" & TipoRec != "DT")
            {
                switch (TipoRec)
                {
                    case "TAB":     // inizio definizione tabella
                        // A new TAB closes the previous table, so its collected key columns become
                        // that table's primary key; for the first TAB the count is zero and
                        // nothing is applied.
                        if (NumPkCols > 0)
                        {
                            tb.PrimaryKey = pk;
                        }
                        // Tables are added in file order, which SaveSchema takes from
                        // dsData.Tables, so the rebuilt collection keeps the same order.
                        tb = ds.Tables.Add(r.ReadString());
                        NumPkCols = 0;
                        break;
                    case "COL":     // definizione colonna
                        col = tb.Columns.Add();
                        col.ColumnName = r.ReadString();
                        // The type is stored as the full name without an assembly, as
                        // DataType.ToString() gives, which Type.GetType resolves for core types
                        // such as System.Int32 or System.String.
                        col.DataType = Type.GetType(r.ReadString());
                        // ReadBoolean matches the single byte that BinaryWriter writes for the
                        // AutoIncrement flag.
                        col.AutoIncrement = r.ReadBoolean();
                        break;
                    case "KEY":     // definizione primary key
                        // The key array grows by one per KEY record, copying through prevpk; with
                        // two KEY records, the second pass copies pk[0] and stores the new column
                        // at pk[1].
                        NumPkCols++;
                        if (NumPkCols == 1)
                        {
                            pk = new DataColumn[NumPkCols];
                        }
                        else
                        {
                            prevpk = new DataColumn[NumPkCols - 1];
                            for (i = 0; i < NumPkCols - 1; i++)
                            {
                                prevpk[i] = pk[i];
                            }
                            pk = new DataColumn[NumPkCols];
                            for (i = 0; i < NumPkCols - 1; i++)
                            {
                                pk[i] = prevpk[i];
                            }
                        }
                        // Key columns are looked up in the current table, so KEY records must
                        // follow that table's COL records.
                        pk[NumPkCols - 1] = tb.Columns[r.ReadString()];
                        break;
                    // inizio definizione relazione padre
                    case "RELTM":
                        // completa primary key tabella corrente
                        if (NumPkCols > 0)
                        {
                            // An empty RelTable means no relation has started yet, so the
                            // pending columns are the last table's primary key. Otherwise they
                            // belong to the previous relation.
                            if (RelTable == "")
                            {
                                tb.PrimaryKey = pk;
                            }
                            else
                            {
                                // pk holds the parent columns and prevpk the child columns.
                                ds.Relations.Add(RelationName, pk, prevpk);
                            }
                        }
                        // The count restarts at zero for the parent columns of the new relation;
                        // pk becomes an empty array that the default case grows.
                        NumPkCols = 0;
                        pk = new DataColumn[NumPkCols];
                        // PrevRec tells the default case that plain names now belong to the parent
                        // side.
                        PrevRec = TipoRec;
                        // In the order SaveSchema writes, the relation name comes first, then
                        // the parent table, where the following column names are looked up.
                        RelationName = r.ReadString();
                        RelTable = r.ReadString();
                        break;
                    // inizio definizione relazione figlia
                    case "RELTD":
                        // The two copies leave pk holding the same parent columns; prevpk is then
                        // sized to the parent column count, as a relation pairs one child column
                        // with each parent column.
                        prevpk = new DataColumn[NumPkCols];
                        for (i = 0; i < NumPkCols; i++)
                        {
                            prevpk[i] = pk[i];
                        }
                        pk = new DataColumn[NumPkCols];
                        for (i = 0; i < NumPkCols; i++)
                        {
                            pk[i] = prevpk[i];
                        }
                        prevpk = new DataColumn[NumPkCols];
                        // From here on, NumPkCols counts child columns stored into prevpk.
                        NumPkCols = 0;
                        PrevRec = TipoRec;
                        // From here on, RelTable names the child table, where the following column
                        // names are looked up.
                        RelTable = r.ReadString();
                        break;
                    default:
                        // Any string that is not a tag is a column name, assigned by the last
                        // relation tag; before any relation has been read, PrevRec is empty and
                        // the name is ignored.
                        switch (PrevRec)
                        {
                            // definizione colonna per relazione parent
                            case "RELTM":
                                // Same grow-by-one copy as for KEY, but the column comes from the
                                // relation's parent table named in RelTable.
                                prevpk = new DataColumn[NumPkCols];
                                for (i = 0; i < NumPkCols; i++)
                                {
                                    prevpk[i] = pk[i];
                                }
                                NumPkCols++;
                                pk = new DataColumn[NumPkCols];
                                for (i = 0; i < NumPkCols - 1; i++)
                                {
                                    pk[i] = prevpk[i];
                                }
                                pk[NumPkCols - 1] = ds.Tables[RelTable].Columns[TipoRec];
                                break;
                            // definizione colonna per relazione child
                            case "RELTD":
                                // This relies on the child column count matching the parent count,
                                // because prevpk was sized at RELTD and is filled in place here.
                                prevpk[NumPkCols] = ds.Tables[RelTable].Columns[TipoRec];
                                NumPkCols++;
                                break;
                        }
                        break;
                }

                try
                {
                    // ReadString throws at end of stream; the empty tag then ends the loop, so a
                    // file holding only a schema ends cleanly.
                    TipoRec = r.ReadString();
                }
                catch
                {
                    TipoRec = "";
                }
            }
            // Applies the last pending set: the last table's key when no relation exists,
            // otherwise the last relation, which the loop only closes when a following RELTM
            // arrives.
            if (NumPkCols > 0)
            {
                if (RelTable == "")
                {
                    tb.PrimaryKey = pk;
                }
                else
                {
                    // Adding a relation from column arrays also creates the matching unique and
                    // foreign-key constraints by default.
                    ds.Relations.Add(RelationName, pk, prevpk);
                }
            }
            // DT has already been consumed, so ReadData reads the table name next instead of
            // rereading the tag.
            sRecType = TipoRec;
            return ds;
        }

        // caricamento dati
        private void ReadData(BinaryReader r, string sRecType)
        {
            // Rows are built in itemarray and only added when the next DT or RW tag, or the end of
            // input, shows the row is complete; CurrentTable stays null until the first DT.
            DataTable CurrentTable = null;
            object[] itemarray = null;
            int i = 0;
            // Tables come in dsData order, so a child table may come before its parent. The
            // constraints are checked once all rows are in.
            bool bVincoli = dsData.EnforceConstraints;
            dsData.EnforceConstraints = false;

            // A file without rows ends before any data tag.
            if (sRecType == "" & r.BaseStream.Position < r.BaseStream.Length)
            {
                sRecType = r.ReadString();
            }

            while (sRecType != "")
            {
                switch (sRecType)
                {
                    case "DT":  // inizio nuova tabella
                        if (itemarray != null)
                        {
                            CurrentTable.Rows.Add(itemarray);
                        }
                        // Table names are resolved in dsData, so with a caller-supplied DataSet
                        // the names in the file must match its tables.
                        CurrentTable = dsData.Tables[r.ReadString()];
                        itemarray = null;
                        break;
                    case "RW":  // nuova riga su tabella corrente
                        if (itemarray != null)
                        {
                            CurrentTable.Rows.Add(itemarray);
                        }
                        // Columns with no record in the row keep a null entry in the array, which
                        // Rows.Add receives for that column.
                        itemarray = new object[CurrentTable.Columns.Count];
                        break;
                    default:    // valore colonna
                        // Each value record is a column name followed by its string value; the
                        // name decides the slot in itemarray, so values may come in any order.
                        i = CurrentTable.Columns[sRecType].Ordinal;
                        itemarray[i] = r.ReadString();
                        // The string is converted to the column's type with Convert under the
                        // current culture, the same culture SaveData's ToString used, so a Double
                        // written as 1.5 may be misread under a culture with a comma separator.
                        // String columns, and any type not listed, keep the raw string.
                        switch (CurrentTable.Columns[i].DataType.ToString())
                        {
                            // Boolean, Byte, Char and SByte have no empty-string default, so an
                            // empty value throws FormatException for them.
                            case "System.Boolean":
                                itemarray[i] = Convert.ToBoolean(itemarray[i].ToString());
                                break;
                            case "System.Byte":
                                itemarray[i] = Convert.ToByte(itemarray[i].ToString());
                                break;
                            case "System.Char":
                                itemarray[i] = Convert.ToChar(itemarray[i].ToString());
                                break;
                            case "System.Double":
                                // An empty value becomes 0 for the wider numeric types; null
                                // values never reach here, because SaveData writes no record for
                                // them.
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToDouble(itemarray[i].ToString());
                                break;
                            case "System.Int16":
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToInt16(itemarray[i].ToString());
                                break;
                            case "System.Int32":
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToInt32(itemarray[i].ToString());
                                break;
                            case "System.Int64":
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToInt64(itemarray[i].ToString());
                                break;
                            case "System.SByte":
                                itemarray[i] = Convert.ToSByte(itemarray[i].ToString());
                                break;
                            case "System.Single":
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToSingle(itemarray[i].ToString());
                                break;
                            case "System.UInt16":
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToUInt16(itemarray[i].ToString());
                                break;
                            case "System.UInt32":
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToUInt32(itemarray[i].ToString());
                                break;
                            case "System.UInt64":
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToUInt64(itemarray[i].ToString());
                                break;
                            case "System.Decimal":
                                if (itemarray[i].ToString() == "")
                                {
                                    itemarray[i] = "0";
                                }
                                itemarray[i] = Convert.ToDecimal(itemarray[i].ToString());
                                break;
                            case "System.DateTime":
                                if (itemarray[i].ToString() == "")
                                {
                                    // An empty date becomes tick 0, which is DateTime.MinValue
                                    // after the final long.Parse.
                                    itemarray[i] = DateTime.MinValue.Ticks.ToString();
                                }
                                // Text containing a slash is read as a formatted date by fixed
                                // positions: day 0-1, month 3-4, year 6-9, hour 11-12, minute
                                // 14-15, second 17-18, as in dd/MM/yyyy HH:mm:ss; text too short
                                // for these positions throws and falls to the next attempt.
                                if (itemarray[i].ToString().Contains("/"))
                                {
                                    try
                                    {
                                        string sDate = itemarray[i].ToString();
                                        itemarray[i] = new DateTime(int.Parse(sDate.Substring(6, 4)), int.Parse(sDate.Substring(3, 2)), int.Parse(sDate.Substring(0, 2)), int.Parse(sDate.Substring(11, 2)), int.Parse(sDate.Substring(14, 2)), int.Parse(sDate.Substring(17, 2))).Ticks;
                                    }
                                    catch (Exception) {
                                        // If the first layout fails, for example because the
                                        // middle pair is above 12, the first two pairs are read
                                        // again as month and day.
                                        try
                                        {
                                            string sDate = itemarray[i].ToString();
                                            itemarray[i] = new DateTime(int.Parse(sDate.Substring(6, 4)), int.Parse(sDate.Substring(0, 2)), int.Parse(sDate.Substring(3, 2)), int.Parse(sDate.Substring(11, 2)), int.Parse(sDate.Substring(14, 2)), int.Parse(sDate.Substring(17, 2))).Ticks;
                                        }
                                        catch (Exception) {
                                            // If neither layout fits, the current time is used, so
                                            // the load continues.
                                            itemarray[i] = DateTime.Now.Ticks;
                                        }
                                    }
                                }
                                // Every branch leaves a tick count, either the saved number or one
                                // computed above, so the value is rebuilt from ticks; a
                                // non-numeric string without a slash throws here.
                                itemarray[i] = new DateTime(long.Parse(itemarray[i].ToString()));
                                break;
                        }
                        break;
                }
                try
                {
                    // ReadString throws at end of stream; the empty tag ends the loop, and the
                    // final row is added below.
                    sRecType = r.ReadString();
                }
                catch
                {
                    sRecType = "";
                }
            }
            if (itemarray != null)
            {
                CurrentTable.Rows.Add(itemarray);
            }
            // Restoring true validates all loaded rows at once and throws if a key or relation is
            // violated.
            dsData.EnforceConstraints = bVincoli;
        }

        // salvataggio schema
        private void SaveSchema(BinaryWriter w)
        {
            // All tables, with their columns and keys, are written before any relation, so
            // ReadSchema can look up both relation tables by name.
            foreach (DataTable tb in dsData.Tables)
            {
                w.Write("TAB");                             // inizio definizione tabella
                w.Write(tb.TableName);

                foreach (DataColumn cl in tb.Columns)
                {
                    w.Write("COL");                         // definizione colonna
                    w.Write(cl.ColumnName);
                    w.Write(cl.DataType.ToString());
                    w.Write(cl.AutoIncrement);
                }

                // PrimaryKey is an empty array for a table without a key, so no KEY records are
                // written for it.
                foreach (DataColumn cl in tb.PrimaryKey)
                {
                    w.Write("KEY");                         // definizione primary key
                    w.Write(cl.ColumnName);
                }
            }
            foreach (DataRelation r in dsData.Relations)
            {
                // Parent column names follow the parent table name with no tags of their own;
                // RELTD ends that list, and the next RELTM, DT or end of file ends the child list.
                w.Write("RELTM");                           // inizio definizione relazione da reltm a reltd
                w.Write(r.RelationName);
                w.Write(r.ParentTable.TableName);

                foreach (DataColumn c in r.ParentColumns)
                {
                    w.Write(c.ColumnName);                  // singola colonna
                }
                w.Write("RELTD");
                w.Write(r.ChildTable.TableName);

                foreach (DataColumn c in r.ChildColumns)
                {
                    w.Write(c.ColumnName);                  // singola colonna
                }
            }
        }

        // salvataggio dati
        private void SaveData(BinaryWriter w)
        {
            // Tables with no rows get no DT record at all; a table whose rows are all deleted
            // still gets one, which ReadData accepts with no rows after it.
            foreach (DataTable dt in dsData.Tables)
            {
                if (dt.Rows.Count > 0)
                {
                    w.Write("DT");                          // inizio nuova tabella
                    w.Write(dt.TableName);

                    foreach (DataRow dr in dt.Rows)
                    {
                        // A deleted row is no longer part of the data and has no values to read.
                        if (dr.RowState == DataRowState.Deleted)
                        {
                            continue;
                        }
                        w.Write("RW");                      // nuova riga su tabella corrente
                        foreach (DataColumn cl in dt.Columns)
                        {
                            // A null value gets no record, so ReadData leaves the column null.
                            if (dr.IsNull(cl))
                            {
                                continue;
                            }
                            // The column name precedes each value so that ReadData can place it by
                            // name, which lets rows omit null columns.
                            w.Write(cl.ColumnName);
                            if (cl.DataType.ToString() == "System.DateTime")
                            {
                                // Dates are stored as a tick count, which ReadData turns back into
                                // a DateTime with the same ticks; the DateTimeKind is not stored.
                                w.Write(((DateTime)dr.ItemArray[cl.Ordinal]).Ticks.ToString());
                            }
                            else
                            {
                                // Other types use ToString under the current culture, which
                                // ReadData's Convert calls parse with the reading culture.
                                w.Write(dr.ItemArray[cl.Ordinal].ToString());
                            }
                        }
                    }
                }
            }
        }
    }
}
