/*
 * Hands the shared Look.Theme to each Control or Window that joins this layer as a direct child.
 */
using Godot;

namespace Brarato.Client;

public partial class ThemedLayer : CanvasLayer
{
    public ThemedLayer() => ChildEnteredTree += Dress;

    static void Dress(Node child)
    {
        if (child is Control control)
        {
            // A child that already has a theme keeps it.
            if (control.Theme is not null) return;
            control.Theme = Look.Theme;
        }
        else if (child is Window window)
        {
            if (window.Theme is not null) return;
            window.Theme = Look.Theme;
        }
    }
}
