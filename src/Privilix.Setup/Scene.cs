using System.Windows;
using System.Windows.Controls;

namespace Privilix.Setup;

/// <summary>
/// A canvas that an animated scene draws itself on. The scene is composed when the canvas is
/// first loaded, so its loops all start together as the window comes up.
/// </summary>
internal abstract class Scene : Canvas
{
    protected Scene()
    {
        // The scenes draw from about x 36 to 340 and y 10 to 410.
        Width = 376;
        Height = 420;
        Loaded += ComposeOnce;
    }

    /// <summary>Adds the scene's elements, once.</summary>
    protected abstract void Compose();

    /// <summary>Places an element at (x, y), above everything added before it.</summary>
    protected T Add<T>(T element, double x, double y) where T : UIElement
    {
        SetLeft(element, x);
        SetTop(element, y);
        Children.Add(element);
        return element;
    }

    private void ComposeOnce(object sender, RoutedEventArgs e)
    {
        // Loaded comes again whenever the canvas is put back into a tree.
        Loaded -= ComposeOnce;
        Compose();
    }
}
