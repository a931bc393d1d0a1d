/*
 * Tests check small client helpers. ProblemText turns a problem JSON body and an HTTP status into
 * text for the player. JwtSubject reads the sub claim of a token. DisplaySettings.ApplyTo must
 * leave screen-space indirect lighting off on an environment that has it disabled, even when its
 * level is raised.
 */
using System;
using System.Text;
using System.Text.Json.Nodes;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Xunit;

namespace Brarato.Tests;

public class GameClientUiTests
{
    [Fact]
    public void ApiProblemsReadAsActionableText()
    {
        var known = JsonNode.Parse("""{"code":"invalid_credentials","detail":"bad"}""");
        // A known code maps to a fixed sentence, and its detail is not shown.
        Assert.Equal("Wrong callsign or password.", ApiClient.ProblemText(known, 401));

        var validation = JsonNode.Parse("""{"title":"One or more validation errors occurred.","errors":{"Name":["too short","taken"]}}""");
        // Validation problems print the title, then one bullet line per field, with that field's
        // messages joined by "; ".
        Assert.Equal("One or more validation errors occurred.\n• Name: too short; taken", ApiClient.ProblemText(validation, 400));

        // With no body, the text falls back to "HTTP" followed by the status.
        Assert.Equal("HTTP 502", ApiClient.ProblemText(null, 502));
    }

    [Fact]
    public void PlayerIdComesFromTheTokenSubject()
    {
        // Builds base64url as JWT segments use it: padding stripped, '+' turned into '-' and '/'
        // into '_'.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var jwt = B64("""{"alg":"none"}""") + "." + B64("""{"sub":"3f2a","name":"ace"}""") + ".sig";
        Assert.Equal("3f2a", ApiClient.JwtSubject(jwt));
        Assert.Null(ApiClient.JwtSubject("not-a-token"));
    }

    [Fact]
    public void AnEnvironmentWithoutIndirectLightKeepsItOffWhenTheSettingIsOn()
    {
        var levels = DisplaySettings.Levels;
        // Levels is shared, so the old SSIL level is saved here and put back in finally. This
        // keeps the raised level 2 from leaking into other tests.
        int was = levels[(int)DisplaySettings.Gfx.Ssil];
        levels[(int)DisplaySettings.Gfx.Ssil] = 2;
        try
        {
            var env = new Godot.Environment { SsilEnabled = false };
            DisplaySettings.ApplyTo(new Godot.WorldEnvironment { Environment = env });
            Assert.False(env.SsilEnabled);
        }
        finally { levels[(int)DisplaySettings.Gfx.Ssil] = was; }
    }
}
