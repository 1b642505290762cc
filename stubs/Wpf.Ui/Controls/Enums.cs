// Stand-in for the WPF-UI library (package WPF-UI), written from the callers: only what the
// program's files use.
namespace Wpf.Ui.Controls;

/// <summary>The icons of the navigation rail, by name.</summary>
public enum SymbolRegular
{
    /// <summary>A globe.</summary>
    Globe24,

    /// <summary>A star.</summary>
    Star24,

    /// <summary>A clock with a back arrow.</summary>
    History24,

    /// <summary>A person.</summary>
    Person24,

    /// <summary>An eye.</summary>
    Eye24,

    /// <summary>A paint brush.</summary>
    PaintBrush24,

    /// <summary>A cog.</summary>
    Settings24,
}

/// <summary>What a window shows behind its content.</summary>
public enum WindowBackdropType
{
    /// <summary>Only the window's own background.</summary>
    None,
}
