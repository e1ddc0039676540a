using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace IxvaBex.Tests
{
    /// <summary>The setup tool's jobs, run through URLHelper.exe's own entry point.</summary>
    public class URLHelperProgramTests : TempFolder
    {
        /// <summary>
        /// Calls the tool's Main through reflection. Rethrowing the inner exception lets a test see
        /// the tool's own exception type rather than TargetInvocationException.
        /// </summary>
        internal static int Run(params string[] args)
        {
            var entry = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "URLHelper.exe")).EntryPoint;
            try
            {
                return (int)entry.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void SaveMapWritesTheAddressWithItsPort()
        {
            // Host and port given apart are joined into one https address.
            Assert.Equal(0, Run("SAVEMAP", dir, "conductor.example", "9000"));
            Assert.Equal(new[] { "map_uri=https://conductor.example:9000" }, File.ReadAllLines(FilePath("mapconfig.static")));

            // An emptied file is written with the same single line again.
            File.WriteAllText(FilePath("mapconfig.static"), "");
            Assert.Equal(0, Run("SAVEMAP", dir, "conductor.example", "9000"));
            Assert.Equal(new[] { "map_uri=https://conductor.example:9000" }, File.ReadAllLines(FilePath("mapconfig.static")));
        }

        [Fact]
        public void SaveMapDeletesCachesOnlyWhenTheListChanges()
        {
            string[] caches = { "m2_cache", "mapconfig.cached", "map.state", "peers" };
            Run("SAVEMAP", dir, "a.example:8096,b.example:443");
            foreach (var c in caches) File.WriteAllText(FilePath(c), "x");

            // The same list again leaves every cache file in place.
            Run("SAVEMAP", dir, "a.example:8096,b.example:443");
            Assert.All(caches, c => Assert.True(File.Exists(FilePath(c))));

            // A changed list removes all four caches.
            Run("SAVEMAP", dir, "a.example:8096");
            Assert.All(caches, c => Assert.False(File.Exists(FilePath(c))));
            Assert.Equal(new[] { "map_uri=https://a.example:8096" }, File.ReadAllLines(FilePath("mapconfig.static")));
        }

        [Fact]
        public void SaveMapListSkipsABadEntryAndIgnoresThePortArgument()
        {
            // The comma form takes its ports from the list, so 7000 is not used. "notaport" drops
            // that entry, "c.example" gets 8096, and the numbering counts only kept entries, so c
            // becomes map_uri_2.
            Run("SAVEMAP", dir, "a.example:1000,b.example:notaport,c.example", "7000");
            Assert.Equal(new[] { "map_uri=https://a.example:1000", "map_uri_2=https://c.example:8096" },
                File.ReadAllLines(FilePath("mapconfig.static")));
        }

        [Fact]
        public void LoadACodeWritesTheCodeOrNothing()
        {
            File.WriteAllLines(FilePath("ebox.conf"), new[] { "# conf", "activation_code=ABC-123" });
            Assert.Equal(0, Run("LOAD_ACODE", FilePath("ebox.conf"), FilePath("out")));
            Assert.Equal("ABC-123", File.ReadAllText(FilePath("out")));

            // A missing conf still exits 0, with an empty output file.
            Assert.Equal(0, Run("LOAD_ACODE", FilePath("missing.conf"), FilePath("out")));
            Assert.Equal("", File.ReadAllText(FilePath("out")));
        }

        [Fact]
        public void SaveACodeAppendsALine()
        {
            File.WriteAllLines(FilePath("ebox.conf"), new[] { "other=1" });
            Assert.Equal(0, Run("SAVE_ACODE", FilePath("ebox.conf"), "NEW"));
            Assert.Equal(new[] { "other=1", "activation_code=NEW" }, File.ReadAllLines(FilePath("ebox.conf")));
        }

        [Fact]
        public void SaveACodeReplacesTheCodeAndKeepsComments()
        {
            // The commented line and the blank line stay; only the live key changes.
            File.WriteAllLines(FilePath("ebox.conf"), new[] { "# activation_code=COMMENTED", "activation_code=OLD", "", "other=1" });
            Run("SAVE_ACODE", FilePath("ebox.conf"), "NEW");
            Assert.Equal(new[] { "# activation_code=COMMENTED", "activation_code=NEW", "", "other=1" }, File.ReadAllLines(FilePath("ebox.conf")));
        }

        [Fact]
        public void SaveACodeRefusesALineBreak()
        {
            File.WriteAllLines(FilePath("ebox.conf"), new[] { "activation_code=OLD" });
            // A line break would add a second key to the file, so the value is refused and the
            // file stays as it was.
            Assert.Throws<ArgumentException>(() => Run("SAVE_ACODE", FilePath("ebox.conf"), "NEW\nmap_uri=evil"));
            Assert.Equal(new[] { "activation_code=OLD" }, File.ReadAllLines(FilePath("ebox.conf")));
        }

        [Fact]
        public void UnknownCommandOrWrongArgumentCountPrintsUsage()
        {
            // Exit code 99 for an unknown command, a wrong argument count, or none at all.
            Assert.Equal(99, Run("FROB"));
            Assert.Equal(99, Run("LOAD_ACODE", FilePath("ebox.conf")));
            Assert.Equal(99, Run());
        }
    }
}
