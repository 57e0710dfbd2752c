using System.Windows.Controls;

namespace CalteVel.themes
{
    /// <summary>
    /// Shows that work is under way, without a value.
    /// </summary>
    public class CircularProgressBar : ProgressBar
    {
        public CircularProgressBar()
        {
            IsIndeterminate = true;
        }
    }
}
