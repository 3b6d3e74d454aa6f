// Stands in for SQL Server's query engine: runs the T-SQL that the app sends on a SQLite file
// through sqlite-net-pcl, after the few rewrites that the app's T-SQL needs in SQLite.
using System.Globalization;
using System.Text.RegularExpressions;
using SQLite;
using Sqlite3Statement = SQLitePCL.sqlite3_stmt;

namespace SqlServerStandIn
{
    /// <summary>
    /// One result of a statement: columns and rows for a select, else the rows changed; or the
    /// error that ended the batch.
    /// </summary>
    public class Result
    {
        public List<string> Names = new List<string>();
        public List<object[]> Rows = new List<object[]>();
        public long? Count;
        public string Error;
    }

    public class TSqlException : Exception
    {
        public TSqlException(string message) : base(message) { }
    }

    /// <summary>A connection's session on the SQLite file.</summary>
    public class TSqlRunner : IDisposable
    {
        static readonly string[] statementStarts = { "select", "insert", "update", "delete", "create", "drop", "alter", "if" };
        static readonly string[] selectContinues = { "union", "all", "except", "intersect" };
        static readonly string[] selectInside = { "insert", "create", "with" };
        readonly SQLiteConnection db;

        public TSqlRunner(string file)
        {
            db = new SQLiteConnection(file);
            db.BusyTimeout = TimeSpan.FromSeconds(10);
        }

        public void Dispose() => db.Dispose();

        /// <summary>The results of the batch's statements, run in turn up to the first that fails.</summary>
        public List<Result> Run(string batch, IDictionary<string, object> parameters = null)
        {
            List<Result> results = new List<Result>();
            try
            {
                foreach (string statement in Split(Rewrite(batch)))
                    results.AddRange(RunStatement(statement, parameters));
            }
            catch (TSqlException ex)
            {
                results.Add(new Result { Error = ex.Message });
            }
            return results;
        }

        /// <summary>The T-SQL that SQLite can't read, in SQLite's words.</summary>
        static string Rewrite(string sql)
        {
            // SQL Server gives the server's name, with the instance for a named instance; here it
            // is always the machine name as a text literal.
            sql = Regex.Replace(sql, "@@servername", "'" + Environment.MachineName + "'", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"getdate\(\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
            // SQL Server then compares in the database's collation; with the clause removed,
            // SQLite uses the column's own collation, BINARY by default.
            sql = Regex.Replace(sql, @"\s+COLLATE\s+DATABASE_DEFAULT", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            // The brackets make a ##name an ordinary table in the file, which lasts past the
            // session, not a global temporary table as in SQL Server.
            return Regex.Replace(sql, @"(?<![\[\w#])##\w+", "[$0]");
        }

        /// <summary>
        /// The words and semicolons outside brackets, quotes and comments, with where they start.
        /// </summary>
        static IEnumerable<(string word, int at)> TopWords(string sql)
        {
            int depth = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char end = c == '[' ? ']' : c;
                    i = sql.IndexOf(end, i + 1);
                    if (i < 0) yield break;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    i = sql.IndexOf('\n', i);
                    if (i < 0) yield break;
                }
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (depth == 0 && c == ';') yield return (";", i);
                else if (depth == 0 && (char.IsLetter(c) || c == '_') && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_' || sql[i - 1] == '@' || sql[i - 1] == '.')))
                {
                    int start = i;
                    while (i + 1 < sql.Length && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_')) i++;
                    yield return (sql.Substring(start, i - start + 1).ToLowerInvariant(), start);
                }
            }
        }

        /// <summary>
        /// The batch's statements: each starts with a statement's first word or follows a
        /// semicolon; an if keeps its branch and its else branch.
        /// </summary>
        static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            int start = 0, ifBranches = 0;
            string first = null, previous = null;
            foreach ((string word, int at) in TopWords(sql))
            {
                bool starts = word == ";" || (statementStarts.Contains(word) && first != null
                    && !(first == "if" && (ifBranches++ == 0 || previous == "else"))
                    && !(word == "select" && (selectInside.Contains(first) || selectContinues.Contains(previous))));
                if (starts)
                {
                    statements.Add(sql.Substring(start, at - start));
                    start = word == ";" ? at + 1 : at;
                    first = word == ";" ? null : word;
                    ifBranches = 0;
                }
                else first ??= word;
                previous = word;
            }
            statements.Add(sql.Substring(start));
            return statements.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        IEnumerable<Result> RunStatement(string sql, IDictionary<string, object> parameters)
        {
            List<(string word, int at)> words = TopWords(sql).ToList();
            if (words[0].word != "if") return new[] { Execute(sql, parameters) };

            // if <condition> <statement> [else <statement>]
            int then = words.Skip(1).First(w => statementStarts.Contains(w.word)).at;
            int otherwise = words.FirstOrDefault(w => w.word == "else").at;
            string condition = sql.Substring(words[0].at + 2, then - words[0].at - 2);
            bool holds = Convert.ToInt64(Execute("select " + condition, parameters).Rows[0][0]) != 0;
            string branch = holds ? sql.Substring(then, (otherwise > 0 ? otherwise : sql.Length) - then)
                : otherwise > 0 ? sql.Substring(otherwise + 4) : "";
            return Split(branch).SelectMany(s => RunStatement(s, parameters)).ToList();
        }

        /// <summary>Runs one statement in SQLite; a select's values come back as long, double, string or null.</summary>
        Result Execute(string sql, IDictionary<string, object> parameters)
        {
            Sqlite3Statement stmt;
            try
            {
                stmt = SQLite3.Prepare2(db.Handle, sql);
            }
            catch (SQLiteException ex)
            {
                throw new TSqlException(ex.Message);
            }
            try
            {
                foreach (KeyValuePair<string, object> parameter in parameters ?? new Dictionary<string, object>())
                {
                    int index = SQLite3.BindParameterIndex(stmt, parameter.Key);
                    if (index == 0) continue;
                    switch (parameter.Value)
                    {
                        case null: SQLite3.BindNull(stmt, index); break;
                        case long l: SQLite3.BindInt64(stmt, index, l); break;
                        case double d: SQLite3.BindDouble(stmt, index, d); break;
                        // SQL Server keeps a decimal parameter numeric; here it is bound as
                        // invariant text, so 2.5m becomes "2.5" and the column's affinity decides
                        // how it is stored.
                        case decimal m: SQLite3.BindText(stmt, index, m.ToString(CultureInfo.InvariantCulture), -1, new IntPtr(-1)); break;
                        default: SQLite3.BindText(stmt, index, parameter.Value.ToString(), -1, new IntPtr(-1)); break;
                    }
                }
                Result result = new Result();
                int columns = SQLite3.ColumnCount(stmt);
                for (int i = 0; i < columns; i++) result.Names.Add(SQLite3.ColumnName16(stmt, i));
                SQLite3.Result step;
                while ((step = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                    object[] row = new object[columns];
                    for (int i = 0; i < columns; i++)
                        row[i] = SQLite3.ColumnType(stmt, i) switch
                        {
                            SQLite3.ColType.Integer => SQLite3.ColumnInt64(stmt, i),
                            SQLite3.ColType.Float => SQLite3.ColumnDouble(stmt, i),
                            SQLite3.ColType.Null => null,
                            _ => SQLite3.ColumnString(stmt, i),
                        };
                    result.Rows.Add(row);
                }
                if (step != SQLite3.Result.Done) throw new TSqlException(SQLite3.GetErrmsg(db.Handle));
                if (columns == 0 && (FirstWord(sql) is "insert" or "update" or "delete")) result.Count = SQLite3.Changes(db.Handle);
                return result;
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        static string FirstWord(string sql) => TopWords(sql).FirstOrDefault().word;

        /// <summary>The table's columns and their declared types, in order.</summary>
        public List<(string name, string type)> Columns(string table)
        {
            Result result = Execute("select name, type from pragma_table_info(@table)", new Dictionary<string, object> { ["@table"] = table });
            if (result.Rows.Count == 0) throw new TSqlException("Invalid object name '" + table + "'.");
            return result.Rows.Select(row => ((string)row[0], (string)row[1])).ToList();
        }

        /// <summary>Inserts the rows into the named columns in one transaction.</summary>
        public void Insert(string table, List<string> names, List<object[]> rows)
        {
            string sql = $"insert into [{table}] ([{string.Join("],[", names)}]) values ({string.Join(",", names.Select((name, i) => "@p" + i))})";
            db.RunInTransaction(() =>
            {
                foreach (object[] row in rows)
                    Execute(sql, row.Select((value, i) => (name: "@p" + i, value)).ToDictionary(p => p.name, p => p.value));
            });
        }
    }
}
