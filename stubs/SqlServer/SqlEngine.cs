// Stand-in for SQL Server: runs the T-SQL that the server sends on SQLite (Mono.Data.Sqlite).
// It understands the forms that the project's SQL uses: IF [NOT] EXISTS (...) ... ELSE ...,
// BEGIN/END, EXEC proc @a = @b, @c = NULL, @d = @d OUTPUT, SET @x = expr, RETURN expr,
// CREATE/DROP PROCEDURE, TOP n, the dbo prefix and isnull; the rest goes to SQLite as it is.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One statement's outcome: rows with their column names, or a count of rows changed.</summary>
    public class Result
    {
        public string[] Columns;
        public List<object[]> Rows;
        public int Count = -1;
        public ushort CurCmd;
    }

    /// <summary>An error that goes back to the client as SQL Server's error token.</summary>
    public class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public class SqlEngine
    {
        public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
        private readonly SqliteConnection db;
        /// <summary>Every connection's work runs under this lock, one statement stream at a time.</summary>
        public readonly object Gate = new object();

        private SqlEngine(string path)
        {
            db = new SqliteConnection("Data Source=" + path + ";Version=3");
            db.Open();
        }

        /// <summary>Opens the database; a new one gets schema.sql from beside the program.</summary>
        public static SqlEngine Open(string path)
        {
            bool fresh = path == ":memory:" || !File.Exists(path);
            var engine = new SqlEngine(path);
            if (fresh)
                engine.RunScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            return engine;
        }

        /// <summary>Runs a script whose batches are separated by lines that say GO.</summary>
        public void RunScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (batch.Trim().Length > 0)
                    ExecuteBatch(batch, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        public List<Result> ExecuteBatch(string sql, Dictionary<string, object> vars)
        {
            var run = new Run { Text = sql.Substring(Skip(sql, 0)), Vars = vars };
            if (Regex.IsMatch(run.Text, @"^CREATE\s+PROC", RegexOptions.IgnoreCase))
            {
                CreateProcedure(run.Text);
                return run.Results;
            }
            ExecuteBlock(run, true, false);
            return run.Results;
        }

        /// <summary>Runs a stored procedure; args holds its parameters by name and takes back their final values.</summary>
        public int ExecuteProcedure(string name, Dictionary<string, object> args, List<Result> results)
        {
            var found = Query("SELECT body FROM sys_procedures WHERE name = @name", new Dictionary<string, object> { { "@name", name } });
            if (found.Rows.Count == 0)
                throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            var run = new Run { Text = (string)found.Rows[0][0], Vars = args };
            ExecuteBlock(run, true, false);
            results.AddRange(run.Results);
            return run.ReturnStatus;
        }

        private class Run
        {
            public string Text;
            public int Pos;
            public Dictionary<string, object> Vars;
            public List<Result> Results = new List<Result>();
            public bool Returned;
            public int ReturnStatus;
        }

        private void CreateProcedure(string sql)
        {
            // Only the procedure name is kept, and the text between the name and AS is dropped, so
            // declared parameters and their defaults are never applied. SQL Server fills a missing
            // parameter from its default and rejects one that has none, while here a missing one
            // reads as NULL.
            Match m = Regex.Match(sql, @"^CREATE\s+PROC(?:EDURE)?\s+((?:\[?\w+\]?\.)?\[?(\w+)\]?)[^\n]*?\bAS\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                throw new SqlError(102, "Incorrect syntax near 'CREATE'.");
            Query("INSERT OR REPLACE INTO sys_procedures (name, body) VALUES (@name, @body)",
                new Dictionary<string, object> { { "@name", m.Groups[2].Value }, { "@body", sql.Substring(m.Length) } });
        }

        private void ExecuteBlock(Run run, bool execute, bool untilEnd)
        {
            while (true)
            {
                run.Pos = Skip(run.Text, run.Pos);
                if (run.Pos >= run.Text.Length || (untilEnd && Word(run.Text, run.Pos) == "END"))
                    return;
                ExecuteStatement(run, execute && !run.Returned);
            }
        }

        private void ExecuteStatement(Run run, bool execute)
        {
            string text = run.Text;
            string word = Word(text, run.Pos);
            if (word == "IF")
            {
                run.Pos = Skip(text, run.Pos + 2);
                bool negate = Word(text, run.Pos) == "NOT";
                if (negate) run.Pos = Skip(text, run.Pos + 3);
                // Any IF other than [NOT] EXISTS is rejected here, while SQL Server accepts any
                // Boolean condition.
                if (Word(text, run.Pos) != "EXISTS")
                    throw new SqlError(102, "Only IF [NOT] EXISTS (...) is understood here.");
                run.Pos = Skip(text, run.Pos + 6);
                int close = End(text, run.Pos + 1, true);
                string subquery = text.Substring(run.Pos + 1, close - run.Pos - 1);
                run.Pos = close + 1;
                bool condition = execute && Convert.ToInt64(Query("SELECT EXISTS (" + Translate(subquery) + ")", run.Vars).Rows[0][0]) != 0;
                condition = negate ? !condition : condition;
                ExecuteBranch(run, execute && condition);
                int next = Skip(text, run.Pos);
                if (Word(text, next) == "ELSE")
                {
                    run.Pos = next + 4;
                    ExecuteBranch(run, execute && !condition);
                }
                return;
            }
            if (word == "BEGIN")
            {
                ExecuteBranch(run, execute);
                return;
            }
            int start = run.Pos;
            run.Pos = End(text, start, false);
            string statement = text.Substring(start, run.Pos - start).Trim();
            if (run.Pos < text.Length && text[run.Pos] == ';') run.Pos++;
            if (!execute)
                return;
            if (word == "EXEC" || word == "EXECUTE")
                Exec(run, statement.Substring(word.Length));
            else if (word == "SET" && statement.Contains("@"))
            {
                Match m = Regex.Match(statement, @"^SET\s+(@\w+)\s*=\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                run.Vars[m.Groups[1].Value] = Query("SELECT " + Translate(m.Groups[2].Value), run.Vars).Rows[0][0];
            }
            else if (word == "RETURN")
            {
                string expression = statement.Substring(6).Trim();
                run.ReturnStatus = expression.Length == 0 ? 0 : Convert.ToInt32(Query("SELECT " + Translate(expression), run.Vars).Rows[0][0]);
                run.Returned = true;
            }
            else if (word == "DROP" && Regex.IsMatch(statement, @"^DROP\s+PROC", RegexOptions.IgnoreCase))
                Query("DELETE FROM sys_procedures WHERE name = @name", new Dictionary<string, object> { { "@name", Regex.Match(statement, @"(\w+)\]?\s*$").Groups[1].Value } });
            else if (word != "SET")
                run.Results.Add(Query(Translate(statement), run.Vars));
        }

        private void ExecuteBranch(Run run, bool execute)
        {
            run.Pos = Skip(run.Text, run.Pos);
            if (Word(run.Text, run.Pos) == "BEGIN")
            {
                run.Pos += 5;
                ExecuteBlock(run, execute, true);
                run.Pos += 3;
            }
            else
                ExecuteStatement(run, execute);
        }

        /// <summary>EXEC [dbo].[P] @a = @b, @c = NULL, @d = 0, @e = N'text', @f = @f OUTPUT</summary>
        private void Exec(Run run, string call)
        {
            Match m = Regex.Match(call, @"^\s*(?:\[?\w+\]?\.)?\[?(\w+)\]?\s*(.*)$", RegexOptions.Singleline);
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var outputs = new Dictionary<string, string>();
            foreach (Match arg in Regex.Matches(m.Groups[2].Value, @"(@\w+)\s*=\s*(@\w+|N?'(?:[^']|'')*'|[-+.\w]+)(\s+OUT(?:PUT)?\b)?", RegexOptions.IgnoreCase))
            {
                string value = arg.Groups[2].Value;
                // An @name that is not among the variables passes NULL, where SQL Server stops
                // with an undeclared-variable error.
                args[arg.Groups[1].Value] = value.StartsWith("@") ? (run.Vars.TryGetValue(value, out object v) ? v : DBNull.Value)
                    : Query("SELECT " + Translate(value), run.Vars).Rows[0][0];
                if (arg.Groups[3].Success)
                    outputs[arg.Groups[1].Value] = value;
            }
            ExecuteProcedure(m.Groups[1].Value, args, run.Results);
            foreach (var output in outputs)
                run.Vars[output.Value] = args[output.Key];
        }

        /// <summary>Runs one SQLite statement with the variables that it names.</summary>
        public Result Query(string sql, Dictionary<string, object> vars)
        {
            using (var command = new SqliteCommand(sql, db))
            {
                foreach (string name in Regex.Matches(Regex.Replace(sql, @"'(?:[^']|'')*'", "''"), @"@\w+").Cast<Match>().Select(x => x.Value).Distinct())
                {
                    object value;
                    vars.TryGetValue(name, out value);
                    if (value is bool) value = (bool)value ? 1L : 0L;
                    // decimal and money values travel as double here, so they can lose digits that
                    // SQL Server's decimal type keeps.
                    if (value is decimal) value = (double)(decimal)value;
                    if (value is Enum) value = Convert.ToInt64(value);
                    command.Parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                }
                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        var result = new Result();
                        if (reader.FieldCount == 0)
                        {
                            string verb = Word(sql, Skip(sql, 0));
                            result.CurCmd = verb == "INSERT" ? CmdInsert : verb == "UPDATE" ? CmdUpdate : verb == "DELETE" ? CmdDelete : (ushort)0;
                            result.Count = result.CurCmd == 0 ? -1 : reader.RecordsAffected;
                            return result;
                        }
                        result.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                        result.Rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                                row[i] = ReadValue(reader, i);
                            result.Rows.Add(row);
                        }
                        result.Count = result.Rows.Count;
                        result.CurCmd = CmdSelect;
                        return result;
                    }
                }
                catch (SqliteException e)
                {
                    // Every SQLite error comes back as number 50000 with SQLite's text, not with
                    // SQL Server's own error numbers and messages.
                    throw new SqlError(50000, e.Message);
                }
            }
        }

        /// <summary>Reads by the declared column type where SQLite's value fits it, else as stored.</summary>
        private static object ReadValue(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
                return DBNull.Value;
            string declared = (reader.GetDataTypeName(i) ?? "").ToLowerInvariant();
            object stored = reader.GetValue(i);
            try
            {
                if (declared.StartsWith("bit")) return Convert.ToBoolean(stored);
                if (declared == "int" || declared == "integer") return Convert.ToInt32(stored);
                if (declared.StartsWith("money") || declared.StartsWith("decimal")) return Convert.ToDecimal(stored);
                if (declared.StartsWith("float") || declared.StartsWith("real")) return Convert.ToDouble(stored);
                if (declared.StartsWith("datetime") && stored is string) return DateTime.Parse((string)stored, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            return stored;
        }

        /// <summary>T-SQL forms that SQLite lacks, in SQLite's words.</summary>
        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\[?\bdbo\]?\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bscope_identity\s*\(\s*\)|@@identity", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bN'", "'");
            var top = new Regex(@"\bSELECT\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
            for (Match m = top.Match(sql); m.Success; m = top.Match(sql))
            {
                int end = End(sql, m.Index + m.Length, true);
                sql = sql.Substring(0, m.Index) + "SELECT" + sql.Substring(m.Index + m.Length, end - m.Index - m.Length)
                    + " LIMIT " + m.Groups[1].Value + m.Groups[2].Value + " " + sql.Substring(end);
            }
            return sql;
        }

        private static int Skip(string text, int i)
        {
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]) || text[i] == ';') i++;
                else if (string.CompareOrdinal(text, i, "--", 0, 2) == 0) { int n = text.IndexOf('\n', i); i = n < 0 ? text.Length : n + 1; }
                else if (string.CompareOrdinal(text, i, "/*", 0, 2) == 0) { int n = text.IndexOf("*/", i + 2, StringComparison.Ordinal); i = n < 0 ? text.Length : n + 2; }
                else break;
            }
            return i;
        }

        private static string Word(string text, int i)
        {
            int j = i;
            while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_')) j++;
            return text.Substring(i, j - i).ToUpperInvariant();
        }

        /// <summary>
        /// Where the statement or group that starts at i ends: at a ';', ELSE or END outside quotes,
        /// brackets and parentheses, or, when inGroup, at the parenthesis that closes the group.
        /// </summary>
        private static int End(string text, int i, bool inGroup)
        {
            int depth = 0, cases = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    i = text.IndexOf(close, i + 1);
                    if (i < 0) return text.Length;
                }
                else if (c == '(') depth++;
                else if (c == ')') { if (depth == 0) return i; depth--; }
                else if (c == ';' && depth == 0 && !inGroup) return i;
                else if (char.IsLetter(c) && (i == 0 || !(char.IsLetterOrDigit(text[i - 1]) || text[i - 1] == '_' || text[i - 1] == '@')))
                {
                    string word = Word(text, i);
                    if (word == "CASE") cases++;
                    else if (word == "END" && cases > 0) cases--;
                    else if ((word == "ELSE" || word == "END") && depth == 0 && cases == 0 && !inGroup) return i;
                    i += word.Length;
                    continue;
                }
                i++;
            }
            return text.Length;
        }
    }
}
