// Stand-in for the colour-management server (Colori): the output profile collection, written
// from its callers in MCat2 (MediaPackRepository, MpackImporter), not from the real product.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixvera.IFace.Colori
{
    /// <summary>An output profile known by name; Path is the file it was parsed from, if any.</summary>
    internal sealed class Profile : IProfile
    {
        internal Profile(string name, string path)
        {
            Name = name;
            Path = path;
        }

        internal string Name { get; }
        internal string Path { get; }
        public string GetName() => Name;
    }

    /// <summary>Output profiles held by <see cref="ColorServer"/>; Add saves the server's data file.</summary>
    internal sealed class OutputProfiles : IProfiles
    {
        readonly ColorServer owner;
        readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>(StringComparer.Ordinal);

        internal OutputProfiles(ColorServer owner)
        {
            this.owner = owner;
        }

        /// <summary>All profiles by name; call under the owner's lock.</summary>
        internal IEnumerable<Profile> All => profiles.Values.OrderBy(p => p.Name, StringComparer.Ordinal);

        /// <summary>Adds without saving (loading and seeding).</summary>
        internal void Put(Profile profile) => profiles[profile.Name] = profile;

        /// <summary>
        /// Succeeds when the file exists and is not empty. The profile is not added.
        /// </summary>
        public bool Parse(string name, string locale, string path, out IProfile profile)
        {
            profile = null;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path)) return false;
            if (!File.Exists(path)) return false;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    if (stream.Length == 0 || stream.ReadByte() < 0) return false;
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            profile = new Profile(name, System.IO.Path.GetFullPath(path));
            return true;
        }

        /// <summary>Adds or replaces the profile of that name.</summary>
        public void Add(IProfile profile)
        {
            string name = profile.GetName();
            lock (owner.Sync)
            {
                Put(new Profile(name, (profile as Profile)?.Path));
                owner.Changed(null);
            }
        }

        public bool Contains(string name)
        {
            if (name == null) return false;
            lock (owner.Sync) return profiles.ContainsKey(name);
        }
    }
}
