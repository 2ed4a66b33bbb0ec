using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolnoRo.WinUI.Pages;

/// <summary>Holds a form column at `maxWidth` while there is room, then lets it follow the scroll viewport when the window is too narrow.</summary>
public static class ColumnFit
{
    public static void Attach(ScrollViewer scroll, FrameworkElement column, double maxWidth)
    {
        void apply(double viewport)
        {
            if (viewport <= 0)
            {
                return;
            }
            column.Width = Math.Min(maxWidth, viewport);
        }
        scroll.SizeChanged += (_, e) => apply(e.NewSize.Width);
        if (scroll.ActualWidth > 0)
        {
            apply(scroll.ActualWidth);
        }
    }
}
