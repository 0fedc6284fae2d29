namespace ecomode;

// net48 has no Path.IsPathFullyQualified; this gives it the .NET 8 name.
internal static class PathExtensions
{
	extension(Path)
	{
		/// <summary>
		/// True for "C:\x" and "C:/x", for "\\server\share" and, where '/' separates, for "/x".
		/// Windows forms stay qualified under Mono, since settings hold Windows paths.
		/// </summary>
		internal static bool IsPathFullyQualified(string path) =>
			path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2])
			|| path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1])
			|| Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
	}

	private static bool IsSeparator(char c) => c is '\\' or '/';
}
