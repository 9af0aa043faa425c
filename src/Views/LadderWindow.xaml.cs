/*
 * Hosts a ladder view model in a window that, once loaded, fills the work area's height and places
 * itself to the left of the other loaded ladder windows. Closing the window calls Close on its
 * view model.
 */
using ObtaZo.Models;
using ObtaZo.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ObtaZo.Views;

public partial class LadderWindow : Window
{
    public LadderWindow(Market market)
    {
        InitializeComponent();
        DataContext = new LadderViewModel(market, null, null);
        RegisterFullHeightOnLoad();
    }

    public LadderWindow(LadderViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        RegisterFullHeightOnLoad();
    }

    // ── Snap to full work-area height on first show; stack left of existing windows ──
    private void RegisterFullHeightOnLoad()
    {
        Loaded += (s, e) =>
        {
            var workArea = SystemParameters.WorkArea;
            Height = workArea.Height;
            Top    = workArea.Top;

            var existing = Application.Current.Windows
                .OfType<LadderWindow>()
                .Where(w => w != this && w.IsLoaded)
                .ToList();

            // Falls back to 295 before a width is measured. With a right edge of 1920 and no other
            // ladders, left is 1625, and a second ladder then goes to 1330. Past the left edge,
            // the window wraps back to the right.
            double w     = ActualWidth > 0 ? ActualWidth : 295;
            double left;
            if (existing.Count == 0)
                left = workArea.Right - w;
            else
                left = existing.Min(x => x.Left) - w;
            if (left < workArea.Left) left = workArea.Right - w; // fallback
            Left = left;
        };
    }

    // Allow dragging the window
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws when the left button is no longer pressed, and that exception is
        // swallowed here.
        try { DragMove(); } catch { }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (DataContext is LadderViewModel vm)
        {
            vm.Close();
        }
    }

}
