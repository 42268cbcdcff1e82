/*
 * Checks --ensure-qwapp-registration against a sandboxed Mono registry. Install fakes a per-user
 * Acme install with a launcher, and Ensure runs the program. Each outcome line is compared with
 * the JSON that Outcome builds, and written values are read back through Value. The cases cover a
 * first registration and its rerun, every skip reason, a user's existing choice for .qwapp, and a
 * partial failure.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace OpenWithHelper.Tests
{
    public class RegistrationTests : ProgramRunner
    {
        /// <summary>
        /// Key paths are given lower-cased, as Mono stores them under HOME.
        /// </summary>
        static string UserKey(string dir, string key) => Path.Combine(dir, ".mono/registry/CurrentUser", key);

        static string Value(string dir, string key, string name)
        {
            var file = Path.Combine(UserKey(dir, key), "values.xml");
            // Returns null if the key has no values.xml or no value of that name. The empty name
            // reads the key's default value.
            return !File.Exists(file) ? null : XDocument.Load(file).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault();
        }

        /// <summary>A per-user install of product Acme with its launcher; returns the install root's full path.</summary>
        static string Install(string dir)
        {
            // "C:/Apps/Acme" is not rooted here, so the install lands inside dir. The same string
            // passed by Ensure is expanded to this full path, as the InstallLocation check in the
            // first test shows.
            var root = Path.Combine(dir, "C:/Apps/Acme");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "Launcher.exe"), "");
            Seed(UserKey(dir, "software/acme"), "InstallType", "user", "InstallLocation", root);
            return root;
        }

        static string Ensure(string dir, string product = "Acme", string progId = "Acme.Qwapp", string root = "C:/Apps/Acme") =>
            Run(dir, null, "--ensure-qwapp-registration", product, progId, root).Out;

        static string Outcome(string status, string reason, int writes) =>
            "{\"schemaVersion\":1,\"status\":\"" + status + "\",\"reason\":\"" + reason + "\",\"writes\":" + writes + ",\"errorCode\":null}";

        [Fact]
        public void RegistersMissingValuesThenReportsUnchanged()
        {
            var root = Install(Dir);
            var launcher = root + "/Launcher.exe";

            // Six writes: the default, InstallLocation, icon and open command of acme.qwapp, plus
            // the openwithprogids entry and default of .qwapp.
            Assert.Equal(Outcome("registered", "missing-values-only", 6), Ensure(Dir));
            Assert.Equal("QWAPP Application Package", Value(Dir, "software/classes/acme.qwapp", ""));
            Assert.Equal(root, Value(Dir, "software/classes/acme.qwapp", "InstallLocation"));
            Assert.Equal("\"" + launcher + "\",0", Value(Dir, "software/classes/acme.qwapp/defaulticon", ""));
            Assert.Equal("\"" + launcher + "\" --install-qwapp \"%1\"", Value(Dir, "software/classes/acme.qwapp/shell/open/command", ""));
            Assert.Equal("", Value(Dir, "software/classes/.qwapp/openwithprogids", "Acme.Qwapp"));
            Assert.Equal("Acme.Qwapp", Value(Dir, "software/classes/.qwapp", ""));

            // A rerun finds every value present and writes nothing.
            Assert.Equal(Outcome("unchanged", "missing-values-only", 0), Ensure(Dir));
        }

        [Fact]
        public void SkipsWithItsReason()
        {
            // Each case uses its own folder as HOME, so one case's seeds cannot affect another.
            string Case(string name)
            {
                var dir = Path.Combine(Dir, name);
                Install(dir);
                return dir;
            }

            var valid = Case("invalid-input");
            // A product with a space, a progId other than Acme.Qwapp, a root without a drive
            // prefix and a root with a quote are all rejected before any write.
            foreach (var output in new[]
            {
                Ensure(valid, product: "Ac me"),
                Ensure(valid, progId: "Acme.Other"),
                Ensure(valid, root: "Apps/Acme"),
                Ensure(valid, root: "C:/Apps/\"Acme"),
            })
                Assert.Equal(Outcome("skipped", "invalid-input", 0), output);

            var noLauncher = Case("launcher-missing");
            File.Delete(Path.Combine(noLauncher, "C:/Apps/Acme/Launcher.exe"));
            Assert.Equal(Outcome("skipped", "launcher-missing", 0), Ensure(noLauncher));

            var machineInstall = Case("not-user-install");
            // Overwrites the values Install wrote but keeps the launcher, so only the named check
            // fails.
            Seed(UserKey(machineInstall, "software/acme"), "InstallType", "machine", "InstallLocation", Path.Combine(machineInstall, "C:/Apps/Acme"));
            Assert.Equal(Outcome("skipped", "not-user-install", 0), Ensure(machineInstall));

            var otherInstall = Case("install-mismatch");
            Seed(UserKey(otherInstall, "software/acme"), "InstallType", "user", "InstallLocation", Path.Combine(otherInstall, "C:/Apps/Other"));
            Assert.Equal(Outcome("skipped", "install-mismatch", 0), Ensure(otherInstall));

            var otherOwner = Case("registration-owner-mismatch");
            // An existing acme.qwapp key whose InstallLocation names another folder blocks
            // registration.
            Seed(UserKey(otherOwner, "software/classes/acme.qwapp"), "InstallLocation", Path.Combine(otherOwner, "C:/Apps/Other"));
            Assert.Equal(Outcome("skipped", "registration-owner-mismatch", 0), Ensure(otherOwner));

            var machineWide = Case("existing-machine-registration");
            // An empty key folder under MONO_REGISTRY_PATH counts as an existing machine-wide
            // registration.
            Directory.CreateDirectory(Path.Combine(machineWide, "machine/ClassesRoot/acme.qwapp"));
            Assert.Equal(Outcome("skipped", "existing-machine-registration", 0), Ensure(machineWide));
        }

        [Fact]
        public void LeavesTheExtensionDefaultToTheUsersChoice()
        {
            Install(Dir);
            // With a userchoice key for .qwapp, the openwithprogids entry is still added, but the
            // extension's default stays unset: one write fewer.
            Directory.CreateDirectory(UserKey(Dir, "software/microsoft/windows/currentversion/explorer/fileexts/.qwapp/userchoice"));

            Assert.Equal(Outcome("registered", "missing-values-only", 5), Ensure(Dir));
            Assert.Equal("", Value(Dir, "software/classes/.qwapp/openwithprogids", "Acme.Qwapp"));
            Assert.Null(Value(Dir, "software/classes/.qwapp", ""));
        }

        [Fact]
        public void ReportsTheWritesThatLandedWhenTheRegistryFails()
        {
            Install(Dir);
            Directory.CreateDirectory(UserKey(Dir, "software/classes"));
            // A plain file where the .qwapp key folder belongs makes that key fail. The four
            // acme.qwapp values land first, and the error code is eight hex digits.
            File.WriteAllText(UserKey(Dir, "software/classes/.qwapp"), "");

            Assert.Matches("^\\{\"schemaVersion\":1,\"status\":\"failed\",\"reason\":\"registry-error\",\"writes\":4,\"errorCode\":\"0x[0-9A-F]{8}\"\\}$", Ensure(Dir));
        }
    }
}
