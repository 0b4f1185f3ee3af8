using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace ProfileBackupTool
{
    internal sealed class TransferEngine
    {
        /// <summary>
        /// The state folder lives inside the destination, so locks and snapshots travel with it.
        /// </summary>
        public const string StateName = ".profile_backup_tool";
        private static readonly StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
        private readonly string destination;
        private readonly string state;
        private readonly Action<string> log;

        public TransferEngine(string target, Action<string> logger)
        {
            destination = Full(target);
            state = Path.Combine(destination, StateName);
            log = logger;
        }

        private static string Full(string path)
        {
            var value = Path.GetFullPath(path);
            var root = Path.GetPathRoot(value);
            // Trailing separators are trimmed except on a bare root. For example, "C:\data\"
            // becomes "C:\data", and "C:\" stays as is.
            return value.Length > root.Length ? value.TrimEnd('\\', '/') : value;
        }

        private static bool Inside(string path, string root)
        {
            // A separator is required after the root, so "C:\data2" is not inside "C:\data", and a
            // path equal to root is not inside it.
            return path.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, IgnoreCase);
        }

        private static void NoLinks(string path)
        {
            // Every existing ancestor up to the drive root is checked. GetDirectoryName returns
            // null at the root, which ends the loop.
            for (var ancestor = Full(path); !string.IsNullOrEmpty(ancestor); ancestor = Path.GetDirectoryName(ancestor))
            {
                if (File.Exists(ancestor) || Directory.Exists(ancestor))
                {
                    if ((File.GetAttributes(ancestor) & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new IOException("遇到連結／junction，已停止：" + ancestor);
                    }
                }
            }
        }

        private static bool DataConfigFile(string name)
        {
            // Backup suffixes are stripped repeatedly. For example, "app.json.bak.old" is tested
            // as "app.json", and "config.bak" as "config".
            var dataName = name;
            while (true)
            {
                var stripped = false;
                foreach (var suffix in new[] { ".bak", ".backup", ".old" })
                {
                    if (dataName.EndsWith(suffix, IgnoreCase))
                    {
                        dataName = dataName.Substring(0, dataName.Length - suffix.Length);
                        stripped = true;
                        break;
                    }
                }
                if (!stripped)
                {
                    break;
                }
            }
            return new[] { ".json", ".txt", ".ini", ".cfg", ".conf", ".yaml", ".yml", ".toml", ".xml", ".config", ".env", ".properties" }.Any(extension => dataName.EndsWith(extension, IgnoreCase))
                || dataName.Equals("config", IgnoreCase) || dataName.Equals("settings", IgnoreCase);
        }

        private static bool RootConfigFile(string name)
        {
            // Only a bare file name with no directory part qualifies.
            if (!string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal))
            {
                return false;
            }
            return DataConfigFile(name) && (name.IndexOf("config", IgnoreCase) >= 0 || name.IndexOf("settings", IgnoreCase) >= 0
                || name.Equals("discord_url.txt", IgnoreCase) || name.Equals("drop_discord_url.txt", IgnoreCase));
        }

        private static bool Allowed(string relative)
        {
            if (!RootConfigFile(relative) && !new[] { "profiles\\", "templates\\medal\\", "templates\\nametag\\", "templates\\player\\" }.Any(prefix => relative.StartsWith(prefix, IgnoreCase))
                && (!new[] { "config\\", "configs\\", "settings\\" }.Any(prefix => relative.StartsWith(prefix, IgnoreCase))
                    || !DataConfigFile(Path.GetFileName(relative))))
            {
                return false;
            }
            return true;
        }

        private static bool AllowedDirectory(string relative)
        {
            return relative.Equals("templates", IgnoreCase) || new[] { "profiles", "templates\\medal", "templates\\nametag", "templates\\player", "config", "configs", "settings" }.Any(scope => relative.Equals(scope, IgnoreCase) || relative.StartsWith(scope + "\\", IgnoreCase));
        }

        private static string Child(string root, string relative, bool scoped)
        {
            // Rooted paths, "." or ".." segments, and any colon are refused before combining.
            if (Path.IsPathRooted(relative) || relative.Split('\\', '/').Any(p => p == ".." || p == ".")
                || relative.IndexOf(':') >= 0 || scoped && !Allowed(relative))
            {
                throw new IOException("資料清單包含非預期路徑。");
            }
            var path = Full(Path.Combine(root, relative));
            // Containment is checked again on the fully resolved path.
            if (!Inside(path, root))
            {
                throw new IOException("資料路徑超出目標資料夾。");
            }
            NoLinks(path);
            return path;
        }

        public static string Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var hash = SHA256.Create())
            {
                // Hashes are 64 lowercase hex characters and are compared as plain strings with
                // the manifest values.
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static void InstallTemp(string temp, string target)
        {
            for (var i = 0; ; i++)
            {
                try
                {
                    if (File.Exists(target)) { File.Replace(temp, target, null); }
                    else { File.Move(temp, target); }
                    break;
                }
                catch (IOException error)
                {
                    var code = error.HResult & 0xffff;
                    // Only Win32 sharing violation (32), lock violation (33) and
                    // unable-to-remove-replaced (1175) are retried, and only while the temp file
                    // still exists. There are at most five tries, with waits of 80, 160, 240 and
                    // 320 ms.
                    if (i >= 4 || !File.Exists(temp) || (code != 32 && code != 33 && code != 1175)) { throw; }
                    System.Threading.Thread.Sleep(80 * (i + 1));
                }
            }
        }

        private static void AtomicCopy(string source, string target)
        {
            NoLinks(source);
            NoLinks(target);
            // The temp file is created in the target's folder, so Replace or Move stays on one
            // volume.
            var temp = Path.Combine(Path.GetDirectoryName(target), ".profile-copy-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.Copy(source, temp, false);
                InstallTemp(temp, target);
            }
            finally
            { if (File.Exists(temp)) { File.Delete(temp); } }
        }

        private static void SaveXml(XElement document, string target)
        {
            NoLinks(target);
            var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                document.Save(temp);
                InstallTemp(temp, target);
            }
            finally
            { if (File.Exists(temp)) { File.Delete(temp); } }
        }


        private FileStream Lock()
        {
            if (!Directory.Exists(destination))
            {
                throw new IOException("目標資料夾不存在。");
            }
            NoLinks(destination);
            NoLinks(state);
            Directory.CreateDirectory(state);
            var path = Path.Combine(state, "transfer.lock");
            NoLinks(path);
            try
            {
                // FileShare.None makes this handle an exclusive lock for as long as the caller
                // holds it. A second Copy or Rollback on the same destination fails here.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                throw new IOException("這個資料夾已有另一個備份／還原工作正在執行。");
            }
        }

        private static IEnumerable<string> Walk(string root)
        {
            NoLinks(root);
            // Files come before subfolders, each sorted, so the walk order is stable between runs.
            foreach (var file in Directory.GetFiles(root).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                NoLinks(file);
                yield return file;
            }
            foreach (var directory in Directory.GetDirectories(root).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                foreach (var file in Walk(directory))
                {
                    yield return file;
                }
            }
        }

        private SortedDictionary<string, string> Collect(string source)
        {
            var files = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.GetFiles(source).Where(p => RootConfigFile(Path.GetFileName(p))))
            {
                NoLinks(file);
                // Keys are case-insensitive, and Add throws if two sources map to the same key.
                files.Add(Path.GetFileName(file), file);
            }
            if (files.Count == 0)
            {
                log("來源根目錄未找到 config／settings 設定檔。");
            }
            foreach (var name in new[] { "config", "configs", "settings" })
            {
                var directory = Path.Combine(source, name);
                NoLinks(directory);
                if (!Directory.Exists(directory))
                {
                    continue;
                }
                foreach (var file in Walk(directory))
                {
                    if (DataConfigFile(Path.GetFileName(file)))
                    {
                        files.Add(name + "\\" + file.Substring(directory.TrimEnd('\\').Length + 1), file);
                    }
                    else
                    {
                        log("略過非資料設定檔：" + name + "\\" + Path.GetFileName(file));
                    }
                }
            }
            foreach (var prefix in new[] { "profiles", "templates\\medal", "templates\\nametag", "templates\\player" })
            {
                var directory = Path.Combine(source, prefix);
                NoLinks(directory);
                if (prefix == "templates\\nametag" && !Directory.Exists(directory))
                {
                    // A source folder named "template\nametag" is accepted as a fallback. Its
                    // files are still keyed under templates\nametag.
                    directory = Path.Combine(source, "template\\nametag");
                    NoLinks(directory);
                }
                if (!Directory.Exists(directory))
                {
                    log("略過缺少的項目：" + prefix);
                    continue;
                }
                foreach (var file in Walk(directory))
                {
                    files.Add(prefix + "\\" + file.Substring(directory.TrimEnd('\\').Length + 1), file);
                }
            }
            return files;
        }

        private string SnapshotRoot()
        {
            var path = Path.Combine(state, "snapshots");
            NoLinks(path);
            return path;
        }

        private IEnumerable<string> Journals()
        {
            var root = SnapshotRoot();
            if (!Directory.Exists(root))
            {
                return new string[0];
            }
            // Snapshot folder names start with a yyyyMMdd_HHmmss_fff timestamp, so a descending
            // name sort gives newest first.
            return Directory.GetDirectories(root).OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase).Select(p => { NoLinks(p); return Path.Combine(p, "manifest.xml"); }).Where(File.Exists).ToArray();
        }

        private XElement ReadJournal(string path)
        {
            NoLinks(path);
            var document = XElement.Load(path);
            // The manifest belongs to one destination, compared case-insensitively. A snapshot
            // folder moved with the tool elsewhere is refused.
            if (!string.Equals((string)document.Attribute("destination"), destination, IgnoreCase))
            {
                throw new IOException("備份紀錄屬於另一個目標資料夾，請將工具放回原資料夾還原。");
            }
            return document;
        }

        private bool Recover()
        {
            var restored = false;
            foreach (var manifest in Journals())
            {
                var document = ReadJournal(manifest);
                var status = (string)document.Attribute("status");
                if (status == "Applying" || status == "Restoring" || status == "RestoreFailed")
                {
                    log("發現上次中斷的工作，先還原。");
                    Restore(manifest, document);
                    restored = true;
                }
            }
            return restored;
        }

        public void Copy(string sourcePath)
        {
            var source = Full(sourcePath);
            NoLinks(source);
            // Source and destination must be separate, and neither may contain the other.
            if (string.Equals(source, destination, IgnoreCase) || Inside(source, destination) || Inside(destination, source))
            {
                throw new IOException("來源與目標需為不同且互不包含的資料夾。");
            }
            using (Lock())
            {
                // Any interrupted job is undone before a new import starts, under the same lock.
                Recover();
                if (!Directory.Exists(source))
                {
                    throw new IOException("來源資料夾不存在，請重新選擇。");
                }
                var all = Collect(source);
                if (all.Count == 0)
                {
                    throw new IOException("來源未找到指定項目的檔案，尚未覆蓋任何資料。");
                }
                log("來源：" + source);
                log("目標：" + destination);

                var work = all.Where(pair =>
                {
                    var target = Child(destination, pair.Key, true);
                    if (Directory.Exists(target))
                    {
                        throw new IOException("檔案路徑被資料夾占用：" + pair.Key);
                    }
                    // Child rejects out-of-scope keys here. Files whose hashes already match are
                    // left out of the work.
                    return !File.Exists(target) || Hash(pair.Value) != Hash(target);
                }).ToArray();
                if (work.Length == 0)
                {
                    log("完成：全部 " + all.Count + " 個檔案已一致，無需覆蓋。");
                    return;
                }

                var root = SnapshotRoot();
                var snapshot = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(snapshot);
                var manifest = Path.Combine(snapshot, "manifest.xml");
                var journal = new XElement("transfer",
                    new XAttribute("destination", destination), new XAttribute("source", source), new XAttribute("status", "Preparing"),
                    new XElement("files"), new XElement("createdDirectories"));
                var createdDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in work)
                {
                    var target = Child(destination, pair.Key, true);
                    var incoming = Child(Path.Combine(snapshot, "incoming"), pair.Key, true);
                    Directory.CreateDirectory(Path.GetDirectoryName(incoming));
                    var hash = Hash(pair.Value);
                    File.Copy(pair.Value, incoming);
                    // The source is hashed before and after the copy. A mismatch means the file
                    // changed while being read.
                    if (Hash(incoming) != hash || Hash(pair.Value) != hash)
                    {
                        throw new IOException("來源正在變動，請關閉來源程式後重試：" + pair.Key);
                    }
                    var existed = File.Exists(target);
                    // An empty before hash marks a file that is new to the destination.
                    var before = existed ? Hash(target) : "";
                    if (existed)
                    {
                        var previous = Child(Path.Combine(snapshot, "previous"), pair.Key, true);
                        Directory.CreateDirectory(Path.GetDirectoryName(previous));
                        File.Copy(target, previous);
                        // The same double check is done for the backup of the target.
                        if (Hash(previous) != before || Hash(target) != before)
                        {
                            throw new IOException("目標正在變動，請關閉目標程式後重試：" + pair.Key);
                        }
                    }
                    journal.Element("files").Add(new XElement("file",
                        new XAttribute("path", pair.Key), new XAttribute("existed", existed), new XAttribute("before", before), new XAttribute("after", hash), new XAttribute("attempted", false)));
                    // Missing ancestors are recorded up to, but not including, the destination,
                    // because Inside is false for an equal path.
                    for (var parent = Path.GetDirectoryName(target); Inside(parent, destination); parent = Path.GetDirectoryName(parent))
                    {
                        if (!Directory.Exists(parent))
                        {
                            // These are stored relative to the destination. Sorting by length
                            // later creates parents before children.
                            createdDirectories.Add(parent.Substring(destination.TrimEnd('\\').Length + 1).Replace(Path.DirectorySeparatorChar, '\\'));
                        }
                    }
                }
                foreach (var path in createdDirectories.OrderBy(p => p.Length))
                {
                    journal.Element("createdDirectories").Add(new XElement("directory", path));
                }
                journal.SetAttributeValue("status", "Applying");
                // The manifest reaches disk with status Applying before anything in the
                // destination changes. Recover treats Applying as interrupted. A run that stopped
                // while still Preparing has not touched the destination, so it is ignored.
                SaveXml(journal, manifest);

                try
                {
                    foreach (var path in createdDirectories.OrderBy(p => p.Length))
                    {
                        Directory.CreateDirectory(Child(destination, path, false));
                    }
                    foreach (var entry in journal.Element("files").Elements("file"))
                    {
                        var relative = (string)entry.Attribute("path");
                        var target = Child(destination, relative, true);
                        var existed = (bool)entry.Attribute("existed");
                        // Before overwriting, the target is checked again against the state
                        // recorded when the backup was taken.
                        if (existed && (!File.Exists(target) || Hash(target) != (string)entry.Attribute("before")) || !existed && (File.Exists(target) || Directory.Exists(target)))
                        {
                            throw new IOException("目標在備份後已變動，已停止覆蓋：" + relative);
                        }
                        entry.SetAttributeValue("attempted", true);
                        // The entry is marked attempted and saved before the copy starts. If the
                        // process dies during the copy, Recover still treats this file as possibly
                        // changed and restores it.
                        SaveXml(journal, manifest);
                        AtomicCopy(Child(Path.Combine(snapshot, "incoming"), relative, true), target);
                        if (Hash(target) != (string)entry.Attribute("after"))
                        {
                            throw new IOException("複製校驗失敗：" + relative);
                        }
                        log("已覆蓋／新增：" + relative);
                    }
                    journal.SetAttributeValue("status", "Completed");
                    SaveXml(journal, manifest);
                    log("完成：更新 " + work.Length + " 個檔案；略過 " + (all.Count - work.Length) + " 個相同檔案。");
                    log("覆蓋前備份：" + snapshot);
                }
                catch (Exception error)
                {
                    log("匯入失敗：" + error.Message);
                    // If the restore itself fails, the manifest is marked RestoreFailed. Recover
                    // then retries it on the next Copy or Rollback.
                    try { Restore(manifest, journal); }
                    catch (Exception restoreError)
                    {
                        journal.SetAttributeValue("status", "RestoreFailed"); SaveXml(journal, manifest);
                        throw new IOException("還原需處理：" + restoreError.Message + "；備份位於 " + snapshot, error);
                    }
                    throw new IOException("匯入失敗；本次已覆蓋的檔案已還原。" + error.Message, error);
                }
            }
        }

        private void Restore(string manifest, XElement journal)
        {
            var snapshot = Path.GetDirectoryName(manifest);
            // Restore works in two passes. The first pass only checks the manifest directories,
            // the backups and the current targets. Nothing is changed unless every check passes.
            var attempted = journal.Element("files").Elements("file").Where(e => (bool)e.Attribute("attempted")).ToArray();
            foreach (var directory in journal.Element("createdDirectories").Elements("directory"))
            {
                // Directory entries in the manifest must fall inside known scopes before anything
                // is deleted.
                if (!AllowedDirectory(directory.Value)) { throw new IOException("備份紀錄包含非預期的目錄。"); }
                Child(destination, directory.Value, false);
            }
            foreach (var entry in attempted)
            {
                var relative = (string)entry.Attribute("path");
                var target = Child(destination, relative, true);
                var existed = (bool)entry.Attribute("existed");
                if (existed)
                {
                    var previous = Child(Path.Combine(snapshot, "previous"), relative, true);
                    if (!File.Exists(previous) || Hash(previous) != (string)entry.Attribute("before")) { throw new IOException("覆蓋前備份校驗失敗：" + relative); }
                }
                if (Directory.Exists(target)) { throw new IOException("還原路徑被資料夾占用：" + relative); }
                if (File.Exists(target))
                {
                    var hash = Hash(target);
                    // A target may match its imported hash, or its previous hash if it existed
                    // before the import. Any other content means something else changed it after
                    // the import, so the restore stops rather than overwrite that change.
                    if (hash != (string)entry.Attribute("after") && (!existed || hash != (string)entry.Attribute("before")))
                    {
                        throw new IOException("檔案在匯入後另有修改，已保留現況：" + relative);
                    }
                }
            }
            // Restoring is saved before the first change, so an interruption from here on is
            // retried by Recover.
            journal.SetAttributeValue("status", "Restoring");
            SaveXml(journal, manifest);
            // Files are undone in the reverse of the order they were applied.
            foreach (var entry in attempted.Reverse())
            {
                var relative = (string)entry.Attribute("path");
                var target = Child(destination, relative, true);
                if ((bool)entry.Attribute("existed"))
                {
                    // Only files that differ from their backup are copied back. This lets a
                    // restore that was cut short run again without redoing the finished files.
                    if (!File.Exists(target) || Hash(target) != (string)entry.Attribute("before"))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        AtomicCopy(Child(Path.Combine(snapshot, "previous"), relative, true), target);
                    }
                    if (Hash(target) != (string)entry.Attribute("before")) { throw new IOException("還原校驗失敗：" + relative); }
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            // Longest paths go first so children are removed before their parents. Only empty
            // folders are deleted, so anything else placed there stays.
            foreach (var directory in journal.Element("createdDirectories").Elements("directory").OrderByDescending(e => e.Value.Length))
            {
                var path = Child(destination, directory.Value, false);
                if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                {
                    Directory.Delete(path);
                }
            }
            journal.SetAttributeValue("status", "RolledBack");
            SaveXml(journal, manifest);
            log("還原完成：" + attempted.Length + " 個檔案回復至覆蓋前狀態。");
        }

        public void Rollback()
        {
            using (Lock())
            {
                // If an interrupted job was undone, Rollback stops there. It does not also undo an
                // earlier completed import.
                if (Recover()) { return; }
                // Journals are newest first, so only the latest Completed import is undone.
                // Rolled-back ones are skipped, so calling Rollback again reaches the one before.
                foreach (var manifest in Journals())
                {
                    var journal = ReadJournal(manifest);
                    if ((string)journal.Attribute("status") == "Completed")
                    {
                        Restore(manifest, journal);
                        return;
                    }
                }
                throw new IOException("目前沒有待還原的成功匯入紀錄。");
            }
        }
    }
}
