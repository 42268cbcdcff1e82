using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OpenWithHelper.Tests
{
    public class ListingTests : ProgramRunner
    {
        /// <summary>Writes an association table for the shell stand-in, one handler a line.</summary>
        string Table(params string[] lines)
        {
            // A fresh GUID name lets one test write several tables into the same folder.
            var path = Path.Combine(Dir, Guid.NewGuid() + ".txt");
            File.WriteAllText(path, string.Join("\n", lines) + "\n");
            return path;
        }

        JObject List(string table, params string[] args)
        {
            // Fails the test unless the exit code is 0; stderr is dropped.
            var (code, output, _) = Run(Dir, table, args);
            Assert.Equal(0, code);
            return JObject.Parse(output);
        }

        string At(string name) => Path.Combine(Dir, name);

        [Fact]
        public void ListsTheHandlersWithTheFirstRecommendedAsDefault()
        {
            var icon = At("icon.png");
            using (var picture = new Bitmap(48, 48))
            {
                using (var g = Graphics.FromImage(picture)) g.Clear(Color.Red);
                picture.Save(icon, ImageFormat.Png);
            }
            // Only three rows reach the output. .TXT matches the extension regardless of case,
            // ALPHA.EXE repeats alpha.exe and loses to the earlier row, and .doc is left out. The
            // bare "txt" argument works without a dot.
            var result = List(Table(
                $".txt\t{At("bêta.exe")}\tBêta\t{icon},0\t",
                $".TXT\t{At("alpha.exe")}\talpha\t\t",
                $".txt\t{At("gamma.exe")}\tGamma\t\trecommended",
                $".txt\t{At("ALPHA.EXE")}\tDuplicate\t\trecommended",
                $".doc\t{At("writer.exe")}\tWriter\t\trecommended default"), "txt");

            // Gamma is the first row flagged recommended, so it becomes the default and leads the
            // list. Lower-case alpha still sorts before Bêta.
            Assert.Equal(At("gamma.exe"), (string)result["defaultAppIdentifier"]);
            var apps = result["apps"];
            Assert.Equal(new[] { "Gamma", "alpha", "Bêta" }, apps.Select(a => (string)a["name"]));
            Assert.Equal(new[] { At("gamma.exe"), At("alpha.exe"), At("bêta.exe") }, apps.Select(a => (string)a["path"]));
            Assert.Equal(apps.Select(a => (string)a["path"]), apps.Select(a => (string)a["identifier"]));
            Assert.Null((string)apps[1]["icon"]);
            // The 48-pixel PNG named with icon index 0 comes back base64-encoded at 32 by 32.
            using (var png = new Bitmap(new MemoryStream(Convert.FromBase64String((string)apps[2]["icon"]))))
                Assert.Equal(new Size(32, 32), png.Size);
        }

        [Fact]
        public void NamesPathsAndEscapesEachHandler()
        {
            var result = List(Table(
                $".txt\t\tNo executable\t\trecommended",
                $".txt\t{At("unnamed.exe")}\t\t\t",
                $".txt\trel/tool.exe\tRelative\t\t",
                $".txt\t{At("quoted.exe")}\tSay \"hi\" \\ there\t\t"), ".txt");

            // The only recommended row has no executable and is dropped, so no default remains.
            Assert.Equal(JValue.CreateNull(), result["defaultAppIdentifier"]);
            // The unnamed row is named after its file without the extension. rel/tool.exe resolves
            // against the working folder, and the rows sort by name.
            Assert.Equal(new[] { At("rel/tool.exe"), At("quoted.exe"), At("unnamed.exe") }, result["apps"].Select(a => (string)a["path"]));
            Assert.Equal(new[] { "Relative", "Say \"hi\" \\ there", "unnamed" }, result["apps"].Select(a => (string)a["name"]));
        }

        [Fact]
        public void VerifiedDefaultComesOnlyFromTheAssociationQuery()
        {
            var result = List(Table(
                $".txt\t{At("first.exe")}\tFirst\t\trecommended",
                $".txt\t{At("chosen.exe")}\tChosen\t\tdefault"), "txt", "--verified-default");
            // With --verified-default, the row flagged default wins over the earlier recommended
            // row and moves to the front.
            Assert.Equal(At("chosen.exe"), (string)result["defaultAppIdentifier"]);
            Assert.True((bool)result["verifiedDefault"]);
            Assert.Equal(new[] { "Chosen", "First" }, result["apps"].Select(a => (string)a["name"]));

            result = List(Table(
                $".txt\t{At("first.exe")}\tFirst\t\trecommended",
                $".txt\t\tUnlisted\t\tdefault"), "txt", "--verified-default");
            // A default row without an executable gives null instead of falling back to First.
            Assert.Equal(JValue.CreateNull(), result["defaultAppIdentifier"]);
        }

        [Fact]
        public void ReportsAFailedEnumerationAndListsNothing()
        {
            var (code, output, error) = Run(Dir, At("missing.txt"), "txt");

            Assert.Equal(0, code);
            Assert.Equal("{\"defaultAppIdentifier\":null,\"apps\":[]}", output);
            Assert.Contains("SHAssocEnumHandlers failed with HRESULT: 0x80070002 for extension: .txt", error);
        }

        [Fact]
        public void PrintsUsageWithoutArguments()
        {
            var (code, output, error) = Run(Dir, null);

            Assert.Equal(1, code);
            Assert.Equal("", output);
            Assert.StartsWith("Usage: open-with-helper.exe <file-extension>", error.TrimStart('\uFEFF'));
        }
    }
}
