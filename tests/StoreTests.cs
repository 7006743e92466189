/*
 * Tests Store, which keeps Tandem's settings in config.json under Store.Folder. The tests cover
 * the rules Add keeps for profile names and folders, renaming and removing, what Save and Load
 * keep, how Load treats a damaged file, and how a first Load adopts profile folders already on
 * disk. Each test starts from an emptied HOME, and most reload the file with Store.Load to see
 * what was written.
 */
using System;
using System.IO;
using Xunit;

namespace Tandem.Tests
{
    public class StoreTests
    {
        public StoreTests() { Home.Clear(); }

        [Fact]
        public void AddKeepsTheNameRuleRefusesADuplicateAndUsesAnExistingFolder()
        {
            Store store = Store.Load();
            // A leading dash, a slash and a length of 32 characters are each refused by the name
            // rule.
            Assert.Throws<ArgumentException>(() => store.Add("-bad"));
            Assert.Throws<ArgumentException>(() => store.Add("a/b"));
            Assert.Throws<ArgumentException>(() => store.Add(new string('a', 32)));

            // Surrounding spaces are trimmed, and the folder is named after the profile under
            // ProfilesRoot.
            Profile work = store.Add("  work ");
            Assert.Equal("work", work.Name);
            Assert.Equal(System.IO.Path.Combine(Store.ProfilesRoot, "work"), work.Dir);
            // Names are compared without regard to case, so "WORK" is a duplicate of "work".
            Assert.Throws<ArgumentException>(() => store.Add("WORK"));

            // Another manager's folder with that name carries on that account.
            string old = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClaudeProfiles", "old");
            Directory.CreateDirectory(old);
            // A folder of the same name under ClaudeProfiles in ApplicationData is taken as the
            // profile's folder instead of a new one.
            Assert.Equal(old, store.Add("old").Dir);
            // The three profiles are the default Claude, work and old, read back from the saved
            // file.
            Assert.Equal(3, Store.Load().Profiles.Count);
        }

        [Fact]
        public void RenameAndRemoveAreSaved()
        {
            Store store = Store.Load();
            Profile work = store.Add("work");
            store.Add("home");
            Assert.Throws<ArgumentException>(() => store.Rename(work, "home"));
            // A change of case alone is accepted, since the only clash is with the profile's own
            // name.
            store.Rename(work, "Work");
            store.Rename(work, "job");
            // The renamed profile keeps its folder, so a new "work" gets a folder of its own.
            Assert.NotEqual(work.Dir, store.Add("work").Dir);
            store.Remove(store.Find("home"));

            Store again = Store.Load();
            // The default comes first, then the others in the order they were added; "home" is
            // gone.
            Assert.Equal(new[] { "Claude", "job", "work" }, again.Profiles.ConvertAll(p => p.Name));
            Assert.Equal(work.Dir, again.Find("JOB").Dir);
        }

        [Fact]
        public void SaveAndLoadKeepColourAndTray()
        {
            Store store = Store.Load();
            Profile work = store.Add("work");
            work.Color = "#2F7DEB";
            store.KeepInTray = true;
            store.Save();

            Store again = Store.Load();
            Assert.True(again.KeepInTray);
            Assert.Equal("#2F7DEB", again.Find("work").Color);
            // The default profile has no colour unless one is set.
            Assert.Null(again.Find("Claude").Color);
            Assert.True(again.Find("Claude").IsDefault);
        }

        [Fact]
        public void LoadDropsADamagedColourAndRefusesAFileThatIsNoObject()
        {
            Directory.CreateDirectory(Store.Folder);
            string file = System.IO.Path.Combine(Store.Folder, "config.json");
            File.WriteAllText(file, "{ \"profiles\": [ { \"name\": \"a\", \"dir\": \"/x/a\", \"color\": \"red\" }, { \"dir\": \"/x/b\" } ] }");
            Store store = Store.Load();
            // Only one profile is left, and it carries no colour. Neither the entry without a name
            // nor the colour "red" gets through.
            Assert.Single(store.Profiles);
            Assert.Null(store.Profiles[0].Color);

            File.WriteAllText(file, "[]");
            // A file whose top level is not an object makes Load throw rather than start empty.
            Assert.Throws<InvalidDataException>(() => Store.Load());
        }

        [Fact]
        public void FirstRunAddsTheProfileFoldersOnDiskAndSaysSo()
        {
            Directory.CreateDirectory(System.IO.Path.Combine(Store.ProfilesRoot, "work"));
            // A folder whose name starts with a dot is not taken as a profile.
            Directory.CreateDirectory(System.IO.Path.Combine(Store.ProfilesRoot, ".hidden"));
            // A folder left under MultiDeskClaude-Profiles in ApplicationData is adopted as well,
            // after the ones under ProfilesRoot.
            Directory.CreateDirectory(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MultiDeskClaude-Profiles", "old"));

            Store store = Store.Load();
            Assert.Equal(new[] { "Claude", "work", "old" }, store.Profiles.ConvertAll(p => p.Name));
            Assert.Equal("Found existing profile folders and added: work, old.", store.Notice);
            // A second Load has nothing new to report, so the notice appears only once.
            Assert.Null(Store.Load().Notice);
        }
    }
}
