namespace DalraRio
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Web.Script.Serialization;

    /// <summary>
    /// The desktop's saved settings, kept as JSON in the user's local application data folder
    /// (DalraRioDesktop\preferences.json), with per-game keys and layouts and the custom games.
    /// </summary>
    public sealed class Preferences
    {
        /// <summary>The serializer for preferences and every JSON line shared with the engine.</summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public string GameId;
        public bool DetectGame;
        public string OrientationMode;
        /// <summary>Older files store the orientation only as 1 (cw), 2 (none) or 0 (auto).</summary>
        public int Rotation;
        public double Sensitivity = 1;
        public bool Overlay = true;
        public int CaptureEdge = 1920;
        public int CaptureMbps = 24;
        public bool Fsr;
        public bool UltraLatency;
        public bool FrameSync;
        /// <summary>Saved scan codes by game id, then action.</summary>
        public Dictionary<string, Dictionary<string, int>> Keys = new Dictionary<string, Dictionary<string, int>>();
        public Dictionary<string, ScreenLayout> Layouts = new Dictionary<string, ScreenLayout>();
        /// <summary>By game id, the profile controls already added to its saved layout.</summary>
        public Dictionary<string, List<string>> AppliedCatalog = new Dictionary<string, List<string>>();
        /// <summary>The VID:PID the user entered in Phone setup, or empty.</summary>
        public string Device = "";
        /// <summary>The VID:PID of the last phone verified in regular USB mode.</summary>
        public string LastPhone = "";
        public string License;
        public List<CustomGame> CustomGames = new List<CustomGame>();

        /// <summary>A profile the user added, on the keys and touch points of a built-in one.</summary>
        public sealed class CustomGame
        {
            public string Id;
            public string Title;
            public string Template;
        }

        private static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DalraRioDesktop", "preferences.json");
            }
        }

        public static Preferences Load()
        {
            return File.Exists(FilePath) ? Json.Deserialize<Preferences>(File.ReadAllText(FilePath)) : new Preferences();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Json.Serialize(this), new UTF8Encoding(false));
        }

        /// <summary>
        /// The game for a saved custom profile, or null when it has no id, a blank or over-long
        /// title, or a template that is not a built-in profile.
        /// </summary>
        public Game MakeGame(CustomGame saved)
        {
            Game template = Game.All.FirstOrDefault(game => game.Id == saved.Template);
            if (string.IsNullOrWhiteSpace(saved.Id) || string.IsNullOrWhiteSpace(saved.Title) ||
                saved.Title.Trim().Length > 64 || template == null)
            {
                return null;
            }
            return template.Copy(saved.Id, saved.Title.Trim());
        }

        /// <summary>Adds a custom profile that starts from the basis game's template.</summary>
        public Game AddGame(string title, Game basis)
        {
            var saved = new CustomGame
            {
                Id = "custom-" + Guid.NewGuid().ToString("N"),
                Title = title,
                Template = basis.Template ?? basis.Id,
            };
            CustomGames.Add(saved);
            return MakeGame(saved);
        }

        /// <summary>The game's default scan codes by action, overlaid with the saved ones.</summary>
        public Dictionary<string, int> Resolve(Game game)
        {
            Dictionary<string, int> keys = game.Keys.ToDictionary(binding => binding.Action, binding => binding.Scan);
            Dictionary<string, int> saved;
            if (Keys.TryGetValue(game.Id, out saved) && saved != null)
            {
                foreach (KeyValuePair<string, int> pair in saved)
                {
                    keys[pair.Key] = pair.Value;
                }
            }
            return keys;
        }

        /// <summary>The saved layout, which callers may change in place, or the game's default.</summary>
        public ScreenLayout Screen(Game game)
        {
            ScreenLayout saved;
            if (Layouts.TryGetValue(game.Id, out saved) && saved != null)
            {
                return saved;
            }
            return new ScreenLayout { points = game.Points.ToDictionary(pair => pair.Key, pair => (double[])pair.Value.Clone()) };
        }

        /// <summary>
        /// Adds to a saved layout the default touch point of each control the profile gained since
        /// the layout was saved. Controls already recorded in AppliedCatalog are not added again,
        /// so one the user removed in the editor stays removed.
        /// </summary>
        public void ApplyDefaultLayout(Game game)
        {
            List<string> applied;
            if (!AppliedCatalog.TryGetValue(game.Id, out applied) || applied == null)
            {
                applied = AppliedCatalog[game.Id] = new List<string>();
            }
            ScreenLayout saved;
            Layouts.TryGetValue(game.Id, out saved);
            foreach (KeyValuePair<string, double[]> point in game.Points.Where(pair => !applied.Contains(pair.Key)))
            {
                if (saved != null)
                {
                    saved.points = saved.points ?? new Dictionary<string, double[]>();
                    if (!saved.points.ContainsKey(point.Key))
                    {
                        saved.points[point.Key] = (double[])point.Value.Clone();
                    }
                }
                applied.Add(point.Key);
            }
        }
    }
}
