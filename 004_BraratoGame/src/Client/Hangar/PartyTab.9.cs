using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Godot;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Brarato.Game.Client.Hangar;

public partial class PartyTab : HangarTab
{
    async Task<bool> Until(System.Func<bool> done, double timeout)
    {
        // Checks only after each 0.1 s timer, so a zero or negative timeout returns false without
        // ever calling done.
        for (double t = 0; t < timeout; t += 0.1)
        {
            await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
            if (done()) return true;
        }
        return false;
    }

    async Task<bool> PressUntil(BaseButton b, System.Func<bool> done, double timeout)
    {
        if (!await Until(() => !b.Disabled, 10))
        {
            Log.Warn("lobby-auto", $"'{(b as Button)?.Text}' disabled: {b.TooltipText}");
            return false;
        }
        // Emitting Pressed directly skips the button's own disabled check, hence the wait above.
        b.EmitSignal(BaseButton.SignalName.Pressed);
        return await Until(done, timeout);
    }
}
