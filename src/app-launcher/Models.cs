/*
 * Data contracts whose lowercase member names match the serialized field names of the access
 * service, plus computed properties that turn each row into display strings, a brush and a
 * visibility for WPF binding. AccessAdminList carries both row lists; AccessPlayerRow reuses
 * AccessRequestRow.FormatTime for its timestamps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;

namespace EnderalCoopLauncher
{
    [DataContract]
    public class AccessStatus
    {
        [DataMember] public string state { get; set; }
        [DataMember] public string key { get; set; }
        [DataMember] public string role { get; set; }
        [DataMember] public string name { get; set; }
    }

    [DataContract]
    public class AccessRequestRow
    {
        [DataMember] public string id { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string steamId { get; set; }
        [DataMember] public string note { get; set; }
        [DataMember] public long time { get; set; }
        [DataMember] public string suggested { get; set; }

        /// <summary>
        /// Only a suggested value of exactly "qa" adds the tag, e.g. name "Ana" with suggested "qa"
        /// gives "Ana  ·  QA tester".
        /// </summary>
        public string Title { get { return name + (suggested == "qa" ? "  ·  QA tester" : ""); } }
        /// <summary>
        /// Falls back to "no Steam ID" when steamId is null or empty, and leaves out the note
        /// segment when there is no note.
        /// </summary>
        public string Detail { get { return (string.IsNullOrEmpty(steamId) ? "no Steam ID" : steamId)
            + "  ·  " + FormatTime(time) + (string.IsNullOrEmpty(note) ? "" : "  ·  " + note); } }
        public string GrantQaName { get { return "Grant " + name + " as QA"; } }
        public string GrantPlayerName { get { return "Grant " + name + " as player"; } }
        public string DenyName { get { return "Deny " + name; } }

        /// <summary>
        /// Treats a_ms as Unix epoch milliseconds, converts the time to the machine's local zone,
        /// and drops the year; for example, 86400000 becomes Jan 2, 00:00 UTC before that
        /// conversion.
        /// </summary>
        public static string FormatTime(long a_ms)
        {
            DateTime time = DateTimeOffset.FromUnixTimeMilliseconds(a_ms).LocalDateTime;
            return time.ToString("MMM d, HH:mm");
        }
    }

    [DataContract]
    public class AccessPlayerRow
    {
        [DataMember] public string id { get; set; }
        [DataMember] public string name { get; set; }
        [DataMember] public string steamId { get; set; }
        [DataMember] public string role { get; set; }
        [DataMember] public long granted { get; set; }
        [DataMember] public bool revoked { get; set; }
        /// <summary>
        /// Nullable, so a row with no value leaves the "seen" segment out of Detail.
        /// </summary>
        [DataMember] public long? lastSeen { get; set; }

        /// <summary>
        /// Any role other than "admin" or "qa", including null, displays as Player.
        /// </summary>
        private string RoleName { get { return role == "admin" ? "Admin" : role == "qa" ? "QA" : "Player"; } }
        public string Title { get { return name + "  ·  " + RoleName + (revoked ? "  ·  revoked" : ""); } }
        public string Detail { get { return (string.IsNullOrEmpty(steamId) ? "no Steam ID" : steamId)
            + "  ·  granted " + AccessRequestRow.FormatTime(granted)
            + (lastSeen.HasValue ? "  ·  seen " + AccessRequestRow.FormatTime(lastSeen.Value) : ""); } }
        /// <summary>
        /// Needs a running WPF Application that defines "Dim" and "Ink" resources; FindResource
        /// throws when a key cannot be found.
        /// </summary>
        public Brush Brush { get { return (Brush)Application.Current.FindResource(revoked ? "Dim" : "Ink"); } }
        /// <summary>
        /// Admin rows hide their role and revoke actions.
        /// </summary>
        public Visibility ActionsVisibility { get { return role == "admin" ? Visibility.Collapsed : Visibility.Visible; } }
        /// <summary>
        /// Toggles between the two non-admin roles: "qa" offers a switch to player, and any other
        /// role offers QA.
        /// </summary>
        public string RoleAction { get { return role == "qa" ? "Make player" : "Make QA"; } }
        public string RoleActionName { get { return role == "qa" ? "Make " + name + " a player" : "Make " + name + " QA"; } }
        public string RevokeAction { get { return revoked ? "Restore" : "Revoke"; } }
        public string RevokeActionName { get { return (revoked ? "Restore " : "Revoke ") + name; } }
    }

    [DataContract]
    public class AccessAdminList
    {
        [DataMember] public bool enforce { get; set; }
        [DataMember] public List<AccessRequestRow> requests { get; set; }
        [DataMember] public List<AccessPlayerRow> players { get; set; }
    }
}
