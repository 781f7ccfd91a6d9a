/*
 * Shows the language list, and on a pick it applies and saves that language, then tells the
 * listener and closes.
 */
using System.Windows;
using System.Windows.Controls;
using SuperVpn.common;

namespace SuperVpn
{
    /// <summary>
    /// Lists the languages; choosing one sets it, raises LanguageSelected and closes.
    /// </summary>
    public partial class LanguageWindow : Window
    {
        public event MainWindow.LanguageSelectedCallback LanguageSelected;

        public LanguageWindow()
        {
            InitializeComponent();

            // The items are the dictionary's KeyValuePair entries, which is why the selection
            // handler pattern-matches on that type and uses its Key, the language code.
            this.LanguageList.ItemsSource = LanguageHelper.Languages;
        }

        private void LanguageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.LanguageList.SelectedItem is KeyValuePair<string, string> language)
            {
                // SetLanguage loads the texts and saves the choice before the event fires, so
                // handlers already read the new language.
                LanguageHelper.Instance().SetLanguage(language.Key);
                LanguageSelected?.Invoke();
                this.Close();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
