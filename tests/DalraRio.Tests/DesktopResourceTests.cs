/*
 * Loads the Main.xaml manifest resource from the assembly that holds Preferences, parses it, and
 * indexes every element that carries an x:Name. It then checks four things: that each name in the
 * expected table sits on an element of the listed type, that the root is a Window, that a few
 * named controls have the right content, and that the window's implicit styles set the right text
 * colour. Resource supplies the stream, and every later check looks controls up in the one name
 * index.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DalraRio.Tests
{
    /// <summary>The window that Desktop loads from its own manifest resources.</summary>
    public class DesktopResourceTests
    {
        /// <summary>
        /// GetManifestResourceStream returns null when no resource has exactly this name, so a
        /// renamed resource makes XDocument.Load fail instead of showing up as a missing control.
        /// </summary>
        private static Stream Resource(string name)
        {
            return typeof(Preferences).Assembly.GetManifestResourceStream(name);
        }

        [Fact]
        public void MainXamlNamesEveryControlDesktopFindsWithItsType()
        {
            // Maps an element's local name to a space-separated list of x:Name values. Lists are
            // split on single spaces, so a doubled space would produce an empty name and fail the
            // lookup.
            var expected = new Dictionary<string, string>
            {
                { "Button", "ActivatePro AddGame BenchFast BenchPhone BenchPicture BenchReplay BenchToggle Connect ControlsNav DriverAction DriverNav DriverRefresh DriverReset EditLayout ExportLayout ImportLayout InputDelayHelp LocateInputPad OpenTimingReports Reset RestoreFiles SessionDriverAction SessionNav Setup Test" },
                { "TextBlock", "BenchAdvice BenchStatus BindHint BindingsProfile Detail DisplayMeta DisplayTitle DriverInfo DriverResult EditionStatus GameFocusStatus PageTitle QualityStatus SensValue SessionDriverDetail SessionDriverHealth SessionDriverResult ShareStatus Status SessionDriverIcon" },
                { "ComboBox", "Games Rotation CaptureEdge CaptureMbps" },
                { "CheckBox", "DetectGame FrameSync Fsr Overlay UltraLatency" },
                { "Slider", "Sensitivity" },
                { "StackPanel", "Bindings BenchRows InputDelayPanel Options DriversPage" },
                { "WrapPanel", "BenchApply" },
                { "Border", "BenchPanel SessionDriverBanner" },
                { "Ellipse", "Light" },
                { "Grid", "DeviceArt" },
                { "ScrollViewer", "SessionPage" },
                { "DockPanel", "ControlsPage" },
            };
            XDocument xaml = XDocument.Load(Resource("Main.xaml"));
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // ToDictionary throws on a repeated x:Name, so a duplicate name anywhere in the window
            // fails the test before any type is checked.
            Dictionary<string, XElement> named = xaml.Descendants().Where(element => element.Attribute(x + "Name") != null)
                .ToDictionary(element => element.Attribute(x + "Name").Value);
            foreach (KeyValuePair<string, string> type in expected)
                foreach (string name in type.Value.Split(' '))
                    Assert.Equal(type.Key + " " + name, named[name].Name.LocalName + " " + name);
            Assert.Equal("Window", xaml.Root.Name.LocalName);
            // Counts the direct children of the Rotation combo box, so it counts its inline items,
            // not nested content.
            Assert.Equal(5, named["Rotation"].Elements().Count());
            Assert.Equal("Title", named["Games"].Attribute("DisplayMemberPath").Value);
            // The sequence comparison is ordered, so the scale transform must come before the
            // rotation inside DeviceArt's group.
            Assert.Equal(new[] { "ScaleTransform", "RotateTransform" },
                named["DeviceArt"].Descendants().Single(element => element.Name.LocalName == "TransformGroup").Elements().Select(element => element.Name.LocalName));
            // The window's implicit styles, which the Phone setup dialog merges too, give buttons and checkboxes light text.
            XNamespace wpf = xaml.Root.Name.Namespace;
            // Styles are keyed by TargetType, so every style needs one and two styles may not
            // share a target. Every child of a style is read as a setter with Property and Value
            // attributes.
            Dictionary<string, Dictionary<string, string>> styles = xaml.Root.Element(wpf + "Window.Resources").Elements(wpf + "Style")
                .ToDictionary(style => style.Attribute("TargetType").Value,
                    style => style.Elements().ToDictionary(setter => setter.Attribute("Property").Value, setter => setter.Attribute("Value").Value));
            Assert.Equal("#E6EDE7", styles["Button"]["Foreground"]);
            Assert.Equal("#E6EDE7", styles["CheckBox"]["Foreground"]);
        }
    }
}
