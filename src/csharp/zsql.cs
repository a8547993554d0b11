/*
 * Wraps a command-line SQL tool (osql) with a compile step. Main first prints a banner, then
 * ParseCmdLine splits the arguments into compiler settings and a command line for the external
 * tool. When an input file was given and compiling is still enabled, Compile turns it into a .sql
 * file, and the tool is then run on that .sql file. A failed compile clears the command, so the
 * tool never runs on stale or partial output.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Zsql
{
	class zsql
	{
		[DllImport("msvcrt.dll", EntryPoint = "system", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		protected static extern int system(string command);

		static void Main(string[] args)
		{
			Copyright();
			string input, output, exec;
			Options options;

			ParseCmdLine(args, out input, out output, out options, out exec);
			// Input is null when no -i option appeared, so the tool runs on the passed-through
			// arguments alone.
			if ((input != null) && (output != null) && (options != null))
			{
				if (!Compile(input, output, options))
				{
					// Skip execution in case of error
					exec = null;
				}
			}

			if (exec != null)
			{
				Exec(exec);
			}
		}

		protected static void Copyright()
		{
			Assembly asm = Assembly.GetCallingAssembly();
			AssemblyName asmName = asm.GetName();
			Version ver = asmName.Version;

			string cs = String.Format(
				"\n" +
				"  ***********************************************\n" +
				"  *                                             *\n" +
				"  *  Z-SQL Compiler {0}.{1}.{2}                    *\n" +
				"  *  Copyright (c) 2002-2004, Jordan Whitfield  *\n" +
				"  *                                             *\n" +
				"  ***********************************************\n",
				ver.Major, ver.Minor, ver.Build);

			Console.WriteLine(cs);
		}

		protected static void Usage()
		{
			Console.WriteLine(
				"Usage: zsql [zsql options] [osql options]\n" +
				"\n" +
				"usage: zsql\n" +
				"  [-zc compile only]               [-zpa auto package passwords (default)]\n" +
				"  [-zs syntax check]               [-zpb blank package passwords]\n" +
				"  [-zgu upper case]                [-zpf fixed package passwords]\n" +
				"  [-zgl lower case (default)]      [-zpp package passwords as package names]\n" +
				"                                   [-za argument (_0 count: _1, _2 ...)]\n");

			// After printing its own options, this appends the external tool's help by running it
			// with /?.
			Exec("osql /?");
		}

		protected static void ParseCmdLine(string[] args,
			out string input, out string output, out Options options, out string exec)
		{
			bool stop = false;
			bool doCompile = true;
			bool doExec = true;
			int argumentCount = 0;

			input = null;
			output = null;
			options = new Options();
			exec = "osql";

			// The loop stops early after help or a parse error.
			for (int i = 0; (i < args.Length) && !stop; i++)
			{
				char firstChar = '\0';
				bool passToExec = true;

				if (args[i].Length > 0)
				{
					firstChar = args[i][0];
				}

				// Options not matched by the switch keep passToExec true and are forwarded
				// unchanged.
				if ((firstChar == '-') || (firstChar == '/'))
				{
					string zOption = "";

					if (args[i].Length > 1)
					{
						zOption	= args[i].Substring(1, args[i].Length - 1);
					}

					string extension;
					switch (zOption)
					{
						case "?":
							Usage();
							doCompile = false;
							doExec = false;
							stop = true;
							passToExec = false;
							break;

						// Example: "-i foo.zsql" sets input "foo.zsql" and output "foo.sql". "-i
						// foo" becomes input "foo." with an empty extension and output "foo.sql".
						// A name starting with a dot, such as ".x", is rejected.
						case "i":
							if (i + 1 < args.Length)
							{
								int dot;

								extension = "";
	
								i++;
								input = args[i];

								dot = input.LastIndexOf('.');
								if (dot != 0)
								{
									if (dot < 0)
									{
										input = input + '.';
										dot = input.Length - 1;
									}

									if (dot < input.Length - 1)
									{
										extension = input.Substring(dot + 1, input.Length - dot - 1);
									}

									// A .sql input already is the output, so only execution
									// happens.
									if (extension.ToLower() == "sql")
									{
										Console.WriteLine("zsql: Execute SQL file without compilation");
										doCompile = false;
									}

									output = input.Substring(0, dot+1) + "sql";
								}
								else
								{
									Console.WriteLine("zsql: Incorrect input file name '" + input + "'");
									doCompile = false;
									doExec = false;
									stop = true;
									passToExec = false;
								}
								
								// The file argument is replaced by the output path and i is
								// stepped back, so the next pass forwards that path. The tool
								// therefore receives "-i" "foo.sql" instead of the source file.
								args[i] = output;
								i--;
							}
							else
							{
								Console.WriteLine("zsql: Missing input file after '" + firstChar + "i' command-line option");
								Usage();
								doCompile = false;
								doExec = false;
								stop = true;
								passToExec = false;
							}
							break;

						case "zc":
							doExec = false;
							passToExec = false;
							break;

						case "zs":
							options.SyntaxCheck = true;
							passToExec = false;
							break;

						case "zgu":
							options.SqlCase = OptionSqlCase.Upper;
							passToExec = false;
							break;

						case "zgl":
							options.SqlCase = OptionSqlCase.Lower;
							passToExec = false;
							break;

						case "zpa":
							options.PackagePassword = OptionPackagePassword.Auto;
							passToExec = false;
							break;

						case "zpb":
							options.PackagePassword = OptionPackagePassword.Blank;
							passToExec = false;
							break;

						case "zpf":
							options.PackagePassword = OptionPackagePassword.Fixed;
							// The password after -zpf is consumed here and never forwarded.
							if (i + 1 < args.Length)
							{
								i++;
								options.PackagePasswordFixed = args[i];
							}
							else
							{
								Console.WriteLine("zsql: Missing fixed package password after '" + firstChar + "zpf' command-line option");
								Usage();
								doCompile = false;
								doExec = false;
								stop = true;
								passToExec = false;
							}
							passToExec = false;
							break;
						
						case "zpp":
							options.PackagePassword = OptionPackagePassword.PackageName;
							passToExec = false;
							break;

						// Each -za value gets the next numbered key. For example, two values
						// become _1 and _2, and _0 is set to "2" after the loop.
						case "za":
							if (i + 1 < args.Length)
							{
								i++;
								argumentCount++;
								options.Arguments.Add("_" + argumentCount.ToString(),
									args[i].Trim());
							}
							else
							{
								Console.WriteLine("zsql: Missing argument value after '" + firstChar + "za' command-line option");
								Usage();
								doCompile = false;
								doExec = false;
								stop = true;
								passToExec = false;
							}
							passToExec = false;
							break;
					}
				}

				if (passToExec)
				{
					// Each argument is quoted separately, so arguments containing spaces stay
					// whole in the cmd line.
					exec = exec + " \"" + args[i] + "\"";
				}
			}

			if (doCompile)
			{
				options.Arguments.Add("_0", argumentCount.ToString());
			}

			// Nulling all three outputs is the signal Main checks to skip compiling.
			if (!doCompile)
			{
				input = null;
				output = null;
				options = null;
			}

			if (!doExec)
			{
				exec = null;
			}
		}

		protected static bool Compile(string input, string output, Options options)
		{
			bool compiled = false;

			// The working directory is saved and restored afterwards, so the later exec runs from
			// the directory the user started in.
			string currentDir = Directory.GetCurrentDirectory();

			try
			{
				Engine.Compile(
					input, new StreamReader(input), new StreamWriter(output),
					options);
				compiled = true;
			}
			catch (Exception e)
			{
				// Any exception during compiling is reported by message only, and Compile returns
				// false.
				Console.WriteLine(e.Message);
			}

			Directory.SetCurrentDirectory(currentDir);

			return compiled;
		}

		protected static void Exec(string exec)
		{
			// The command runs through cmd /c via the C runtime's system call, so cmd parses the
			// quoted line built in ParseCmdLine.
			system("cmd /c " + exec);
		}
	}
}
