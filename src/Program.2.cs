/*
 * Carries a default app identifier and an app list; either may be left null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;


namespace OpenWithHelper
{
	internal class Result
	{
		public string? defaultAppIdentifier;
		public List<AppInfo>? apps;
	}
}
