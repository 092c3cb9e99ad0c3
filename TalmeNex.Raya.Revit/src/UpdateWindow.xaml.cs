/*
 * Shows update text with three buttons whose captions are supplied by the caller. Each button
 * records its choice in Choice and closes the window, and closing it any other way leaves Choice
 * at Later.
 */
using System.Windows;

namespace TalmeNex.Raya.Revit
{
    public partial class UpdateWindow : Window
    {
        public enum UpdateChoice { Later, Download, Skip }
        public UpdateChoice Choice { get; private set; } = UpdateChoice.Later;

        public UpdateWindow(string main, string content, string btnDownload, string btnLater, string btnSkip)
        {
            InitializeComponent();
            MainText.Text = main;
            ContentText.Text = content;
            BtnDownload.Content = btnDownload;
            BtnLater.Content = btnLater;
            BtnSkip.Content = btnSkip;
        }

        private void OnDownload(object sender, RoutedEventArgs e) { Choice = UpdateChoice.Download; Close(); }
        private void OnLater(object sender, RoutedEventArgs e) { Choice = UpdateChoice.Later; Close(); }
        private void OnSkip(object sender, RoutedEventArgs e) { Choice = UpdateChoice.Skip; Close(); }
    }
}
