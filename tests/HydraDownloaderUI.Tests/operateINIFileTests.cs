/*
 * Checks operateINIFile on temporary files: a missing file, section or key reads as empty, names
 * match without regard to case, and a write replaces one value, inserts a new key after the last
 * non-blank line of its section and appends a new section at the end.
 */
using System;
using System.IO;
using HydraDownloaderUI;
using Xunit;

namespace HydraDownloaderUI.Tests
{
    public class operateINIFileTests
    {
        [Fact]
        public void MissingFileSectionOrKeyReadsEmpty()
        {
            String path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            Assert.Equal(String.Empty, new operateINIFile(path).IniReadValue("config", "manuUpdate"));
            operateINIFile ini = new operateINIFile(path);
            ini.IniWriteValue("config", "manuUpdate", "true");
            Assert.Equal("true", ini.IniReadValue("CONFIG", "manuupdate"));
            Assert.Equal(String.Empty, ini.IniReadValue("config", "status"));
            Assert.Equal(String.Empty, ini.IniReadValue("download", "manuUpdate"));
            File.Delete(path);
        }

        [Fact]
        public void WriteReplacesOneValueAndKeepsTheRest()
        {
            String path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            // The blank line after status shows that a new key goes before it, not after it.
            File.WriteAllText(path, "[config]\nmanuUpdate=true\nstatus=100\n\n[download]\nmanuDownloadComplete=true\n");
            operateINIFile ini = new operateINIFile(path);
            ini.IniWriteValue("config", "status", "12");
            ini.IniWriteValue("config", "added", "1");
            ini.IniWriteValue("download", "manuDownloadComplete", "false");
            // A missing section is appended after the last line, with no blank line before it.
            ini.IniWriteValue("new", "key", "value");
            Assert.Equal("[config]\nmanuUpdate=true\nstatus=12\nadded=1\n\n[download]\nmanuDownloadComplete=false\n[new]\nkey=value\n",
                File.ReadAllText(path).Replace("\r\n", "\n"));
            File.Delete(path);
        }
    }
}
