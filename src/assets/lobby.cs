/*
 * Declares the JSON shapes for lobby replies and saved worlds, plus display helpers. WaitingPlayer
 * formats one waiting entry, and World adds a picked flag with the label, brush and spoken text
 * bound in the world list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;

namespace EnderalCoopLauncher
{
    [DataContract]
    public class WaitingPlayer
    {
        [DataMember] public string name { get; set; }
        [DataMember] public string character { get; set; }

        //  The player's name, followed by the character when one is picked.
        public override string ToString()
        {
            // "P" with character "C" gives "P  ·  C"; without a character, only the name is shown.
            return string.IsNullOrEmpty(character) ? name : name + "  ·  " + character;
        }
    }

    [DataContract]
    public class LobbyReply
    {
        [DataMember] public bool   ok { get; set; }
        [DataMember] public string state { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string hostName { get; set; }
        [DataMember] public List<WaitingPlayer> waiting { get; set; }
    }

    //  A world of the lobby's catalogue and its settings.
    [DataContract]
    public class World
    {
        [DataMember] public string name { get; set; }
        [DataMember] public string access { get; set; }
        [DataMember] public string password { get; set; }
        [DataMember] public bool   nudity { get; set; }
        [DataMember] public bool   containers { get; set; }
        /// <summary>
        /// DataContractJsonSerializer does not run property initializers, so this default and the
        /// one on locks apply only to worlds created with new; a deserialized world missing the
        /// member reads false.
        /// </summary>
        [DataMember] public bool   teleport { get; set; } = true;
        [DataMember] public bool   solo { get; set; }
        [DataMember] public bool   skiplines { get; set; }
        [DataMember] public string character { get; set; }
        [DataMember] public long   time { get; set; }
        [DataMember] public bool   locks { get; set; } = true;

        /// <summary>
        /// Picked is not a data member, so it is never saved or loaded. World raises no change
        /// notifications, so Brush and Spoken update only when the item is re-bound.
        /// </summary>
        public bool   Picked { get; set; }
        public string Label { get { return name; } }
        /// <summary>
        /// The brush comes from the application resources "Ember" for a picked world and "Ink"
        /// otherwise.
        /// </summary>
        public Brush  Brush { get { return (Brush)Application.Current.Resources[Picked ? "Ember" : "Ink"]; } }
        public string Spoken { get { return "World " + name + (Picked ? ", picked" : ""); } }
    }
}
