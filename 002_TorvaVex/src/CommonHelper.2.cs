using System.Windows;

namespace TorvaVex
{
    public static partial class CommonHelper
    {
        /// <summary>Asks the user to go on with the step named; true on Yes.</summary>
        public static bool Get_UserResponse(string step)
        {
            return MessageBox.Show(step + "?", step, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
    }
}
