using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ELTEVEX.RemoteSupport;

/// <summary>
/// Unique, update-safe backup for everything touched.
///
/// - Every run creates its OWN timestamped folder: a second run
///   can never overwrite an earlier backup.
/// - Original files are copied once per absolute path; additionally, paths
///   created by this run are recorded, so they can be deleted again on restore.
/// - Backups are retained, pruned to the newest sets.
/// </summary>
internal sealed class Backup
{
    private readonly Dictionary<string, string> _copies = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _created = new();
    private const int KeepSets = 20;

    public Backup()
    {
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "Z";
        Root = Path.Combine(BackupRootDirectory, stamp);
        Directory.CreateDirectory(Root);
        Prune();
    }

    public static string BackupRootDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "ELTEVEX", "RemoteSupport", "Backups");

    public string Root { get; }

    public int Count => _copies.Count;

    public void Add(string sourcePath)
    {
        if (!File.Exists(sourcePath) || _copies.ContainsKey(sourcePath))
        {
            return;
        }

        var relative = SafeName(sourcePath);
        var target = Path.Combine(Root, $"{_copies.Count:00}-{relative}");
        File.Copy(sourcePath, target, overwrite: false);
        _copies[sourcePath] = target;
        Log.Info("Backed up: " + sourcePath + " -> " + target);
    }

    /// <summary>Record that this run CREATED a path (so a rollback
    /// deletes it rather than leaving install-only files behind).
    /// </summary>
    public void MarkCreated(string path)
    {
        _created.Add(path);
    }

    public void WriteManifest(string note)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{ProductInfo.ProductName} {ProductInfo.Version} backup manifest");
            sb.AppendLine($"UTC: {DateTime.UtcNow:O}");
            sb.AppendLine(note);
            sb.AppendLine();
            foreach (var kv in _copies)
            {
                sb.AppendLine($"{kv.Value}  <=  {kv.Key}");
            }

            foreach (var created in _created)
            {
                sb.AppendLine($"(created by this run) {created}");
            }

            File.WriteAllText(Path.Combine(Root, "MANIFEST.txt"), sb.ToString());
        }
        catch (Exception ex)
        {
            Log.Warn("Manifest not written: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>Deletes paths created by this run and restores backed-up files.
    /// Returns whether everything could be restored.</summary>
    public bool RestoreAll()
    {
        var complete = true;

        foreach (var created in _created)
        {
            if (_copies.ContainsKey(created))
            {
                continue; // covered by a copy below
            }

            try
            {
                if (File.Exists(created))
                {
                    File.Delete(created);
                    Log.Info("Removed file created by this run: " + created);
                }
            }
            catch (Exception ex)
            {
                complete = false;
                Log.Error($"Could not remove {created}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        foreach (var kv in _copies)
        {
            try
            {
                if (!File.Exists(kv.Value))
                {
                    complete = false;
                    Log.Error("Backup missing: " + kv.Value);
                    continue;
                }

                File.Copy(kv.Value, kv.Key, overwrite: true);
                Log.Info("Restored: " + kv.Key);
            }
            catch (Exception ex)
            {
                complete = false;
                Log.Error($"RESTORE FAILED for {kv.Key}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        return complete;
    }

    private static void Prune()
    {
        try
        {
            if (!Directory.Exists(BackupRootDirectory))
            {
                return;
            }

            var dirs = Directory.GetDirectories(BackupRootDirectory);
            Array.Sort(dirs, StringComparer.Ordinal);
            for (var i = 0; i < dirs.Length - KeepSets; i++)
            {
                Directory.Delete(dirs[i], recursive: true);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Backup pruning skipped: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static string SafeName(string path)
    {
        var name = path.Replace(":", string.Empty, StringComparison.Ordinal)
                       .Replace("\\", "-", StringComparison.Ordinal)
                       .Replace("/", "-", StringComparison.Ordinal);

        return name.Length > 120 ? name[^120..] : name;
    }
}
