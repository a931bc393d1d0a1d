/*
 * Sends the tab's two server-side inventory actions: moving a quantity of an item between
 * locations, and repairing a damaged module instance. Each posts a JSON body through EconApi.Act
 * inside Busy with the pressed button, reports the outcome with a toast, and then awaits
 * Data.Refresh.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class InventoryTab
{
    /// <summary>Move/split <paramref name="qty"/> of an item between locations through POST /api/inventory/transfer.</summary>
    public async Task<bool> Transfer(string item, string from, string to, int qty, BaseButton? b = null)
    {
        // Load callers pass Math.Min of the chosen quantity and FreeAmmo, which is zero when the
        // magazines are full. In that case no request is sent and false is returned.
        if (qty <= 0)
        {
            UiToast.Show("Nothing to move: no free space at the destination.", UiTheme.Amber, 4f);
            return false;
        }
        // The flag is set inside the lambda so the result can be returned after Busy completes.
        var ok = false;
        await Busy(b, async () =>
        {
            var r = await EconApi.Act(HttpMethod.Post, "api/inventory/transfer",
                new JsonObject { ["from"] = from, ["to"] = to, ["itemId"] = item, ["quantity"] = qty });
            ok = r.Ok;
            if (r.Ok)
            {
                GameAssets.Play2D(this, "inventory_move", -6f);
                UiToast.Show($"Moved {qty:N0}× {EconItems.Name(item)} → {LocName(to).ToLowerInvariant()}.", UiTheme.Green, 4f);
            }
            else if (EconApi.Missing(r))
            {
                UiToast.Show("Item transfer is not available on this server yet.", UiTheme.Amber, 4f);
            }
            // Refresh runs after success and failure alike, so the tab redraws from the server's
            // current state either way.
            await Data.Refresh();
        });
        return ok;
    }

    /// <summary>Repair a damaged module instance: <c>method</c> ∈ station | kit.</summary>
    private async Task Repair(Entry e, string method, BaseButton b)
    {
        await Busy(b, async () =>
        {
            var payload = new JsonObject { ["method"] = method };
            // Only kit repairs name the item that gets used up. Station repairs send the method
            // alone.
            if (method == "kit")
            {
                payload["kitItemId"] = "repair_kit";
            }
            var r = await EconApi.Act(HttpMethod.Post, $"api/inventory/damaged/{e.InstanceId}/repair", payload);
            if (r.Ok)
            {
                UiToast.Show($"{e.Title} repaired.", UiTheme.Green, 4f);
            }
            await Data.Refresh();
        });
    }
}
