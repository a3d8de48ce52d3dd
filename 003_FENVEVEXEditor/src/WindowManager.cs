/*
 * Shows a window modally over an owner, which is either the given parent or the active window or
 * loaded main window. Once the dialog has rendered, it is centred on that owner and brought to the
 * front. Owners that implement the interface show their overlay grid while the dialog is open and
 * hide it after it closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FENVEVEX.Editor
{
    public static class WindowManager
    {
        public static void ShowDialog(Window parent, Window dialog)
        {
            if (parent == null)
                parent = FensterErmitteln();
            dialog.Owner = parent;

            dialog.ContentRendered += (sender, args) =>
            {
                // With no parent, no active window and no loaded main window, the owner stays null
                // and the dialog keeps its default placement.
                if (dialog.Owner != null)
                {
                    dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                    // A maximized owner keeps its restored Left, Top, Width and Height, so its shown
                    // position is taken from the screen and its size from ActualWidth/ActualHeight.
                    var ownerTopLeft = dialog.Owner.WindowState == WindowState.Maximized
                        ? PresentationSource.FromVisual(dialog.Owner).CompositionTarget.TransformFromDevice.Transform(dialog.Owner.PointToScreen(new Point(0, 0)))
                        : new Point(dialog.Owner.Left, dialog.Owner.Top);
                    // Example: an owner at Left 100 that is 800 wide and a 400-wide dialog give
                    // Left = 100 + (800 − 400) / 2 = 300.
                    dialog.Left = ownerTopLeft.X + (dialog.Owner.ActualWidth - dialog.ActualWidth) / 2;
                    dialog.Top = ownerTopLeft.Y + (dialog.Owner.ActualHeight - dialog.ActualHeight) / 2;
                    // Setting Topmost and clearing it again raises the dialog above other windows
                    // without keeping it pinned there.
                    dialog.Topmost = true;
                    dialog.Topmost = false;
                    dialog.Activate();
                    dialog.Focus();
                }
            };

            if (parent is IAbdunkelbaresFenster abdunkelbaresFenster)
                abdunkelbaresFenster.FensterAbdunkeln.Visibility = Visibility.Visible;

            // This call blocks until the dialog closes, so the overlay is collapsed only
            // afterwards.
            dialog.ShowDialog();

            if (parent is IAbdunkelbaresFenster abgedunkeltesFenster)
                abgedunkeltesFenster.FensterAbdunkeln.Visibility = Visibility.Collapsed;
        }

        private static Window FensterErmitteln()
        {
            Window parent = Application.Current.Windows
                .OfType<Window>()
                .Where(w => w.IsActive)
                .OrderByDescending(w => w.Owner != null)
                .FirstOrDefault();

            if (parent == null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded)
                parent = Application.Current.MainWindow;
            return parent;
        }
    }

    public interface IAbdunkelbaresFenster
    {
        Grid FensterAbdunkeln { get; }
    }
}
