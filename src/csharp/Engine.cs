/*
 * Compiles a line-based SQL script from reader to writer. Each line first has its _N argument
 * tokens replaced from the options. Most lines are then copied unchanged, but a "package"
 * directive line expands into login-creation and database-access statements followed by a batch
 * separator. Both streams are closed afterwards, even when an error is thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Zsql
{
	class Engine
	{
		/// <summary>
		/// Matches whole-word tokens such as _1 or _42; in "a_1" there is no word boundary before
		/// the underscore, so it is left alone.
		/// </summary>
		protected static Regex argumentRegex = new Regex(@"\b_\d+\b");
		/// <summary>
		/// Group 2 captures the name; a bare "package" still matches with an empty group 2, which
		/// Compile rejects.
		/// </summary>
		protected static Regex packageRegex = new Regex(@"^\s*package(\s+(\S+))?\s*$", RegexOptions.IgnoreCase);

		public static void Compile(string fileName, TextReader reader, TextWriter writer, Options options)
		{
			try
			{
				if (options.SyntaxCheck)
				{
					writer.WriteLine(Generated("set parseonly on", options));
				}

				string line;
				int lineNumber = 0;
				while ((line = reader.ReadLine()) != null)
				{
					lineNumber++;
					string place = fileName + "(" + lineNumber + "): ";
					// Arguments are substituted before directive detection, so a package name may
					// come from an argument.
					line = ReplaceArguments(place, line, options);

					Match package = packageRegex.Match(line);
					if (!package.Success)
					{
						writer.WriteLine(line);
						continue;
					}

					string name = package.Groups[2].Value;
					if (name == "")
					{
						throw new Exception(place + "missing package name");
					}
					writer.WriteLine(Generated("exec sp_addlogin", options) + " " + Literal(name) + ", " +
						Literal(PackagePassword(name, options)));
					writer.WriteLine(Generated("exec sp_grantdbaccess", options) + " " + Literal(name));
					writer.WriteLine(Generated("go", options));
				}
			}
			finally
			{
				reader.Close();
				writer.Close();
			}
		}

		protected static string Generated(string sql, Options options)
		{
			return (options.SqlCase == OptionSqlCase.Upper) ? sql.ToUpper() : sql;
		}

		protected static string Literal(string value)
		{
			// Doubles embedded quotes, e.g. O'Neil becomes 'O''Neil'.
			return "'" + value.Replace("'", "''") + "'";
		}

		protected static string ReplaceArguments(string place, string line, Options options)
		{
			StringBuilder result = new StringBuilder();
			int last = 0;

			foreach (Match argument in argumentRegex.Matches(line))
			{
				// Keys are the full token text, e.g. "_1"; the Hashtable indexer yields null for
				// an absent key.
				object value = options.Arguments[argument.Value];
				if (value == null)
				{
					throw new Exception(place + "missing argument " + argument.Value);
				}
				// Copies the text between the previous match and this one.
				result.Append(line, last, argument.Index - last);
				result.Append(value);
				last = argument.Index + argument.Length;
			}
			result.Append(line, last, line.Length - last);

			return result.ToString();
		}

		protected static string PackagePassword(string name, Options options)
		{
			switch (options.PackagePassword)
			{
				case OptionPackagePassword.Blank:
					return "";

				case OptionPackagePassword.Fixed:
					return options.PackagePasswordFixed;

				case OptionPackagePassword.PackageName:
					return name;
			}

			// Auto falls through to here: 12 random bytes encode to a 16-character base64
			// password.
			byte[] random = new byte[12];
			new RNGCryptoServiceProvider().GetBytes(random);
			return Convert.ToBase64String(random);
		}
	}
}
