// Stand-in for ServerPlatform's ContextSwitcher: holds the window whose context a caller works in.
using System.Windows;

namespace ServerPlatform
{
    public class ContextSwitcher
    {
        public Window Owner { get; set; }
    }
}
