/*
 * Persisted settings for the module, in one store with two sections: Config for the server and
 * Gameplay for game rules. Field initializers supply the defaults. ModuleMain loads the store, and
 * ForestServerApp reads Config for the install path, player limit, VAC switch and Oxide options.
 * SetupProcess turns the tagged values from the store into command-line switches, passing keys
 * that begin with "-" as bare flags.
 */
using ModuleShared;

namespace TheForestModule
{
	public class ForestServerConfig : SettingStore
	{
		[WriteAsString]
		public enum Difficulty
		{
			Peaceful,
			Normal,
			Hard,
		}

		[WriteAsString]
		public enum InitTypes
		{
			New,
			Continue,
		}

		public ServerConfig Config = new ServerConfig();

		public GameplayConfig Gameplay = new GameplayConfig();

		public class ServerConfig : SettingSectionStore
		{
			[WebSettingAttribute("Install Oxide Mod", "Auto-installs the Oxide mod when the server is updated", false)]
			public bool InstallOxide;

			[WebSettingAttribute("Init Type", "", false, "inittype")]
			public InitTypes InitType;

			/// <summary>
			/// Root folder for SteamCMD and the server. WorkingDir appends the app ID under it, and
			/// BaseDirectory writes through to it. Unlike the fields around it, it has no
			/// web-setting attribute.
			/// </summary>
			public string SteamCMDPath = @"./TheForest/";

			/// <summary>
			/// Fetched by InstallOxide only when InstallOxide is true; the download must be a zip
			/// archive.
			/// </summary>
			public string OxideURL = @"https://umod.org/games/the-forest/download";

			[StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource))]
			[ProvisionSetting("Server IP Binding", "IPAddress", "0.0.0.0", null)]
			[WebSettingAttribute("Server IP Binding", "", false, "serverip", "IPAddress")]
			public string IPBinding = "0.0.0.0";

			/// <summary>
			/// Default ports are game 27015 over UDP, Steam 8766 over TCP and query 27016 over UDP.
			/// </summary>
			[ProvisionSetting("Game Port", "UDPPort", 27015, null)]
			[RelatedSettingAttribute(nameof(IPBinding))]
			[WebSettingAttribute("Game Port", "", false, "servergameport", "", "", false, "", "UDP")]
			public int ServerGamePort = 27015;

			[ProvisionSetting("Server Steam Port", "TCPPort", 8766, null)]
			[WebSettingAttribute("Steam Port", "", false, "serversteamport", "", "", false, "", "TCP")]
			public int ServerSteamPort = 8766;

			[ProvisionSetting("Query Port", "UDPPort", 27016, null)]
			[WebSettingAttribute("Query Port", "", false, "serverqueryport", "", "", false, "", "UDP")]
			public int ServerQueryPort = 27016;

			[WebSettingAttribute("Server Name", "", false, "servername")]
			public string ServerName = "";

			[ProvisionSetting("Maximum Players", null, 8, null, null)]
			[WebSetting("Max Players", "", false, "serverplayers")]
			public int ServerPlayers = 8;

			[StoreEncrypted(false)]
			[WebSetting("Server Password", "Require a password for players to join", false, "serverpassword", "Password")]
			public string ServerPassword = "";

			[StoreEncrypted(false)]
			[WebSetting("Server Admin Password", "", false, "serverpassword_admin", "Password")]
			public string ServerAdminPassword = "";

			[WebSettingAttribute("Server Steam Account", "", false, "serversteamaccount")]
			public string ServerSteamAccount = "";

			[WebSettingAttribute("Enable VAC Anti-Cheat", "", false)]
			public bool EnableVAC = true;

			[WebSettingAttribute("Server save interval", "How often in minutes the server should save changes to disk", false, "serverautosaveinterval")]
			public int ServerAutoSaveInterval = 15;

			[WebSettingAttribute("Save Slot", "", false, "slot")]
			public int SaveSlot = 1;
		}

		public class GameplayConfig : SettingSectionStore
		{
			/// <summary>
			/// Every tag in this section starts with "-" except difficulty's, so SetupProcess
			/// passes those keys as bare switches with no value after them.
			/// </summary>
			[WebSettingAttribute("Vegan Mode", "Disables enemies", false, "-veganmode")]
			public bool VeganMode;

			[WebSettingAttribute("Vegetarian Mode", "Disables enemies during the daytime", false, "-vegetarianmode")]
			public bool VegetarianMode;

			[WebSettingAttribute("No building destruction", "Prevents buildings from being damaged by players or enemies", false, "-nobuildingdestruction")]
			public bool NoDestruction;

			[WebSettingAttribute("Trees grow while sleeping", "", false, "-treeregrowmode")]
			public bool TreeGrowMode;

			[WebSettingAttribute("Allow Cheats", "Allow clients to use the development console (Use with caution!)", false, "-allowcheats")]
			public bool AllowCheats;


			[WebSettingAttribute("Reset Holes", "Reset all existing floor holes when loading a save", false, "-resetholesmode")]
			public bool ResetHoles;

			[WebSettingAttribute("Allow enemies in creative", "", false, "-allowenemiescreative")]
			public bool EnemiesCreative = false;

			[WebSettingAttribute("Realistic Player Damage", "", false, "-realisticPlayerDamage")]
			public bool RealisticPlayerDamage = false;

			[WebSettingAttribute("Difficulty", "", false, "difficulty")]
			public Difficulty GameDifficulty = Difficulty.Normal;
		}
	}
}
