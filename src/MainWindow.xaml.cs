/*
 * Builds the launcher's main window. The constructor loads character cards and starts the checks
 * list with the game-folder check. On load, a fixed sequence of API reads fills in access, hosted
 * games, worlds, mods and release. Every read goes through Read, which requires a success status
 * and deserializes the JSON body. Every step is wrapped by Call, so a failure only sets the status
 * line. LoadAccess runs first so that the key it stores on AccessKeyHandler is in place for the
 * later requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace EnderalCoopLauncher
{
    public partial class MainWindow : Window
    {
        //  Every call to the Artificer API goes through this one client, so
        //  that the access key rides along with each of them.
        private static readonly HttpClient _api = new HttpClient(new AccessKeyHandler())
        {
            BaseAddress = new Uri(ConfigurationManager.AppSettings["api"])
        };

        /// <summary>
        /// The game folder, checked for existence in the constructor and used as the root under
        /// which each mod's detect paths are tested.
        /// </summary>
        private readonly string _game = ConfigurationManager.AppSettings["game"];
        private readonly List<CharacterCard> _cards;
        /// <summary>
        /// An observable collection, so checks added later by the async load steps appear in the
        /// bound list without resetting ItemsSource.
        /// </summary>
        private readonly ObservableCollection<CheckItem> _checks = new ObservableCollection<CheckItem>();

        public MainWindow()
        {
            InitializeComponent();

            //  The launcher's state directory sits next to the save games.
            string stateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                           "My Games", "Enderal Special Edition", "Coop");
            _cards = Characters.Load(stateDir);
            // The main menu card is appended after the loaded characters, so it is always the last
            // card.
            _cards.Add(Characters.MainMenu());
            CardList.ItemsSource = _cards;

            CheckList.ItemsSource = _checks;
            _checks.Add(new CheckItem { Name = "Game folder", Detail = _game, Ok = Directory.Exists(_game) });
        }

        private async void Window_Loaded(object a_sender, RoutedEventArgs a_e)
        {
            // Call catches every exception, so a failing step does not stop the steps after it. If
            // several steps fail, the status line keeps only the last message.
            await Call(LoadAccess);
            await Call(LoadGames);
            await Call(LoadWorlds);
            await Call(LoadMods);
            await Call(LoadRelease);
        }

        //  A call that fails shows its message in the status line; the rest
        //  of the window goes on without it.
        private async Task Call(Func<Task> a_step)
        {
            try
            {
                await a_step();
            }
            catch (Exception e)
            {
                StatusLine.Text = e.Message;
            }
        }

        /// <summary>
        /// Disposes the response after reading. EnsureSuccessStatusCode throws on any non-success
        /// status, such as a 404 for an unknown path, and Call then shows that message.
        /// </summary>
        private static async Task<T> Read<T>(Task<HttpResponseMessage> a_call)
        {
            using (HttpResponseMessage response = await a_call)
            {
                response.EnsureSuccessStatusCode();
                using (Stream body = await response.Content.ReadAsStreamAsync())
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(body);
            }
        }

        private async Task LoadAccess()
        {
            AccessStatus status = await Read<AccessStatus>(_api.GetAsync("access"));
            // The key is stored before any other step runs, so the requests that follow carry it.
            AccessKeyHandler.Key = status.key;
            AccessPanel.DataContext = status;
            _checks.Add(new CheckItem {
                Name = "Co-op access", Detail = status.state, Ok = !string.IsNullOrEmpty(status.key) });

            // The admin list is fetched only for the admin role, and ShowAdmin is what makes the
            // admin panel visible.
            if (status.role == "admin")
                ShowAdmin(await Read<AccessAdminList>(_api.GetAsync("access/admin")));
        }

        private async Task LoadGames()
        {
            // A missing games array is treated as empty, so the loop below then marks every card
            // offline.
            List<Game> games = (await Read<GameList>(_api.GetAsync("games"))).games ?? new List<Game>();
            HostedList.ItemsSource = games;
            foreach (CharacterCard card in _cards)
                card.HostOnline = card.HostId != null && games.Any(g => g.hostId == card.HostId);
        }

        private async void HostedList_SelectionChanged(object a_sender, SelectionChangedEventArgs a_e)
        {
            Game game = HostedList.SelectedItem as Game;
            // SelectionChanged also fires when the selection is cleared. In that case the lobby
            // panel keeps its last reply.
            if (game == null)
                return;

            await Call(async () =>
            {
                LobbyPanel.DataContext = await Read<LobbyReply>(
                    _api.GetAsync("lobby?host=" + Uri.EscapeDataString(game.hostId)));
            });
        }

        private async Task LoadWorlds()
        {
            WorldList.ItemsSource = await Read<List<World>>(_api.GetAsync("worlds"));
        }

        //  The clicked world alone is picked, and the list drawn again.
        private void World_Click(object a_sender, RoutedEventArgs a_e)
        {
            World picked = (World)((Button)a_sender).DataContext;
            foreach (World world in (List<World>)WorldList.ItemsSource)
                world.Picked = world == picked;
            // Redraws every item so the new Picked values show. For example, clicking the second
            // of three worlds leaves them false, true, false.
            WorldList.Items.Refresh();
        }

        //  A mod counts as installed when any of its detect paths exists
        //  under the game folder.
        private async Task LoadMods()
        {
            List<ModItem> items = new List<ModItem>();
            foreach (RequiredMod mod in (await Read<ModList>(_api.GetAsync("mods"))).mods ?? new List<RequiredMod>())
            {
                // A null detect list means no paths, so the mod counts as not installed. Each path
                // is tested both as a file and as a directory under the game folder.
                bool installed = (mod.detect ?? new List<string>()).Any(p =>
                    File.Exists(Path.Combine(_game, p)) || Directory.Exists(Path.Combine(_game, p)));
                items.Add(new ModItem {
                    Mod = mod, Installed = installed,
                    Status = installed ? "Installed" : mod.optional ? "Optional" : "Missing" });
            }
            ModItems.ItemsSource = items;

            // Optional mods never count as missing. With none missing, the check is Ok and its
            // Detail is an empty string.
            List<string> missing = items.Where(i => !i.Installed && !i.Mod.optional).Select(i => i.Name).ToList();
            _checks.Add(new CheckItem {
                Name = "Required mods", Detail = string.Join(", ", missing), Ok = missing.Count == 0 });
        }

        private void Nexus_Click(object a_sender, RoutedEventArgs a_e)
        {
            Process.Start(((ModItem)((Button)a_sender).DataContext).Mod.page);
        }

        private async Task LoadRelease()
        {
            Release release = await Read<Release>(_api.GetAsync("release"));
            bool current = release.version == typeof(App).Assembly.GetName().Version.ToString(3);
            _checks.Add(new CheckItem {
                Name = "Launcher", Ok = current,
                Detail = current ? null : "Version " + release.version + " is available" });
        }

        private void ShowAdmin(AccessAdminList a_list)
        {
            RequestList.ItemsSource = a_list.requests;
            PlayerList.ItemsSource = a_list.players;
            AdminPanel.Visibility = Visibility.Visible;
        }

        //  A button's tag names its action and, for a grant, the role; a
        //  player's buttons turn with the player's role and revoked flag.
        private async void Admin_Click(object a_sender, RoutedEventArgs a_e)
        {
            Button button = (Button)a_sender;
            // A tag such as "grant qa" splits into the action "grant" and the role "qa". A
            // one-word tag leaves the role to the rules below.
            string[] tag = ((string)button.Tag).Split(' ');
            AccessPlayerRow player = button.DataContext as AccessPlayerRow;

            // A button's DataContext is either a player row or a request row, and each supplies
            // the id.
            string id = player != null ? player.id : ((AccessRequestRow)button.DataContext).id;
            // The revoke button on a player who is already revoked sends restore instead.
            string action = tag[0] == "revoke" && player.revoked ? "restore" : tag[0];
            // The role action toggles: a qa player becomes player, and any other role becomes qa.
            // Other actions take the tag's second word, or an empty role when there is none.
            string role = tag[0] == "role" ? (player.role == "qa" ? "player" : "qa") :
                          tag.Length > 1 ? tag[1] : "";

            FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string> {
                { "id", id }, { "action", action }, { "role", role } });
            await Call(async () =>
            {
                // The reply to the post is the full admin list, and it replaces both lists.
                ShowAdmin(await Read<AccessAdminList>(_api.PostAsync("access/admin", form)));
            });
        }
    }
}
