/*
 * Builds two client screens in a fresh scene tree and reads back what they draw. The post-raid
 * screen is given a report and its labels are checked. The login screen is checked for its input
 * fields and buttons, looked up by placeholder and node name.
 */
using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.UI;
using Brarato.Game.Common.Net;
using Godot;
using Xunit;

namespace Brarato.Tests;

public class GameClientScreenTests
{
    /// <summary>
    /// Collects the text of every Label below root, searching recursively, including nodes created
    /// in code that have no owner.
    /// </summary>
    static List<string> Texts(Node root) =>
        root.FindChildren("*", "Label", true, false).OfType<Label>().Select(l => l.Text).ToList();

    [Fact]
    public void PostRaidScreenShowsWhatTheReportHolds()
    {
        var tree = new SceneTree();
        var report = new RaidReport("Extracted", "You made it out with the haul.",
            new List<(string Item, int Qty)> { ("steel_plate", 3), ("electronics", 2) }, 4, 125.7f, EndReason.Extracted, null!);
        var screen = new PostRaidScreen { Name = "Report", Report = report };
        tree.Root.AddChild(screen);
        tree.Root.Size = new Vector2I(1280, 720);

        var texts = Texts(screen);
        Assert.Contains("Extracted", texts);
        Assert.Contains("You made it out with the haul.", texts);
        // 125.7 s is 2 min 5.7 s, so the stats label must read 2:05: the fraction is dropped, not
        // rounded up to 2:06.
        Assert.Contains(texts, t => t.Contains("2:05") && t.Contains("kills 4"));
        // Each of the two report items must appear as a non-blank label ending in its quantity.
        Assert.Contains(texts, t => t.TrimStart().Length > 0 && t.EndsWith("×3"));
        Assert.Contains(texts, t => t.TrimStart().Length > 0 && t.EndsWith("×2"));
        // No label in an extracted report may start with ✕.
        Assert.DoesNotContain(texts, t => t.StartsWith("✕"));
    }

    [Fact]
    public void LoginScreenIsBuiltWithItsFields()
    {
        var tree = new SceneTree();
        // Node names matter here because the buttons and URL field below are found by name, not by
        // type.
        var login = new LoginScreen { Name = "Login", Preview = true };
        tree.Root.AddChild(login);

        var fields = login.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToList();
        Assert.Contains(fields, f => f.PlaceholderText == "Callsign" && !f.Secret);
        Assert.Contains(fields, f => f.PlaceholderText == "Password" && f.Secret);
        Assert.NotNull(login.FindChild("ApiUrl", true, false) as LineEdit);
        Assert.Equal("LOG IN", (login.FindChild("Login", true, false) as Button)?.Text);
        Assert.Equal("REGISTER", (login.FindChild("Register", true, false) as Button)?.Text);
    }
}
