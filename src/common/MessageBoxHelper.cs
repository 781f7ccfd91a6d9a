using System.Windows;

namespace SuperVpn.common
{
    /// <summary>
    /// Message boxes over a window. They may be called from any thread: the box is shown on the
    /// owner's Dispatcher.
    /// </summary>
    public static class MessageBoxHelper
    {
        public static void ShowError(Window owner, string text)
        {
            Show(owner, text, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowInfo(Window owner, string text)
        {
            Show(owner, text, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void ShowWarning(Window owner, string text)
        {
            Show(owner, text, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// True when the user answers OK.
        /// </summary>
        public static bool ShowConfirm(Window owner, string text)
        {
            MessageBoxResult result = Show(owner, text, MessageBoxButton.OKCancel, MessageBoxImage.Question);
            return result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
        }

        private static MessageBoxResult Show(Window owner, string text, MessageBoxButton button, MessageBoxImage icon)
        {
            return owner.Dispatcher.Invoke(() =>
                MessageBox.Show(owner, text, LanguageHelper.Instance().GetTranslation("086"), button, icon));
        }
    }
}
