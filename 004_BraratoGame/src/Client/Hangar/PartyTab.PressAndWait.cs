/*
 * Presses a Godot button from code once it is enabled, then reports whether a caller's condition
 * becomes true in time.
 */
using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Godot;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Brarato.Game.Client.Hangar;

public partial class PartyTab : HangarTab
{
    async Task<bool> PressAndWait(BaseButton b, System.Func<bool> done, double timeout = 10)
    {
        if (!await Until(() => !b.Disabled, 10))
        {
            // The label is blank when b is not a Button.
            Log.Warn("lobby-auto", $"'{(b as Button)?.Text}' disabled: {b.TooltipText}");
            return false;
        }
        // Emitting Pressed runs connected handlers without going through input handling.
        b.EmitSignal(BaseButton.SignalName.Pressed);
        return await Until(done, timeout);
    }
}
