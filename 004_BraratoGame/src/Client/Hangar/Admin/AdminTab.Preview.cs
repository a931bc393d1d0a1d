using Godot;

namespace Brarato.Game.Client.Hangar.Admin;

public partial class AdminTab : HangarTab
{
    /// <summary>Dev hook (--admin-preview): lays the admin page over the hangar without the staff probe; the server still checks every call.</summary>
    public static void DevPreview(HangarScreen screen)
    {
        if (screen.GetNodeOrNull("AdminPreview") != null) return;
        var tab = new AdminTab { Name = "AdminPreview", Screen = screen };
        tab.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        screen.AddChild(tab);
    }
}
