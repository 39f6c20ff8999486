using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace GarmeTo.POS.Services;

/// <summary>
/// Where backups are written and how one gets moved elsewhere.
///
/// Windows saves to <c>Documents\GarmeTo POS Backups</c> and says so plainly. Elsewhere
/// the file is staged in the app's cache directory and handed to the platform share sheet.
///
/// The import path mirrors it: a picked file on Windows is read where it sits, elsewhere it
/// is copied into the app's cache before the import touches it.
/// </summary>
public static class BackupFiles
{
    public const string Extension = ".csbackup";

    /// <summary>A fresh path, named by date and minute, for the export button to write to.</summary>
    public static string NewExportPath()
    {
        // Minute resolution means two exports in the same minute get the same name; on Windows the
        // second overwrites the first.
        var name = $"GarmeTo-POS-{DateTime.Now:yyyyMMdd-HHmm}{Extension}";
        if (OperatingSystem.IsWindows())
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GarmeTo POS Backups");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        // A name for the backup in the directory the platform shares from. Anything left
        // here from an earlier export is cleared away where nothing still holds it.
        var dir = Path.Combine(FileSystem.CacheDirectory, "exports");
        Directory.CreateDirectory(dir);
        // Only files with the backup extension are removed, and one still locked by a share in
        // progress is skipped rather than failing the export.
        foreach (var old in Directory.GetFiles(dir, "*" + Extension))
        {
            try { File.Delete(old); }
            catch { }
        }
        return Path.Combine(dir, name);
    }

    /// <summary>Hands the written file to the place that can actually take it away.</summary>
    public static async Task<string> DeliverAsync(string path)
    {
        // On Windows the file already sits in a folder the user can see, so nothing more is
        // needed.
        if (OperatingSystem.IsWindows()) return "Saved to " + path;

        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = "Save the GarmeTo POS backup",
            File = new ShareFile(path, "application/octet-stream"),
        });
        // The share sheet returning does not prove the file was kept anywhere, so the message asks
        // rather than confirms.
        return "Choose where to keep it: Drive, email, or Files for a USB stick. Keep the passphrase somewhere else.";
    }

    /// <summary>
    /// Picks a backup and returns a path the native import can open. Null if cancelled.
    /// A picked file without a readable path is first copied into the app's cache.
    /// </summary>
    public static async Task<string> PickAsync()
    {
        var result = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Choose a GarmeTo POS backup" });
        if (result is null) return null;

        // Windows hands back a real path the import can open directly.
        if (!string.IsNullOrEmpty(result.FullPath) && File.Exists(result.FullPath))
            return result.FullPath;

        var dir = Path.Combine(FileSystem.CacheDirectory, "imports");
        Directory.CreateDirectory(dir);
        // A fixed name: each pick overwrites the previous staged copy, so only one import can be
        // staged at a time.
        var local = Path.Combine(dir, "picked" + Extension);
        await using var src = await result.OpenReadAsync();
        await using var dst = File.Create(local);
        await src.CopyToAsync(dst);
        return local;
    }
}
