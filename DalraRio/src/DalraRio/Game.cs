namespace DalraRio
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// A game profile: its default key bindings and the touch point each action presses. Custom
    /// profiles (Preferences.CustomGame) start from a built-in one, named by Template.
    /// </summary>
    public sealed class Game
    {
        /// <summary>The built-in profiles.</summary>
        public static readonly ReadOnlyCollection<Game> All = new ReadOnlyCollection<Game>(new[]
        {
            new Game("shooter", "Battle royale shooter")
                .Control("Move forward", "up", 0x11, 0.16, 0.58)
                .Control("Move left", "left", 0x1E, 0.10, 0.68)
                .Control("Move back", "down", 0x1F, 0.16, 0.78)
                .Control("Move right", "right", 0x20, 0.22, 0.68)
                .Control("Jump", "jump", 0x39, 0.90, 0.62)
                .Control("Crouch", "crouch", 0x2E, 0.84, 0.86)
                .Control("Reload", "reload", 0x13, 0.78, 0.74)
                .Control("Pick up", "pickup", 0x21, 0.64, 0.52)
                .Control("Map", "map", 0x32, 0.92, 0.10),
            new Game("moba", "MOBA arena")
                .Control("Move up", "up", 0x11, 0.14, 0.64)
                .Control("Move left", "left", 0x1E, 0.08, 0.74)
                .Control("Move down", "down", 0x1F, 0.14, 0.84)
                .Control("Move right", "right", 0x20, 0.20, 0.74)
                .Control("Basic attack", "attack", 0x39, 0.90, 0.82)
                .Control("Skill 1", "skill1", 0x10, 0.74, 0.86)
                .Control("Skill 2", "skill2", 0x12, 0.76, 0.68)
                .Control("Ultimate", "ultimate", 0x13, 0.86, 0.60)
                .Control("Recall", "recall", 0x30, 0.52, 0.90),
        });

        internal Game(string id, string title, string template = null)
        {
            Id = id;
            Title = title;
            Template = template;
        }

        public string Id { get; private set; }

        public string Title { get; private set; }

        public string Template { get; private set; }

        public List<Binding> Keys { get; private set; } = new List<Binding>();

        /// <summary>Default touch point of each action, as fractions of the screen width and height.</summary>
        public Dictionary<string, double[]> Points { get; private set; } = new Dictionary<string, double[]>();

        private Game Control(string label, string action, int scan, double x, double y)
        {
            Keys.Add(new Binding(label, action, scan));
            Points[action] = new[] { x, y };
            return this;
        }

        /// <summary>A custom profile with the keys and touch points of this built-in one.</summary>
        internal Game Copy(string id, string title)
        {
            return new Game(id, title, Id) { Keys = Keys, Points = Points };
        }
    }

    /// <summary>A key binding: the action it drives and its default scan code.</summary>
    public sealed class Binding
    {
        public Binding(string label, string action, int scan)
        {
            Label = label;
            Action = action;
            Scan = scan;
        }

        public string Label { get; private set; }

        public string Action { get; private set; }

        public int Scan { get; private set; }
    }

    /// <summary>A touch the user added in the layout editor: its key and its screen position.</summary>
    public sealed class CustomTouch
    {
        public int scan;
        public double x;
        public double y;

        public static string Label(string key, int index)
        {
            return "Custom touch " + (index + 1);
        }
    }

    /// <summary>A game's on-screen layout: touch points, custom touches and the editor's templates.</summary>
    public sealed class ScreenLayout
    {
        public Dictionary<string, double[]> points;
        public Dictionary<string, CustomTouch> extras;
        public Dictionary<string, object> templates;
    }
}
