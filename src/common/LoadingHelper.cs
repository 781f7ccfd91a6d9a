using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace SuperVpn.common
{
    /// <summary>
    /// A small window with a text over its owner, from Show until Hide. Call both on the UI thread.
    /// </summary>
    public class LoadingHelper
    {
        public static LoadingHelper Instance { get; } = new LoadingHelper();

        private readonly Dictionary<Window, Window> shown = new Dictionary<Window, Window>();

        public void Show(Window owner, string text)
        {
            this.Hide(owner);
            Window loading = new Window
            {
                Owner = owner,
                Content = new TextBlock { Text = text, Margin = new Thickness(24, 16, 24, 16), Foreground = Brushes.White },
                Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1F, 0x2A, 0x44)),
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
            };
            this.shown[owner] = loading;
            loading.Show();
        }

        /// <summary>
        /// Closes what Show opened over owner. Nothing shown does nothing.
        /// </summary>
        public void Hide(Window owner)
        {
            if (this.shown.Remove(owner, out Window loading))
            {
                loading.Close();
            }
        }
    }
}
