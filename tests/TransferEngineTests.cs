using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ProfileBackupTool.Tests
{
    public sealed class TransferEngineTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "pbt-" + Guid.NewGuid().ToString("N"));
        private readonly string source;
        private readonly string destination;
        private readonly List<string> log = new List<string>();

        public TransferEngineTests()
        {
            source = Path.Combine(root, "source");
            destination = Path.Combine(root, "destination");
            Write(destination, "config.json", "old");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private static void Write(string folder, string relative, string text)
        {
            var path = Path.Combine(folder, relative.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string Read(string folder, string relative)
        {
            return File.ReadAllText(Path.Combine(folder, relative.Replace('\\', Path.DirectorySeparatorChar)));
        }

        // Every folder and file of the destination outside the state folder, with file contents.
        private string[] Tree()
        {
            return Directory.GetFileSystemEntries(destination, "*", SearchOption.AllDirectories)
                .Select(p => p.Substring(destination.Length + 1))
                .Where(p => !p.StartsWith(TransferEngine.StateName, StringComparison.Ordinal))
                .Select(p => File.Exists(Path.Combine(destination, p)) ? p + "=" + Read(destination, p) : p)
                .OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        private TransferEngine Engine()
        {
            return new TransferEngine(destination, log.Add);
        }

        [Fact]
        public void CopyImportsInScopeFilesAndSkipsIdenticalOnes()
        {
            Write(source, "config.json", "new");
            Write(source, "config\\a.ini", "ini");
            Write(source, "config\\a.exe", "exe");
            Write(source, "profiles\\sub\\p.json", "profile");
            Write(source, "template\\nametag\\n.png", "nametag");
            Write(source, "other\\o.json", "other");

            Engine().Copy(source);

            Assert.Equal(new[] { "config", "config.json=new", "config/a.ini=ini", "profiles", "profiles/sub", "profiles/sub/p.json=profile",
                "templates", "templates/nametag", "templates/nametag/n.png=nametag" }, Tree().Select(p => p.Replace('\\', '/')));
            Assert.Single(Manifests());

            log.Clear();
            Engine().Copy(source);
            Assert.Contains("完成：全部 4 個檔案已一致，無需覆蓋。", log);
            Assert.Single(Manifests());
        }

        [Fact]
        public void CopyRefusesWithoutChangingTheDestination()
        {
            Write(source, "config.json", "new");
            Write(source, "other\\readme.md", "text");
            Write(destination, "inner\\config.json", "inner");
            var before = Tree();
            var refusals = new Dictionary<string, string>
            {
                { destination, "來源與目標需為不同且互不包含的資料夾。" },
                { Path.Combine(destination, "inner"), "來源與目標需為不同且互不包含的資料夾。" },
                { Path.Combine(root, "missing"), "來源資料夾不存在，請重新選擇。" },
                { Path.Combine(source, "other"), "來源未找到指定項目的檔案，尚未覆蓋任何資料。" },
            };
            foreach (var refusal in refusals)
            {
                Assert.Equal(refusal.Value, Assert.Throws<IOException>(() => Engine().Copy(refusal.Key)).Message);
            }
            using (new FileStream(Path.Combine(destination, TransferEngine.StateName, "transfer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal("這個資料夾已有另一個備份／還原工作正在執行。", Assert.Throws<IOException>(() => Engine().Copy(source)).Message);
            }
            Assert.Equal(before, Tree());
        }

        private string[] Manifests()
        {
            return Directory.GetFiles(Path.Combine(destination, TransferEngine.StateName, "snapshots"), "manifest.xml", SearchOption.AllDirectories);
        }

        private void ImportNewFiles()
        {
            Write(source, "config.json", "new");
            Write(source, "templates\\medal\\m.png", "medal");
            Write(source, "profiles\\sub\\b.json", "profile");
            Engine().Copy(source);
        }

        [Fact]
        public void RollbackUndoesOneImportAtATime()
        {
            var before = Tree();
            ImportNewFiles();
            Engine().Rollback();
            Assert.Equal(before, Tree());

            Engine().Copy(source);
            var first = Tree();
            Write(source, "config.json", "newer");
            Engine().Copy(source);
            Engine().Rollback();
            Assert.Equal(first, Tree());
            Engine().Rollback();
            Assert.Equal(before, Tree());
            Assert.Equal("目前沒有待還原的成功匯入紀錄。", Assert.Throws<IOException>(() => Engine().Rollback()).Message);
        }

        [Fact]
        public void CopyFirstUndoesAnInterruptedImport()
        {
            ImportNewFiles();
            var manifest = Manifests().Single();
            var journal = XElement.Load(manifest);
            journal.SetAttributeValue("status", "Applying");
            journal.Save(manifest);
            Write(source, "config.json", "newer");
            log.Clear();

            Engine().Copy(source);

            Assert.InRange(log.IndexOf("發現上次中斷的工作，先還原。"), 0, log.FindIndex(line => line.StartsWith("來源：", StringComparison.Ordinal)));
            Assert.Equal("RolledBack", (string)XElement.Load(manifest).Attribute("status"));
            Assert.Equal(2, Manifests().Length);
            Assert.Equal("newer", Read(destination, "config.json"));
        }

        [Fact]
        public void RollbackRefusesWhatItCannotRestoreSafely()
        {
            ImportNewFiles();
            Write(destination, "profiles\\sub\\b.json", "edited");
            var edited = Tree();
            Assert.StartsWith("檔案在匯入後另有修改，已保留現況：profiles", Assert.Throws<IOException>(() => Engine().Rollback()).Message);
            Assert.Equal(edited, Tree());

            var copy = Path.Combine(root, "copy");
            foreach (var file in Directory.GetFiles(destination, "*", SearchOption.AllDirectories))
            {
                var target = copy + file.Substring(destination.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Assert.Equal("備份紀錄屬於另一個目標資料夾，請將工具放回原資料夾還原。",
                Assert.Throws<IOException>(() => new TransferEngine(copy, log.Add).Rollback()).Message);
        }
    }
}
