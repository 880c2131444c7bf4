/*
 * Event data carrying a page number, which stays 1 until the constructor overwrites it.
 */
using System;

namespace TorvaVex
{
    public class PageChangedEventArgs : EventArgs
    {
        public int Page
        {
            get { return _Page; }
        }
        private int _Page = 1;

        public PageChangedEventArgs(int page)
        {
            _Page = page;
        }
    }
}
