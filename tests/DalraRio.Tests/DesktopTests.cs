/*
 * Exercises Preferences the way the desktop uses it. The tests cover a save-and-load round trip in
 * a private data location, building custom games from saved profiles, overlaying rebound keys on a
 * game's defaults, and merging default screen layouts. The last test checks PhysicalKeys: the
 * table from WPF Key values to scan codes, and the labels shown for scan codes. Shooter is the
 * shared fixture, and First throws if Game.All has no game with id shooter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Xunit;

namespace DalraRio.Tests
{
    /// <summary>The desktop's settings and profiles, used as Desktop uses them.</summary>
    public class DesktopTests
    {
        private static readonly Game Shooter = Game.All.First(game => game.Id == "shooter");

        [Fact]
        public void PreferencesComeBackWithKeysLayoutsAndCustomGames()
        {
            // Sets a fresh, unused temp path, so Load finds no earlier file and this run starts
            // from defaults. The variable stays set for the rest of the process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            Preferences fresh = Preferences.Load();
            Assert.Empty(fresh.CustomGames);
            // 1920 is the CaptureEdge a load with no saved file reports.
            Assert.Equal(1920, fresh.CaptureEdge);
            Game custom = fresh.AddGame("Sky Duel", Shooter);
            // Only jump is stored for Shooter; Resolve supplies every other binding from the
            // game's defaults.
            fresh.Keys[Shooter.Id] = new Dictionary<string, int> { { "jump", 0x1D } };
            fresh.Layouts[custom.Id] = new ScreenLayout
            {
                points = new Dictionary<string, double[]> { { "jump", new[] { 0.5, 0.25 } } },
                extras = new Dictionary<string, CustomTouch> { { "touch1", new CustomTouch { scan = 0x22, x = 0.3, y = 0.4 } } },
            };
            fresh.Save();

            // A second Load reads back what Save wrote, so keys, layout points and extra touches
            // must all survive the round trip.
            Preferences loaded = Preferences.Load();
            Assert.Equal(0x1D, loaded.Resolve(Shooter)["jump"]);
            Assert.Equal(new[] { 0.5, 0.25 }, loaded.Screen(custom).points["jump"]);
            Assert.Equal(0x22, loaded.Screen(custom).extras["touch1"].scan);
            // MakeGame rebuilds the same Id and Title from the stored custom profile.
            Game again = loaded.MakeGame(loaded.CustomGames.Single());
            Assert.Equal(custom.Id, again.Id);
            Assert.Equal("Sky Duel", again.Title);
        }

        [Fact]
        public void MakeGameRejectsBadProfilesAndAddGameStartsFromTheTemplate()
        {
            var prefs = new Preferences();
            // All four profiles are refused with null: an empty Id, a whitespace-only Title, a
            // 65-character Title, and a template id no built-in game has.
            Assert.Null(prefs.MakeGame(new Preferences.CustomGame { Id = "", Title = "A", Template = "shooter" }));
            Assert.Null(prefs.MakeGame(new Preferences.CustomGame { Id = "x", Title = "  ", Template = "shooter" }));
            Assert.Null(prefs.MakeGame(new Preferences.CustomGame { Id = "x", Title = new string('a', 65), Template = "shooter" }));
            Assert.Null(prefs.MakeGame(new Preferences.CustomGame { Id = "x", Title = "A", Template = "missing" }));

            Game first = prefs.AddGame("Arena One", Game.All.First(game => game.Id == "moba"));
            // A profile based on a custom game takes that game's template, not the custom game.
            Game second = prefs.AddGame("Arena Two", first);
            // The second profile gets moba, a new id, and the same resolved keys as built-in moba,
            // because it has no rebound keys of its own.
            Assert.Equal("moba", second.Template);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal(prefs.Resolve(Game.All.First(game => game.Id == "moba")), prefs.Resolve(second));
            Assert.Equal(2, prefs.CustomGames.Count);
        }

        [Fact]
        public void ResolveOverlaysAReboundKeyOnTheDefaults()
        {
            var prefs = new Preferences();
            // With no entry in Keys for Shooter, Resolve returns the defaults. The test stores the
            // edited result as Shooter's entry so the rebinding reaches Resolve through Keys.
            Dictionary<string, int> keys = prefs.Resolve(Shooter);
            Assert.Equal(0x39, keys["jump"]);
            keys["jump"] = 0x2F;
            prefs.Keys[Shooter.Id] = keys;
            Dictionary<string, int> resolved = prefs.Resolve(Shooter);
            Assert.Equal(0x2F, resolved["jump"]);
            // reload was never rebound, so it keeps its default 0x13, while jump shows the rebound
            // 0x2F.
            Assert.Equal(0x13, resolved["reload"]);
        }

        [Fact]
        public void ApplyDefaultLayoutAddsOnlyControlsTheSavedLayoutNeverHad()
        {
            var prefs = new Preferences();
            // The saved layout has every default point except map, and each point is moved to the
            // centre.
            prefs.Layouts[Shooter.Id] = new ScreenLayout
            {
                points = Shooter.Points.Where(pair => pair.Key != "map").ToDictionary(pair => pair.Key, pair => new[] { 0.5, 0.5 }),
            };
            // ApplyDefaultLayout adds map from Shooter.Points and leaves the moved points where
            // they are.
            prefs.ApplyDefaultLayout(Shooter);
            ScreenLayout screen = prefs.Screen(Shooter);
            Assert.Equal(Shooter.Points["map"], screen.points["map"]);
            Assert.Equal(new[] { 0.5, 0.5 }, screen.points["jump"]);
            // A control the user then removes stays removed.
            screen.points.Remove("map");
            // The second call must not add map back, so the merge cannot simply add every default
            // key the layout lacks.
            prefs.ApplyDefaultLayout(Shooter);
            Assert.False(prefs.Screen(Shooter).points.ContainsKey("map"));
        }

        [Fact]
        public void PhysicalKeysMapSupportedKeysToScanCodesAndLabels()
        {
            Assert.Equal(0x1E, PhysicalKeys.Codes[Key.A]);
            Assert.Equal(0x0B, PhysicalKeys.Codes[Key.D0]);
            Assert.Equal(0x3B, PhysicalKeys.Codes[Key.F1]);
            Assert.Equal(0xE048, PhysicalKeys.Codes[Key.Up]);
            // Escape and OemTilde have no entry in the code table.
            Assert.False(PhysicalKeys.Codes.ContainsKey(Key.Escape));
            Assert.False(PhysicalKeys.Codes.ContainsKey(Key.OemTilde));
            Assert.Equal("M", PhysicalKeys.Label(0x32));
            Assert.Equal("Space", PhysicalKeys.Label(0x39));
            // A scan code with no name falls back to Scan plus its hex value: 0x7F gives Scan 7F.
            Assert.Equal("Scan 7F", PhysicalKeys.Label(0x7F));
            // Every built-in binding shows a key name.
            Assert.All(Game.All.SelectMany(game => game.Keys), binding => Assert.DoesNotContain("Scan", PhysicalKeys.Label(binding.Scan)));
        }
    }
}
