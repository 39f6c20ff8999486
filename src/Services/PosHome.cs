namespace GarmeTo.POS.Services;

/// <summary>
/// The till's data folder, outside the install folder: the database, the engine's machine
/// configuration, the database key and the till log live here, so an update or a sealed app
/// bundle never holds them. Releases up to 1.0.2 kept the data beside the app; Prepare moves it.
/// </summary>
public static class PosHome
{
	public const string DbFileName = "garmeto_pos.db";
	public const string ConfigFileName = "machine-config.db";

	/// <summary>The per-user local application data folder, GarmeTo.POS below it.</summary>
	public static string Directory { get; } = System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
		"GarmeTo.POS");

	public static string DbPath => System.IO.Path.Combine(Directory, DbFileName);
	public static string ConfigPath => System.IO.Path.Combine(Directory, ConfigFileName);

	/// <summary>The install folder the data was moved out of, or null when nothing moved.</summary>
	public static string? MovedFrom { get; private set; }

	/// <summary>Why the folder could not be made or filled, or null.</summary>
	public static string? PrepareError { get; private set; }

	/// <summary>
	/// Makes the data folder, and moves a database and machine configuration left in the install
	/// folder into it when the data folder has none yet. Safe to call more than once.
	/// </summary>
	public static void Prepare()
	{
		PrepareError = null;
		try
		{
			System.IO.Directory.CreateDirectory(Directory);
			var old = AppContext.BaseDirectory;
			if (File.Exists(DbPath) || !File.Exists(System.IO.Path.Combine(old, DbFileName))) return;
			foreach (var name in new[] { DbFileName, DbFileName + "-wal", DbFileName + "-shm", DbFileName + "-journal", ConfigFileName })
			{
				var from = System.IO.Path.Combine(old, name);
				if (File.Exists(from)) File.Move(from, System.IO.Path.Combine(Directory, name));
			}
			MovedFrom = old;
		}
		catch (Exception e)
		{
			PrepareError = e.Message;
		}
	}
}
