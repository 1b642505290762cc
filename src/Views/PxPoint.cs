namespace FMBrowser.Views;

/// Physical screen pixels. System.Windows.Point carries no unit — naming the
/// type is what keeps the two apart at call sites.
public readonly record struct PxPoint(int X, int Y);
