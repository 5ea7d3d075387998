/*
 * Shows a one-button message, an OK/Cancel question and a modeless countdown over the given root's
 * XamlRoot, and hands each caller a Task that finishes when the user answers. Every public method
 * goes through OnUiAsync, so the dialog or popup is built on the UI thread whatever thread the
 * caller is on. The two ContentDialog methods share MakeDialog's scrolling, selectable text body.
 * The countdown opens a Popup instead of a dialog and settles a TaskCompletionSource from either a
 * dispatcher timer or its Cancel button. The root must already have a XamlRoot, because every
 * dialog and popup is placed with it.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace RalviTix.Views;

/// <summary>
/// Dialogs shown over a window's root from any thread: a message with one button, an OK/Cancel
/// question, and a modeless countdown that leaves the window usable while it runs.
/// </summary>
public static class FancyDialog
{
    /// <summary>
    /// The Task completes once the dialog closes; the true result only satisfies OnUiAsync's
    /// Task&lt;T&gt; and is discarded.
    /// </summary>
    public static Task ShowAsync(DispatcherQueue dq, FrameworkElement root,
        string title, string message, string closeText) =>
        OnUiAsync(dq, async () =>
        {
            await MakeDialog(root, title, message, closeText).ShowAsync();
            return true;
        });

    /// <summary>True when the user chose <paramref name="okText"/>.</summary>
    public static Task<bool> ShowOkCancelAsync(DispatcherQueue dq, FrameworkElement root,
        string title, string body, string okText, string cancelText) =>
        OnUiAsync(dq, async () =>
        {
            // The cancel text becomes MakeDialog's close button, so choosing it or pressing Escape
            // gives ContentDialogResult.None, and the method returns false.
            var dlg = MakeDialog(root, title, body, cancelText);
            dlg.PrimaryButtonText = okText;
            dlg.DefaultButton = ContentDialogButton.Primary;
            return await dlg.ShowAsync() == ContentDialogResult.Primary;
        });

    /// <summary>
    /// Counts <paramref name="seconds"/> down in a panel over the window without blocking it.
    /// True when the time ran out, false when the user cancelled.
    /// </summary>
    public static Task<bool> ShowModelessProgressAsync(DispatcherQueue dq, FrameworkElement root,
        string title, string message, int seconds, string cancelText, string belowText) =>
        OnUiAsync(dq, () =>
        {
            var tcs = new TaskCompletionSource<bool>();
            // Maximum is at least 1 so the bar keeps a valid range for a zero or negative count;
            // such counts finish at once further down.
            var bar = new ProgressBar { Minimum = 0, Maximum = Math.Max(seconds, 1) };
            var remaining = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = new Button { Content = cancelText, HorizontalAlignment = HorizontalAlignment.Right };
            var panel = new StackPanel { Spacing = 10, Padding = new Thickness(20), Width = 420 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(bar);
            panel.Children.Add(remaining);
            panel.Children.Add(new TextBlock { Text = belowText, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(cancel);
            var card = new Border
            {
                Child = panel,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = Resource("SurfaceStrokeColorDefaultBrush"),
                Background = Resource("SolidBackgroundFillColorBaseBrush"),
            };
            // Horizontal offset centres the 420-wide card on the root's width at the moment it
            // opens, clamped to 0 when the root is narrower than the card.
            var popup = new Popup
            {
                Child = card,
                XamlRoot = root.XamlRoot,
                HorizontalOffset = Math.Max(0, (root.ActualWidth - 420) / 2),
                VerticalOffset = 48,
            };

            int elapsed = 0;
            var timer = dq.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            // Shows the seconds left as m:ss and never goes below zero; for example, 75 seconds
            // with 10 elapsed shows 1:05.
            void Show() => remaining.Text = TimeSpan.FromSeconds(Math.Max(0, seconds - elapsed)).ToString(@"m\:ss");
            // Both the timeout and Cancel end here; TrySetResult keeps the first outcome if Finish
            // runs a second time.
            void Finish(bool completed)
            {
                timer.Stop();
                popup.IsOpen = false;
                tcs.TrySetResult(completed);
            }
            // Ticks arrive on the dispatcher's thread, so elapsed and the controls are only ever
            // touched on that thread.
            timer.Tick += (_, _) =>
            {
                elapsed++;
                bar.Value = elapsed;
                Show();
                if (elapsed >= seconds) Finish(true);
            };
            cancel.Click += (_, _) => Finish(false);

            Show();
            popup.IsOpen = true;
            // A count of zero or less opens and closes the popup at once and returns true, as if
            // the time had run out.
            if (seconds <= 0) Finish(true); else timer.Start();
            return tcs.Task;
        });

    /// <summary>
    /// The ScrollViewer caps the body at 420 so long messages scroll instead of stretching the
    /// dialog, and selectable text lets the user copy the message.
    /// </summary>
    private static ContentDialog MakeDialog(FrameworkElement root, string title, string message, string closeText) => new()
    {
        Title = title,
        Content = new ScrollViewer
        {
            MaxHeight = 420,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
        },
        CloseButtonText = closeText,
        DefaultButton = ContentDialogButton.Close,
        XamlRoot = root.XamlRoot,
    };

    /// <summary>
    /// Gives null when the app's resources lack the key or hold something other than a Brush; that
    /// border or background is then left unset.
    /// </summary>
    private static Brush? Resource(string key) =>
        Application.Current.Resources.TryGetValue(key, out var v) ? v as Brush : null;

    // Dialogs must be built on the UI thread; callers may be anywhere.
    private static Task<T> OnUiAsync<T>(DispatcherQueue dq, Func<Task<T>> show)
    {
        // Already on the UI thread: the dialog's own task is returned directly.
        if (dq.HasThreadAccess) return show();
        var tcs = new TaskCompletionSource<T>();
        // TryEnqueue returns false once the queue is shut down; the caller's task then fails
        // instead of never completing.
        if (!dq.TryEnqueue(async () =>
            {
                try { tcs.TrySetResult(await show()); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            }))
            tcs.TrySetException(new InvalidOperationException("The window's dispatcher is shut down."));
        return tcs.Task;
    }
}
