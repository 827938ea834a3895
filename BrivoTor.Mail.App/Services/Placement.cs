using System.Windows;
using BrivoTor.Mail.Core.Settings;

namespace BrivoTor.Mail.App.Services;

/// <summary>
/// Where to put a secondary window: the last place the user left it, or - the first time - over
/// the main window rather than wherever Windows puts a new top-level window.
/// </summary>
public static class Placement
{
    /// <summary>The place a window is now - its restored place if it's maximized.</summary>
    public static WindowPlacement Capture(Window window)
    {
        if (window.WindowState == WindowState.Normal)
        {
            return new WindowPlacement
            {
                Left = window.Left,
                Top = window.Top,
                Width = window.ActualWidth,
                Height = window.ActualHeight,
            };
        }

        var restore = window.RestoreBounds;
        return new WindowPlacement
        {
            Left = restore.Left,
            Top = restore.Top,
            Width = restore.Width,
            Height = restore.Height,
            Maximized = window.WindowState == WindowState.Maximized,
        };
    }

    /// <summary>
    /// Centres the window over the main one, keeping it on a monitor. With WindowStartupLocation
    /// still CenterOwner, WPF centres it over the main window's *restored* bounds - the size it
    /// last had there - which isn't its current size.
    /// </summary>
    public static void OverMainWindow(Window window)
    {
        if (Application.Current.MainWindow is not { IsLoaded: true } main || ReferenceEquals(main, window))
        {
            return;
        }

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // A maximized window's Left and Top are its restored place, so its place on screen is asked for.
        var origin = main.WindowState == WindowState.Maximized
            ? PresentationSource.FromVisual(main)!.CompositionTarget.TransformFromDevice.Transform(main.PointToScreen(new Point()))
            : new Point(main.Left, main.Top);
        window.Left = Clamp(
            origin.X + ((main.ActualWidth - window.Width) / 2),
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenWidth,
            window.Width);
        window.Top = Clamp(
            origin.Y + ((main.ActualHeight - window.Height) / 2),
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenHeight,
            window.Height);
    }

    /// <summary>Monitors come and go; a window saved on one that's gone is off every screen.</summary>
    public static bool IsOnScreen(double left, double top, double width, double height)
    {
        return new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight).IntersectsWith(new Rect(left, top, width, height));
    }

    private static double Clamp(double value, double start, double length, double size)
    {
        return Math.Max(start, Math.Min(value, start + length - size));
    }
}
