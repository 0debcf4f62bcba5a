/*
 * Reads and writes the user name and language as JSON; any read or parse failure yields the
 * defaults, and saving goes through a temporary sibling file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Plati
{
	internal record LoginPreferences(string UserName = "SYSDBA", string Language = "RO")
	{
		internal static string FilePath => Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"PLATI",
				"Login.json");

		internal static LoginPreferences Load(string? path = null)
		{
			try
			{
				// A file holding just null deserializes to null, so it also yields the defaults.
				return JsonSerializer.Deserialize<LoginPreferences>(File.ReadAllText(path ?? FilePath))
					?? new LoginPreferences();
			}
			catch
			{
				return new LoginPreferences();
			}
		}

		internal void Save(string? path = null)
		{
			var target = path ?? FilePath;
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			var tempPath = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				File.WriteAllText(tempPath, JsonSerializer.Serialize(this));
				File.Move(tempPath, target, overwrite: true);
			}
			finally
			{
				// The temporary file exists here only when writing or moving failed, since a
				// successful move leaves none behind.
				if (File.Exists(tempPath)) File.Delete(tempPath);
			}
		}
	}
}
