/*
 * Keeps the list of account profiles and one setting in config.json under a dot-folder in the
 * user's home folder. Load reads that file leniently, dropping unnamed rows and bad colours and
 * making sure at least one profile exists, or on the first run fills the list from folders already
 * on disk. Add, Rename and Remove change the list in memory and then call Save, which writes the
 * whole file again. Names are unique ignoring case, and Find is the lookup used by both the
 * command line and the checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Tandem
{
    internal class Profile
    {
        // Empty Dir means the normal Claude install
        public string Name;
        public string Dir;

        // Title-bar highlight, as #RRGGBB; null means the standard colour
        public string Color;

        /// <summary>
        /// A profile with no folder stands for the normal install, and ConfigDir is null for it.
        /// </summary>
        public bool IsDefault { get { return string.IsNullOrEmpty(Dir); } }
        public string ConfigDir { get { return IsDefault ? null : Path.Combine(Dir, ".claude"); } }
    }

    // The profile list and settings, kept in config.json
    internal class Store
    {
        /// <summary>
        /// The name is 1 to 31 characters, starts with a letter or digit and then allows letters,
        /// digits, spaces, _ and -, so "Work 2" passes while "-x" and "Büro" fail.
        /// </summary>
        private static readonly Regex NameRule = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 _-]{0,30}$");
        private static readonly Regex ColorRule = new Regex(@"^#[0-9A-Fa-f]{6}$");

        public readonly List<Profile> Profiles = new List<Profile>();
        public bool KeepInTray;

        // Something found while loading, to tell the person about
        public string Notice;

        private static string Roaming
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
        }

        public static string Folder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "." + AppInfo.Name.ToLowerInvariant());
            }
        }

        public static string ProfilesRoot
        {
            get { return Path.Combine(Folder, "profiles"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, "config.json"); }
        }

        public static Store Load()
        {
            Store store = new Store();
            // Only a missing file triggers FirstRun, and FirstRun saves, so the folder scan runs
            // once.
            if (!File.Exists(FilePath))
            {
                store.FirstRun();
                return store;
            }

            JavaScriptSerializer js = new JavaScriptSerializer();
            // The serializer returns a Dictionary for a JSON object and an object[] for an array,
            // so any other top-level value is treated as damage.
            object root = js.DeserializeObject(File.ReadAllText(FilePath, Encoding.UTF8));
            Dictionary<string, object> d = root as Dictionary<string, object>;
            if (d == null)
            {
                throw new InvalidDataException("The settings file is damaged: " + FilePath);
            }

            object value;
            // A missing or non-boolean value leaves KeepInTray false.
            if (d.TryGetValue("keepInTray", out value) && value is bool)
            {
                store.KeepInTray = (bool)value;
            }

            // A string is excluded because it is also IEnumerable and would be walked char by
            // char.
            if (d.TryGetValue("profiles", out value) && value is IEnumerable && !(value is string))
            {
                foreach (object item in (IEnumerable)value)
                {
                    Dictionary<string, object> row = item as Dictionary<string, object>;
                    if (row == null) continue;

                    Profile p = new Profile();
                    p.Name = Text(row, "name");
                    p.Dir = Text(row, "dir");
                    p.Color = Text(row, "color");
                    // An invalid colour is dropped but the profile is kept.
                    if (p.Color != null && !ColorRule.IsMatch(p.Color))
                    {
                        p.Color = null;          // a damaged value is just ignored
                    }
                    // Rows without a name are skipped, and duplicates are not filtered here.
                    if (!string.IsNullOrEmpty(p.Name))
                    {
                        store.Profiles.Add(p);
                    }
                }
            }

            // Always keep at least one profile
            if (store.Profiles.Count == 0)
            {
                // This fallback lives only in memory until the next Save writes it.
                store.Profiles.Add(new Profile { Name = "Claude" });
            }
            return store;
        }

        private static string Text(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v)) return null;
            // A value that is not a string, or is an empty string, both give null, so an empty
            // "dir" loads as the normal install.
            return v as string == "" ? null : v as string;
        }

        // The first run adds the profiles already there. It stays quiet if there are none.
        private void FirstRun()
        {
            // The default profile goes in first, so a found folder named "claude" in any case is
            // skipped by the Find check below.
            Profiles.Add(new Profile { Name = "Claude" });

            List<string> added = new List<string>();
            foreach (string folder in FindExistingFolders())
            {
                string name = Path.GetFileName(folder);
                if (!NameRule.IsMatch(name)) continue;              // a name we could not have made
                if (Find(name) != null) continue;
                Profiles.Add(new Profile { Name = name, Dir = folder });
                added.Add(name);
            }
            if (added.Count > 0)
            {
                Notice = "Found existing profile folder" + (added.Count > 1 ? "s" : "") +
                    " and added: " + string.Join(", ", added.ToArray()) + ".";
            }
            // Saving even when nothing was found creates config.json, so the next Load reads the
            // file instead of scanning again.
            Save();
        }

        // Folders that look like profiles
        public static List<string> FindExistingFolders()
        {
            List<string> found = new List<string>();
            // Paths are compared ignoring case, as Windows paths are.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // This app's own folder
            if (Directory.Exists(ProfilesRoot))
            {
                foreach (string d in Directory.GetDirectories(ProfilesRoot))
                {
                    if (seen.Add(d)) found.Add(d);
                }
            }

            // Folders left by other profile managers
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] roots = {
                Roaming,
                Path.Combine(local, @"Packages\Claude_" + ClaudeApp.PublisherId + @"\LocalCache\Roaming")
            };
            string[] names = { "ClaudeProfiles", "MultiDeskClaude-Profiles" };

            foreach (string parent in names)
            {
                foreach (string root in roots)
                {
                    string parentDir = Path.Combine(root, parent);
                    if (!Directory.Exists(parentDir)) continue;
                    // A parent folder that cannot be read is skipped, and the scan goes on with
                    // the other roots.
                    try
                    {
                        foreach (string d in Directory.GetDirectories(parentDir))
                        {
                            // The recorded path is built under Roaming from the parent name and
                            // folder name, even when the folder was found under the package cache
                            // root, so the same profile found in both roots is listed once.
                            string joined = Path.Combine(Roaming, parent, Path.GetFileName(d));
                            if (seen.Add(joined)) found.Add(joined);
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (IOException) { }
                }
            }
            return found;
        }

        public Profile Find(string name)
        {
            foreach (Profile p in Profiles)
            {
                // The first match wins, so if the file holds two names differing only in case, the
                // later one is never found.
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }

        // Only the name is checked
        private void CheckName(string name, Profile except)
        {
            if (!NameRule.IsMatch(name))
            {
                throw new ArgumentException(
                    "Use letters, numbers, spaces, - or _ for the name (31 characters at most).");
            }
            Profile same = Find(name);
            // Passing the profile itself as except lets a rename keep its own name or change only
            // its case.
            if (same != null && same != except)
            {
                throw new ArgumentException("A profile named '" + name + "' already exists.");
            }
        }

        // A new profile. With an existing folder of that name, it carries on with that account.
        public Profile Add(string name)
        {
            // Trimming first means a name with leading or trailing spaces is checked and stored
            // without them.
            name = (name ?? "").Trim();
            CheckName(name, null);
            // The default folder is under ProfilesRoot and is kept when it already exists, so an
            // earlier account folder of that name that no profile uses is used again.
            string dir = Path.Combine(ProfilesRoot, name);
            // A profile renamed away from this name still uses that folder, so the new profile
            // gets a numbered folder of its own and the two never share one account.
            for (int n = 2; Profiles.Exists(q => !q.IsDefault && string.Equals(q.Dir.TrimEnd('\\'), dir, StringComparison.OrdinalIgnoreCase)); n++)
            {
                // If "Job" was renamed from "Work" and still uses profiles\Work, adding "Work"
                // gives profiles\Work-2, and Work-3 if that is taken too.
                dir = Path.Combine(ProfilesRoot, name + "-" + n);
            }
            if (!Directory.Exists(dir))
            {
                // Another manager's folder, with the account already in it, is used as is
                // unless a profile already points at it.
                foreach (string candidate in FindExistingFolders())
                {
                    // Candidates are matched on the requested name, not on a numbered folder name
                    // from the loop above.
                    if (!string.Equals(Path.GetFileName(candidate), name, StringComparison.OrdinalIgnoreCase))
                        continue;

                    bool taken = false;
                    foreach (Profile p in Profiles)
                    {
                        if (p.IsDefault) continue;
                        // Trailing backslashes are removed from stored folders before comparing,
                        // since candidates come without one.
                        if (string.Equals(p.Dir.TrimEnd('\\'), candidate, StringComparison.OrdinalIgnoreCase))
                            taken = true;
                    }
                    if (taken) continue;

                    dir = candidate;
                    break;
                }
            }

            // Add does not create the folder, and dir may still point to a folder that does not
            // exist yet.
            Profile profile = new Profile { Name = name, Dir = dir };
            Profiles.Add(profile);
            Save();
            return profile;
        }

        public void Rename(Profile p, string newName)
        {
            newName = (newName ?? "").Trim();
            // Only the name changes, and Dir keeps the old folder, which is why Add checks folders
            // already in use.
            CheckName(newName, p);
            p.Name = newName;
            Save();
        }

        // Removes from the list only; the account folder is left alone.
        public void Remove(Profile p)
        {
            // Removing a profile that is not in the list changes nothing but still saves.
            Profiles.Remove(p);
            Save();
        }

        public void Save()
        {
            // The JSON is built by hand, with one profile per line, in the layout that Load reads
            // back.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"keepInTray\": ").Append(KeepInTray ? "true" : "false").Append(",\n");
            sb.Append("  \"profiles\": [\n");
            for (int i = 0; i < Profiles.Count; i++)
            {
                Profile p = Profiles[i];
                sb.Append("    { \"name\": ").Append(Quote(p.Name))
                  .Append(", \"dir\": ").Append(Quote(p.Dir))
                  .Append(", \"color\": ").Append(Quote(p.Color))
                  .Append(" }")
                  .Append(i < Profiles.Count - 1 ? ",\n" : "\n");
            }
            sb.Append("  ]\n}\n");

            Directory.CreateDirectory(Folder);
            string tmp = FilePath + ".tmp";
            // UTF8Encoding(false) writes no byte-order mark, and the text goes to a .tmp file
            // first, so an exception here leaves config.json as it was.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(FilePath)) File.Delete(FilePath);
            // The old file is deleted first because File.Move fails when the target exists.
            File.Move(tmp, FilePath);
        }

        private static string Quote(string s)
        {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
