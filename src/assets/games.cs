/*
 * Declares the data contracts for the JSON game list, release and mod list, plus the view models
 * the launcher binds to. Game derives its lock, access and fullness flags from its raw members and
 * builds display and screen-reader text from them. CheckItem turns a three-state result into a
 * mark and a brush. ModItem wraps a RequiredMod and raises change notifications for the visibility
 * properties that depend on its installed and busy state.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;

namespace EnderalCoopLauncher
{
    //  A hosted game as the game list reports it.
    [DataContract]
    public class Game
    {
        [DataMember] public string hostId  { get; set; }
        [DataMember] public string name    { get; set; }
        [DataMember] public string hostName { get; set; }
        [DataMember] public string access  { get; set; }   //  friends | password, else open
        [DataMember] public int    players { get; set; }
        [DataMember] public int    max     { get; set; }
        [DataMember] public string version { get; set; }
        [DataMember] public bool   solo    { get; set; }
        [DataMember] public string state   { get; set; }
        [DataMember] public List<string> waiting { get; set; }

        //  A game counts as not started while in the lobby or starting.
        public bool NotStarted { get { return state == "lobby" || state == "starting"; } }
        public bool Locked { get { return access == "password"; } }
        public bool FriendsOnly { get { return access == "friends"; } }
        /// <summary>
        /// A game with max 0 always counts as full; 4 players of 4 also counts as full.
        /// </summary>
        public bool Full { get { return players >= max; } }

        public string Count
        {
            // A password game with 2 of 4 players shows "🔒  2/4".
            get { return (Locked ? "🔒  " : "") + players + "/" + max; }
        }

        public string Detail
        {
            // An open solo game hosted by "H" that is full reads "by H  ·  Solo Protagonist  ·
            // full". An empty hostName shows as "someone".
            get { return "by " + (string.IsNullOrEmpty(hostName) ? "someone" : hostName) +
                         (FriendsOnly ? "  ·  friends only" : "") +
                         (solo ? "  ·  Solo Protagonist" : "") +
                         (Full ? "  ·  full" : ""); }
        }

        public string Spoken
        {
            get
            {
                // Unlike Detail, this does not replace an empty hostName, and the string is built
                // from raw members each time it is read.
                return name + ", hosted by " + hostName + ", " + players + " of " + max +
                       " players" + (Locked ? ", password" : "") +
                       (FriendsOnly ? ", friends only" : "") +
                       (solo ? ", Solo Protagonist" : "") + (Full ? ", full" : "");
            }
        }
    }

    [DataContract]
    public class GameList
    {
        [DataMember] public List<Game> games { get; set; }
    }

    [DataContract]
    public class Release
    {
        [DataMember] public string version { get; set; }
        [DataMember] public string file    { get; set; }
        [DataMember] public string sha256  { get; set; }
        [DataMember] public long   size    { get; set; }
        /// <summary>
        /// A nested Release with the same members, describing a second download that belongs to
        /// this release.
        /// </summary>
        [DataMember] public Release mods   { get; set; }
    }

    //  One path mapping of a mod's installation.
    [DataContract]
    public class InstallRule
    {
        [DataMember] public string from { get; set; }
        [DataMember] public string to   { get; set; }
    }

    [DataContract]
    public class RequiredMod
    {
        [DataMember] public string id     { get; set; }
        [DataMember] public string name   { get; set; }
        /// <summary>
        /// ModItem offers the Nexus button only when this equals "nexus".
        /// </summary>
        [DataMember] public string source { get; set; }
        [DataMember] public string page   { get; set; }
        [DataMember] public List<string> match  { get; set; }
        [DataMember] public List<string> detect { get; set; }
        [DataMember] public List<InstallRule> install { get; set; }
        [DataMember] public List<string> plugins { get; set; }
        [DataMember] public bool          optional { get; set; }
        [DataMember] public List<string>  skip { get; set; }
        [DataMember] public List<CleanRule> clean { get; set; }
        [DataMember] public List<string> extraPlugins { get; set; }
    }

    //  A file to clean and the groups to drop from it.
    [DataContract]
    public class CleanRule
    {
        [DataMember] public string file { get; set; }
        [DataMember] public List<string> dropGroups { get; set; }
    }

    [DataContract]
    public class ModList
    {
        [DataMember] public List<RequiredMod> mods { get; set; }
    }

    public class CheckItem
    {
        public string Name { get; set; }
        public string Detail { get; set; }
        public bool?  Ok { get; set; }

        /// <summary>
        /// Ok set to null, for not yet checked, shows no mark.
        /// </summary>
        public string Mark { get { return Ok == true ? "✓" : (Ok == false ? "✕" : ""); } }

        public Visibility DetailVisibility
        {
            get { return string.IsNullOrEmpty(Detail) ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Brush MarkBrush
        {
            // Ok true uses the application's "Ember" resource; false and null both get a newly
            // created fixed-colour brush on each read.
            get { return Ok == true ? (Brush)Application.Current.Resources["Ember"] :
                       new SolidColorBrush(
                           Color.FromRgb(0xE0, 0x6A, 0x5A)); }
        }
    }

    public class ModItem : INotifyPropertyChanged
    {
        public RequiredMod Mod;
        private string _status;
        private bool   _installed;
        private bool   _busy;

        public string Name { get { return Mod.name; } }
        public string Status { get { return _status; } set { _status = value; Changed("Status"); } }
        /// <summary>
        /// Installed raises no change for itself, only for the two visibilities computed from it.
        /// </summary>
        public bool   Installed { get { return _installed; } set { _installed = value; Changed("TickVisibility"); Changed("GetVisibility"); } }
        public bool   Busy { get { return _busy; } set { _busy = value; Changed("GetVisibility"); } }

        public Visibility TickVisibility { get { return _installed ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility GetVisibility
        {
            // The button shows only for a Nexus mod that is neither installed nor busy; setting
            // either flag hides it.
            get { return !_installed && !_busy && Mod.source == "nexus" ?
                       Visibility.Visible : Visibility.Collapsed; }
        }
        public string GetLabel { get { return "Get " + Mod.name + " on Nexus"; } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed(string a_name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(a_name)); }
    }
}
