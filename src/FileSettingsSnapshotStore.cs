namespace ecomode;

/// <summary>
/// One settings file, always read and written whole. I/O errors reach the caller.
/// </summary>
internal sealed class FileSettingsSnapshotStore(string path)
{
	internal bool Exists => File.Exists(path);

	internal string Read() => File.ReadAllText(path);

	internal void Write(string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		// The text goes to a file beside the target first, then replaces it in one move, so a
		// failed write never leaves half a file.
		var temporary = path + ".tmp";
		File.WriteAllText(temporary, text);
		File.Move(temporary, path, overwrite: true);
	}
}
