using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>Hangar tab that hosts the in-game menu.</summary>
public partial class SettingsTab : HangarTab
{
	public override void OnShown()
	{
		base.OnShown();
		// Open the menu under this tab unless it is already hosted here;
		// when it closes while this tab is still visible, go back to the previous tab.
		if (!UI.GameMenu.IsOpen || UI.GameMenu.Current.GetParent() != this)
		{
			var host = Screen.OpenMenu(this, true);
			// Closing from OnHidden or after this tab is freed must not switch tabs, so the
			// handler checks validity and visibility first.
			host.TreeExiting += () => { if (GodotObject.IsInstanceValid(this) && IsVisibleInTree()) Screen.ShowPreviousTab(); };
		}
	}
	public override void OnHidden()
	{
		base.OnHidden();
		if (UI.GameMenu.IsOpen && UI.GameMenu.Current.GetParent() == this) UI.GameMenu.Close();
	}
}
