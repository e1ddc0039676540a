using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IxvaBex
{
    /// <summary>
    /// The profiles, each a folder under the install folder's "profiles", which the installer
    /// makes. "factory" is the template a new profile starts from; the file "current" there names
    /// the profile the service runs, which it reads at its start.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ProfilesCollection : Notifier
    {
        const string FactoryName = "factory";
        const string CurrentFile = "current";

        public static ProfilesCollection instance { get; private set; }

        readonly string profilesDir;

        ProfilesCollection(string installDir)
        {
            profilesDir = Path.Combine(installDir, "profiles");
            if (Directory.Exists(profilesDir))
                foreach (string folder in Directory.GetDirectories(profilesDir).OrderBy(f => f))
                    Items.Add(new Profile(folder));
            FactorySettingsProfile = Items.FirstOrDefault(p => p.Name == FactoryName) ?? new Profile(Path.Combine(profilesDir, FactoryName));
            string currentPath = Path.Combine(profilesDir, CurrentFile);
            string current = File.Exists(currentPath) ? File.ReadAllText(currentPath).Trim() : null;
            CurrentProfile = Items.FirstOrDefault(p => p.Name == current) ?? FactorySettingsProfile;
            SelectedProfile = CurrentProfile;
        }

        public static void Init(string installDir)
        {
            instance = new ProfilesCollection(installDir);
        }

        public ObservableCollection<Profile> Items { get; } = new ObservableCollection<Profile>();
        public Profile FactorySettingsProfile { get; }
        public Profile CurrentProfile { get; private set; }

        Profile selectedProfile;
        public Profile SelectedProfile
        {
            get { return selectedProfile; }
            set { SetSelectedProfile(value); }
        }

        /// <summary>
        /// A new profile folder holding the template's files; an empty name is made up, and a name
        /// already taken gets a number.
        /// </summary>
        public Profile makeNewUserProfile(Profile template, string profileName)
        {
            string name = string.Concat((profileName ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim(' ', '.');
            if (name.Length == 0)
                name = "Profile";
            string baseName = name, folder;
            for (int i = 1; Directory.Exists(folder = Path.Combine(profilesDir, name)) || File.Exists(folder); name = $"{baseName} {++i}")
            {
            }
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.Exists(template.Folder) ? Directory.GetFiles(template.Folder) : new string[0])
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var profile = new Profile(folder);
            Items.Add(profile);
            return profile;
        }

        /// <summary>
        /// The profile holding this activation code, or null.
        /// </summary>
        public Profile FindProfileWithActivationCode(string activationCode)
        {
            if (string.IsNullOrEmpty(activationCode))
                return null;
            return Items.FirstOrDefault(p => p.ActivationCode == activationCode);
        }

        public void SetSelectedProfile(Profile profile)
        {
            selectedProfile = profile;
            OnPropertyChanged("SelectedProfile");
        }

        /// <summary>
        /// Records the profile the service runs; it takes effect when the service starts again.
        /// </summary>
        public void SetCurrentProfile(Profile profile)
        {
            File.WriteAllText(Path.Combine(profilesDir, CurrentFile), profile.Name);
            CurrentProfile = profile;
            OnPropertyChanged("CurrentProfile");
        }

        /// <summary>
        /// Forgets the current profile's sign-in state.
        /// </summary>
        public void ResetProfile()
        {
            TrayApplicationContext.RunningServiceInfo.ResetProfile();
        }
    }
}
