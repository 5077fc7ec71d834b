namespace Wellavik.UI.Controls;

/// <summary>Der Zustand eines Fensters.</summary>
public enum WindowState
{
    Normal,
    Minimiert,
    Maximiert,
    Vollbild,
}
