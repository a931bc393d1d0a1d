using System.Runtime.CompilerServices;
using Brarato.Net;
using res = Godot.Resource;
using G = Godot;

namespace Brarato.Client;

/// <summary>
/// A translation that asks the client for the name of each message, so things the server defines are
/// shown by their names.
///
/// Added to the translation server the first time names are learned; each time, the scene tree is told
/// that translations changed, so shown text is looked up again.
/// </summary>
public partial class KnownNames : G.Translation
{
    private GameClient _client = null!;
    private bool _added;

    public void Initialize(GameClient client) => _client = client;

    public override G.StringName _GetMessage(G.StringName srcMessage, G.StringName context)
        => (G.StringName)_client.Named((string)srcMessage);

    public void Learned(G.SceneTree tree)
    {
        // Registers only once, under the current locale, so lookups reach it.
        if (!_added) { Locale = G.TranslationServer.GetLocale(); G.TranslationServer.AddTranslation(this); _added = true; }
        // Makes existing text look its name up again.
        tree.Root.PropagateNotification((int)G.Node.NotificationTranslationChanged);
    }
}
