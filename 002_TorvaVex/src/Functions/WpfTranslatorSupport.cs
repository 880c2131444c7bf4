using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TorvaVex.Functions
{
    /// <summary>
    /// Puts the texts of one translation group on a window's elements.
    /// </summary>
    public static class WpfTranslatorSupport
    {
        /// <summary>
        /// Each text key of the group that names an element of the window (x:Name) becomes that
        /// element's text, content or header in the current UI language. Elements without a text
        /// keep the one from the XAML.
        /// </summary>
        public static void TranslateWindow(Tg group, Window window)
        {
            Dictionary<string, string> texts;
            try
            {
                texts = Ot.LoadTextKeyOnlineTranslation(Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName, group);
            }
            catch (System.Exception)
            {
                return;
            }
            foreach (KeyValuePair<string, string> text in texts)
            {
                object element = window.FindName(text.Key);
                if (element is TextBlock)
                    ((TextBlock)element).Text = text.Value;
                else if (element is HeaderedContentControl)
                    ((HeaderedContentControl)element).Header = text.Value;
                else if (element is HeaderedItemsControl)
                    ((HeaderedItemsControl)element).Header = text.Value;
                else if (element is ContentControl)
                    ((ContentControl)element).Content = text.Value;
            }
        }
    }
}
