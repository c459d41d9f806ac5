/*
 * Stand-in for SQL Server's dialect: turns a T-SQL batch into MariaDB statements, translating only
 * what MariaDB spells differently: [brackets] and "quotes" around names, the dbo schema, IDENTITY
 * columns, the types that mean otherwise there (tinyint is unsigned, bit boolean, float double, real
 * single, datetime keeps milliseconds), varchar(max), CLUSTERED, ALTER TABLE .. ALTER COLUMN,
 * TOP n, GETDATE()/GETUTCDATE(), CREATE DATABASE options, and INFORMATION_SCHEMA views, which are
 * limited to the current database and give SQL Server's column types. USE and the session options
 * MariaDB lacks (SET IDENTITY_INSERT, SET NOCOUNT, ...) are left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace StandInServer
{
	public class TSqlStatement
	{
		/// <summary>MariaDB text; null for a statement that needs no MariaDB work.</summary>
		public string Sql;
		/// <summary>Database named by USE, else null.</summary>
		public string Use;
		/// <summary>First keyword, upper case (SELECT, INSERT, ...).</summary>
		public string Verb;
	}

	public static class TSqlToMariaDb
	{
		const RegexOptions I = RegexOptions.IgnoreCase;
		static readonly Regex Placeholder = new Regex("\u0001(\\d+)\u0002");
		static readonly Regex Dbo = new Regex(@"(?:`dbo`|\bdbo\b)\s*\.\s*(?=[`\w])", I);
		static readonly Regex InfoSchema = new Regex(@"(?:`INFORMATION_SCHEMA`|\bINFORMATION_SCHEMA\b)\s*\.\s*`?(\w+)`?", I);
		static readonly Regex Alias = new Regex(@"^\s+(?:AS\s+)?(?!(?:WHERE|ORDER|GROUP|HAVING|JOIN|INNER|LEFT|RIGHT|CROSS|FULL|ON|UNION|LIMIT)\b)[`\w]", I);
		static readonly Regex Identity = new Regex(@"(?<!@)\bIDENTITY\b(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?", I);
		static readonly Regex Top = new Regex(@"\b(SELECT(?:\s+DISTINCT)?|DELETE|UPDATE)\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))", I);
		static readonly Regex NoOp = new Regex(@"^\s*SET\s+(?:IDENTITY_INSERT|ANSI_\w+|QUOTED_IDENTIFIER|NOCOUNT|ARITHABORT|CONCAT_NULL_YIELDS_NULL)\b", I);
		static readonly Regex Use = new Regex(@"^\s*USE\s+`?([^`\s]+)`?\s*$", I);
		static readonly Regex CreateDatabase = new Regex(@"^(\s*CREATE\s+DATABASE\s+(?:`[^`]+`|\w+)).*$", I | RegexOptions.Singleline);

		// INFORMATION_SCHEMA columns that SQL Server types as int are cast so that MariaDB reports a 32-bit integer.
		static string Int(string expr)
		{
			return "CAST(CAST(" + expr + " AS CHAR(9)) AS SIGNED)";
		}

		static readonly Dictionary<string, string> Views = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "TABLES", "SELECT DATABASE() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()" },
			{ "COLUMNS", "SELECT DATABASE() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, " + Int("ORDINAL_POSITION") + " AS ORDINAL_POSITION, COLUMN_DEFAULT, IS_NULLABLE, DATA_TYPE, "
				+ Int("IF(CHARACTER_MAXIMUM_LENGTH > 99999999, -1, CHARACTER_MAXIMUM_LENGTH)") + " AS CHARACTER_MAXIMUM_LENGTH FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE()" },
		};

		/// <summary>Splits a batch at its semicolons and translates each statement.</summary>
		public static List<TSqlStatement> Translate(string batch)
		{
			var literals = new List<string>();
			string masked = Mask(batch, literals);
			var result = new List<TSqlStatement>();
			foreach (string part in masked.Split(';'))
			{
				if (part.Trim().Length == 0)
					continue;
				var s = new TSqlStatement { Verb = Regex.Match(part, @"^\s*(\w*)").Groups[1].Value.ToUpperInvariant() };
				Match use = Use.Match(part);
				if (use.Success)
					s.Use = use.Groups[1].Value;
				else if (!NoOp.IsMatch(part))
					s.Sql = Placeholder.Replace(Statement(part, s.Verb), m => literals[int.Parse(m.Groups[1].Value)]);
				result.Add(s);
			}
			return result;
		}

		static string Statement(string m, string verb)
		{
			m = Dbo.Replace(m, "");
			m = InfoSchema.Replace(m, x =>
			{
				string view;
				if (!Views.TryGetValue(x.Groups[1].Value, out view))
					view = "SELECT * FROM information_schema." + x.Groups[1].Value + " WHERE TABLE_SCHEMA = DATABASE()";
				bool aliased = Alias.IsMatch(m.Substring(x.Index + x.Length));
				return "(" + view + ")" + (aliased ? "" : " AS " + x.Groups[1].Value.ToUpperInvariant());
			});
			if (verb == "CREATE" || verb == "ALTER")
			{
				bool hasKey = Regex.IsMatch(m, @"\bPRIMARY\s+KEY\b", I);
				m = Identity.Replace(m, hasKey ? "AUTO_INCREMENT" : "AUTO_INCREMENT UNIQUE");
				m = Regex.Replace(m, @"\bTINYINT\b", "TINYINT UNSIGNED", I);
				m = Regex.Replace(m, @"\bBIT\b", "BOOL", I);
				m = Regex.Replace(m, @"\bFLOAT\b(?:\s*\(\s*\d+\s*\))?", "DOUBLE", I);
				m = Regex.Replace(m, @"\bREAL\b", "FLOAT", I);
				m = Regex.Replace(m, @"(?<=[\w`]\s+)DATETIME\b(?!\s*\()", "DATETIME(3)", I);
				m = Regex.Replace(m, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "LONGTEXT", I);
				m = Regex.Replace(m, @"\bVARBINARY\s*\(\s*MAX\s*\)", "LONGBLOB", I);
				m = Regex.Replace(m, @"\b(?:NON)?CLUSTERED\b", "", I);
				m = Regex.Replace(m, @"^(\s*ALTER\s+TABLE\s+\S+\s+)ALTER\s+COLUMN\b", "$1MODIFY COLUMN", I);
				m = CreateDatabase.Replace(m, "$1");
			}
			for (Match t = Top.Match(m); t.Success; t = Top.Match(m))
			{
				// LIMIT goes at the end of the statement, or of the subquery the TOP stands in.
				int depth = 0, end = m.Length;
				for (int i = t.Index + t.Length; i < m.Length && end == m.Length; i++)
				{
					if (m[i] == '(')
						depth++;
					else if (m[i] == ')' && depth-- == 0)
						end = i;
				}
				string n = t.Groups[2].Success ? t.Groups[2].Value : t.Groups[3].Value;
				m = m.Insert(end, " LIMIT " + n);
				m = m.Remove(t.Index + t.Groups[1].Length, t.Length - t.Groups[1].Length);
			}
			m = Regex.Replace(m, @"\bGETDATE\s*\(\s*\)", "NOW(3)", I);
			m = Regex.Replace(m, @"\bGETUTCDATE\s*\(\s*\)", "UTC_TIMESTAMP(3)", I);
			return m;
		}

		/// <summary>
		/// Drops comments, turns [name] and "name" into `name`, and replaces each string literal
		/// with a placeholder, so that the rules above never touch literal text.
		/// </summary>
		static string Mask(string sql, List<string> literals)
		{
			var sb = new StringBuilder();
			int i = 0;
			while (i < sql.Length)
			{
				char c = sql[i];
				if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'' && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]))))
				{
					int start = i;
					i = sql.IndexOf('\'', i) + 1;
					while (true)
					{
						int close = sql.IndexOf('\'', i);
						if (close < 0)
							throw new FormatException("Unclosed quotation mark after the character string '" + sql.Substring(start) + "'.");
						i = close + 1;
						if (i < sql.Length && sql[i] == '\'')
							i++;
						else
							break;
					}
					sb.Append('\u0001').Append(literals.Count).Append('\u0002');
					literals.Add(sql.Substring(start, i - start));
				}
				else if (c == '[' || c == '"' || c == '`')
				{
					char close = c == '[' ? ']' : c;
					var name = new StringBuilder();
					for (i++; i < sql.Length; i++)
					{
						if (sql[i] == close)
						{
							if (i + 1 < sql.Length && sql[i + 1] == close)
								i++;
							else
								break;
						}
						name.Append(sql[i] == '`' ? "``" : sql[i].ToString());
					}
					i++;
					sb.Append('`').Append(name).Append('`');
				}
				else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
				{
					int nl = sql.IndexOf('\n', i);
					i = nl < 0 ? sql.Length : nl;
					sb.Append(' ');
				}
				else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
				{
					int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = end < 0 ? sql.Length : end + 2;
					sb.Append(' ');
				}
				else
				{
					sb.Append(c);
					i++;
				}
			}
			return sb.ToString();
		}
	}
}
