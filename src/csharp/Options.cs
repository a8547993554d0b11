/*
 * Settings read by Engine.Compile; defaults give lowercase SQL, no parse-only line and random
 * passwords.
 */
using System;
using System.Collections;

namespace Zsql
{
	enum OptionSqlCase
	{
		Lower,
		Upper
	}

	enum OptionPackagePassword
	{
		Auto,
		Blank,
		Fixed,
		PackageName
	}

	class Options
	{
		public bool SyntaxCheck = false;
		public OptionSqlCase SqlCase = OptionSqlCase.Lower;
		public OptionPackagePassword PackagePassword = OptionPackagePassword.Auto;
		/// <summary>
		/// Read only when PackagePassword is Fixed.
		/// </summary>
		public string PackagePasswordFixed = null;
		public Hashtable Arguments = new Hashtable();
	}
}
