/*
 * Builds the launcher's list of character cards from the game's save files. Load asks SaveDirs for
 * the save folders, which honour an sLocalSavePath setting in Enderal.ini, and uses IdOf to keep
 * the newest .ess file for each character id. It then reads each save's header and screenshot with
 * Read and merges in the JSON sidecar stored under the state directory's "characters" folder. Race
 * and Ago turn raw values into display text. CharacterCard is the bound view model, and MainMenu
 * supplies the extra card that has no save behind it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EnderalCoopLauncher
{
    //  The character's sidecar, kept in the launcher's state directory next
    //  to the save games; host* and with record who the character played with.
    [DataContract]
    public class CharacterInfo
    {
        [DataMember] public string id       { get; set; }
        [DataMember] public string name     { get; set; }
        [DataMember] public int    level    { get; set; }
        [DataMember] public string race     { get; set; }
        [DataMember] public string build    { get; set; }
        [DataMember] public string location { get; set; }
        [DataMember] public string host     { get; set; }
        [DataMember] public string hostId   { get; set; }
        [DataMember] public List<string> with { get; set; }
        /// <summary>
        /// Unix seconds; Load lets the sidecar's level and location override the save header only
        /// when this time is later than the save file's last write.
        /// </summary>
        [DataMember] public long   time     { get; set; }
    }

    /// <summary>
    /// Only HostOnline raises PropertyChanged; every other value is set once by Load or MainMenu,
    /// so changing one later does not refresh bindings.
    /// </summary>
    public class CharacterCard : System.ComponentModel.INotifyPropertyChanged
    {
        public string Id;
        public string Save;      //  save file name without extension
        public string Host;
        public string HostId;
        public bool   IsNew;
        public bool   SkipIntro;
        private bool  _hostOnline;
        public DateTime Played;

        public string Name { get; set; }
        public string Level { get; set; }
        public string Build { get; set; }
        public string Where { get; set; }
        public ImageSource Picture { get; set; }

        public bool HostOnline
        {
            get { return _hostOnline; }
            // Joined and Spoken both read HostOnline, so both are announced; they are raised even
            // when the value does not change.
            set { _hostOnline = value; Changed("Joined"); Changed("Spoken"); }
        }

        public string Joined
        {
            get
            {
                if (string.IsNullOrEmpty(Host))
                    return "";

                // For example, Host "H" with HostOnline true gives "Last host: H  ·  hosting now".
                return "Last host: " + Host + (HostOnline ? "  ·  hosting now" : "");
            }
        }

        public Visibility PictureVisibility
        {
            get { return Picture != null ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility JoinedVisibility
        {
            get { return string.IsNullOrEmpty(Host) ? Visibility.Collapsed : Visibility.Visible; }
        }

        //  Where a new game begins, by identifier only.
        public string Start = "beach";

        public string Spoken
        {
            get
            {
                // The checks run in order: a new character first, then a card with a save, and
                // otherwise the MainMenu card, whose Save is null.
                if (IsNew)
                    return "New character " + Name + ", " + Build;

                if (Save != null)
                    return Name + ", " + Level + ", " + Build + ", " + Where +
                           (Joined.Length > 0 ? ", " + Joined : "");

                return "Start at the main menu";
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void Changed(string a_name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(a_name));
        }
    }

    public static class Characters
    {
        //  The Skyrim and Enderal save directories are merged and the newest
        //  save per character wins.  The folder name is an engine setting
        //  (sLocalSavePath), read from Enderal.ini when present.
        private static IEnumerable<string> SaveDirs()
        {
            string documents = Path.Combine(Environment.GetFolderPath(
                                            Environment.SpecialFolder.Personal), "My Games");
            // This default folder name stays in use when the ini is missing, lacks the key or
            // cannot be read.
            string local = "EnderalSaves";

            try
            {
                string ini = Path.Combine(documents, "Enderal Special Edition", "Enderal.ini");
                if (File.Exists(ini))
                {
                    // The first line starting with the key is used, ignoring case and leading
                    // spaces; splitting at the first '=' only keeps any later '=' in the value.
                    // "sLocalSavePath=MySaves\" gives "MySaves". A line with no '=' yields null,
                    // and the default stays.
                    string value = File.ReadAllLines(ini)
                        .FirstOrDefault(l => l.TrimStart().StartsWith(
                            "sLocalSavePath", StringComparison.OrdinalIgnoreCase))
                        ?.Split(new[] { '=' }, 2).ElementAtOrDefault(1)?.Trim().TrimEnd('\\', '/');

                    if (!string.IsNullOrEmpty(value))
                        local = value;
                }
            }
            catch (Exception) { }

            // When local is "Saves", the last two paths are equal, and Distinct drops the repeat.
            // Existence is checked lazily as Load enumerates, and the Skyrim folder is always
            // yielded first.
            foreach (string path in new[] {
                         Path.Combine(documents, "Skyrim Special Edition", local),
                         Path.Combine(documents, "Enderal Special Edition", local),
                         Path.Combine(documents, "Enderal Special Edition", "Saves") }.Distinct(
                StringComparer.OrdinalIgnoreCase))
            {
                if (Directory.Exists(path))
                    yield return path;
            }
        }

        /// <summary>
        /// "Save3_0A1B2C3D_1_X.ess" gives "0A1B2C3D". Fewer than three '_' parts, or a second part
        /// that is not 8 hex digits, gives null, and Load skips that file.
        /// </summary>
        private static string IdOf(string a_file)
        {
            string[] parts = Path.GetFileNameWithoutExtension(a_file).Split('_');
            if (parts.Length <= 2 || parts[1].Length != 8 || !parts[1].All(Uri.IsHexDigit))
                return null;
            return parts[1].ToUpperInvariant();
        }

        private class Header
        {
            public string Name, Location, Race;
            public int Level;
            public BitmapSource Shot;
        }

        //  Only the fixed header is read and, when asked for, the screenshot
        //  that follows it; the rest of the save is never touched.
        private static Header Read(string a_file, bool a_picture)
        {
            using (FileStream f = File.OpenRead(a_file))
            using (BinaryReader r = new BinaryReader(f, Encoding.GetEncoding(1252)))
            {
                // Strings are a uint16 byte count followed by that many bytes, decoded as
                // Windows-1252.
                string ReadString() { return Encoding.GetEncoding(1252).GetString(r.ReadBytes(r.ReadUInt16())); }

                // A file that does not start with this text is not a save; null makes Load skip
                // it.
                if (Encoding.ASCII.GetString(r.ReadBytes(13)) != "TESV_SAVEGAME")
                    return null;

                r.ReadUInt32();                 //  header size
                uint version = r.ReadUInt32();
                r.ReadUInt32();                 //  save number

                // The stream is read strictly in sequence, so these reads and the skipped ones
                // below must stay in this exact order.
                Header h = new Header { Name = ReadString(), Level = (int)r.ReadUInt32(), Location = ReadString() };
                ReadString();                   //  playtime
                h.Race = ReadString();
                r.ReadUInt16();                 //  player sex
                r.ReadSingle(); r.ReadSingle(); //  experience, next level
                r.ReadUInt64();                 //  save time

                // A stored uint above int.MaxValue turns negative in this cast and is then
                // rejected by the size check below.
                int width = (int)r.ReadUInt32();
                int height = (int)r.ReadUInt32();
                if (version >= 12)
                    r.ReadUInt16();             //  extra field of newer versions

                // Without a picture, Shot stays null, so the card's PictureVisibility is
                // Collapsed. The 2048 cap limits the pixel buffer to at most 2048 × 2048 × 4
                // bytes.
                if (!a_picture || width <= 0 || height <= 0 || width > 2048 || height > 2048)
                    return h;

                // Version 11 or later stores 4 bytes per pixel; earlier versions store 3.
                int bpp = version >= 11 ? 4 : 3;
                byte[] data = r.ReadBytes(width * height * bpp);
                // A truncated file yields the header without a screenshot instead of failing.
                if (data.Length != width * height * bpp)
                    return h;

                //  Stored in RGB order; WPF wants BGRA, so the bytes are
                //  reshuffled and the alpha set to opaque.
                byte[] pixels = new byte[width * height * 4];
                // With 3 bytes per pixel, source R,G,B becomes B,G,R,255. With 4, the same first
                // three bytes are used and the fourth source byte is skipped.
                for (int i = 0, o = 0; i < data.Length; i += bpp, o += 4)
                {
                    pixels[o] = data[i + 2];
                    pixels[o + 1] = data[i + 1];
                    pixels[o + 2] = data[i];
                    pixels[o + 3] = 255;
                }

                BitmapSource shot = BitmapSource.Create(width, height, 96, 96,
                    PixelFormats.Bgra32, null, pixels, width * 4);
                // Freezing makes the bitmap immutable, so threads other than the one that created
                // it can use it.
                shot.Freeze();

                h.Shot = shot;
                return h;
            }
        }

        //  The save header stores the editor ID ("NordRaceVampire").  Index by
        //  the name without the Vampire suffix; anything unlisted is shown as
        //  nothing rather than as an ID.
        private static readonly Dictionary<string, string> RaceNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "BretonRace", "Half Kiléan" }, { "HighElfRace", "Half Aeterna" },
                { "NordRace", "Half Arazealean" }, { "RedguardRace", "Half Qyranian" }
            };

        /// <summary>
        /// "NordRaceVampire" loses its last 7 characters, becomes "NordRace", and maps to "Half
        /// Arazealean". Null, empty or unlisted IDs give "".
        /// </summary>
        private static string Race(string a_editorId)
        {
            if (string.IsNullOrEmpty(a_editorId))
                return "";

            string body = a_editorId.EndsWith("Vampire", StringComparison.OrdinalIgnoreCase) ?
                a_editorId.Substring(0, a_editorId.Length - 7) : a_editorId;

            string value;
            return RaceNames.TryGetValue(body, out value) ? value : "";
        }

        /// <summary>
        /// This compares local times. Under 2 minutes, including a time in the future, gives "just
        /// now"; 5 minutes gives "5 minutes ago"; 90 minutes gives "1 hour ago"; 30 hours gives
        /// "yesterday"; and 3.5 days gives "3 days ago".
        /// </summary>
        private static string Ago(DateTime a_time)
        {
            TimeSpan since = DateTime.Now - a_time;
            if (since.TotalMinutes < 2)
                return "just now";
            if (since.TotalHours < 1)
                return ((int)since.TotalMinutes) + " minutes ago";
            if (since.TotalDays < 1)
                return ((int)since.TotalHours) + (since.TotalHours < 2 ? " hour ago" : " hours ago");
            if (since.TotalDays < 2)
                return "yesterday";
            return ((int)since.TotalDays) + " days ago";
        }

        public static List<CharacterCard> Load(string a_stateDir)
        {
            //  Newest save file per character, across both save directories.
            Dictionary<string, FileInfo> newest = new Dictionary<string, FileInfo>();
            foreach (string dir in SaveDirs())
            {
                foreach (FileInfo file in new DirectoryInfo(dir).EnumerateFiles("*.ess"))
                {
                    string id = IdOf(file.Name);
                    if (id == null)
                        continue;

                    FileInfo old;
                    // Only a strictly newer write replaces an entry, so on a tie the file from the
                    // folder enumerated first stays.
                    if (!newest.TryGetValue(id, out old) || file.LastWriteTimeUtc > old.LastWriteTimeUtc)
                        newest[id] = file;
                }
            }

            List<CharacterCard> cards = new List<CharacterCard>();
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CharacterInfo));

            // The 12 newest characters are chosen before their headers are read, so a save that
            // fails to read is dropped without a replacement and fewer than 12 cards may come
            // back.
            foreach (KeyValuePair<string, FileInfo> pair in
                     newest.OrderByDescending(p => p.Value.LastWriteTimeUtc).Take(12))
            {
                Header header;
                // Any I/O or format error while reading the header skips that character.
                try { header = Read(pair.Value.FullName, true); }
                catch (Exception) { continue; }
                if (header == null)
                    continue;

                CharacterInfo info = null;
                try
                {
                    string jsonFile = Path.Combine(a_stateDir, "characters", pair.Key + ".json");
                    if (File.Exists(jsonFile))
                    {
                        using (FileStream j = File.OpenRead(jsonFile))
                            info = (CharacterInfo)serializer.ReadObject(j);
                    }
                }
                catch (Exception) { }

                //  The sidecar's level and location win only while it is
                //  newer than the save itself.
                bool sidecarWins = info != null &&
                    DateTimeOffset.FromUnixTimeSeconds(info.time).UtcDateTime > pair.Value.LastWriteTimeUtc;
                // For example, a sidecar written after the save with level 14 shows 14; a sidecar
                // level of 0 or an older sidecar falls back to the header's level.
                int level = sidecarWins && info.level > 0 ? info.level : header.Level;
                string where = sidecarWins && !string.IsNullOrEmpty(info.location) ?
                    info.location : header.Location;
                // A race name stored in the sidecar is used whatever its time; otherwise the
                // header's editor ID is translated.
                string race = !string.IsNullOrEmpty(info?.race) ? info.race : Race(header.Race);

                // Level 12 with race "Half Qyranian" reads "Level 12  ·  Half Qyranian". Where and
                // Played use the local write time, while the comparisons above use UTC.
                cards.Add(new CharacterCard {
                    Id       = pair.Key,
                    Save     = Path.GetFileNameWithoutExtension(pair.Value.Name),
                    Name     = header.Name,
                    Level    = "Level " + level + (race.Length > 0 ? "  ·  " + race : ""),
                    Build    = info?.build ?? "",
                    Where    = where + "  ·  " + Ago(pair.Value.LastWriteTime),
                    Host     = info?.host,
                    HostId   = info?.hostId,
                    Played   = pair.Value.LastWriteTime,
                    Picture  = header.Shot
                });
            }

            return cards;
        }

        /// <summary>
        /// This card has no Id, Save or Picture, so its Spoken text is the main-menu line and its
        /// picture and host rows collapse.
        /// </summary>
        public static CharacterCard MainMenu()
        {
            return new CharacterCard {
                Name = "Main menu", Level = "Load or create in game", Build = "", Where = ""
            };
        }
    }
}
