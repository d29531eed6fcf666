// Stand-in for the MahApps.Metro UI library, which no package registry here serves. It holds only
// what the main app uses (its window, tab control and tab item, and the message and progress
// dialogs), each done for real with plain WPF.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// An empty subclass: none of the MahApps.Metro window styling or behaviour is here, so it acts
    /// as a plain WPF Window.
    /// </summary>
    public class MetroWindow : Window
    {
    }

    public class MetroAnimatedSingleRowTabControl : TabControl
    {
    }

    public class MetroTabItem : TabItem
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    /// <summary>
    /// Only two results here; MahApps.Metro also has Canceled and auxiliary-button results.
    /// </summary>
    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
    }

    /// <summary>
    /// The dialogs are modal to their window: it is disabled while one is open.
    /// </summary>
    public static class DialogManager
    {
        /// <summary>
        /// Opens a separate owned window and disables the owner, where MahApps.Metro draws the
        /// dialog as an overlay inside the window itself; closing that window from its title bar
        /// gives Negative.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            var result = new TaskCompletionSource<MessageDialogResult>();
            var dialog = new DialogWindow(window, title, message);
            dialog.AddButton(settings.AffirmativeButtonText, () => result.TrySetResult(MessageDialogResult.Affirmative));
            if (style == MessageDialogStyle.AffirmativeAndNegative)
                dialog.AddButton(settings.NegativeButtonText, () => result.TrySetResult(MessageDialogResult.Negative));
            dialog.Closed += (sender, e) => result.TrySetResult(MessageDialogResult.Negative);
            dialog.Show();
            return result.Task;
        }

        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message)
        {
            var dialog = new DialogWindow(window, title, message);
            var controller = new ProgressDialogController(dialog);
            // The bar is always indeterminate here, and the controller has no way to set a
            // progress value as the MahApps.Metro one does.
            dialog.Buttons.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 200, Height = 12, Margin = new Thickness(6) });
            controller.CancelButton = dialog.AddButton(new MetroDialogSettings().NegativeButtonText, controller.Cancel, close: false);
            controller.CancelButton.Visibility = Visibility.Collapsed;
            dialog.Show();
            return Task.FromResult(controller);
        }
    }

    public class ProgressDialogController
    {
        readonly DialogWindow _dialog;
        volatile bool _isCanceled;

        internal ProgressDialogController(DialogWindow dialog)
        {
            _dialog = dialog;
        }

        internal Button CancelButton { get; set; }

        public bool IsCanceled => _isCanceled;

        internal void Cancel()
        {
            _isCanceled = true;
            CancelButton.IsEnabled = false;
        }

        public void SetCancelable(bool value)
        {
            CancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetMessage(string message)
        {
            _dialog.Message.Text = message;
        }

        public Task CloseAsync()
        {
            var closed = new TaskCompletionSource<bool>();
            _dialog.Closed += (sender, e) => closed.TrySetResult(true);
            _dialog.Close();
            return closed.Task;
        }
    }

    /// <summary>
    /// A window over its owner holding the title, the message and a row of buttons.
    /// </summary>
    class DialogWindow : Window
    {
        public DialogWindow(Window owner, string title, string message)
        {
            Owner = owner;
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 320, MaxWidth = 560 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 18, TextWrapping = TextWrapping.Wrap });
            Message = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
            panel.Children.Add(Message);
            Buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            panel.Children.Add(Buttons);
            Content = panel;

            owner.IsEnabled = false;
            Closed += (sender, e) =>
            {
                owner.IsEnabled = true;
                owner.Activate();
            };
        }

        public TextBlock Message { get; }

        public StackPanel Buttons { get; }

        public Button AddButton(string caption, Action pressed, bool close = true)
        {
            var button = new Button { Content = caption, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
            button.Click += (sender, e) =>
            {
                pressed();
                if (close)
                    Close();
            };
            Buttons.Children.Add(button);
            return button;
        }
    }
}
