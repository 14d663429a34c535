using System.Windows;

namespace SQLServer2MongoDb.Helpers
{
    /// <summary>
    /// Helper for handling all assisting needs within the different TextBox styles e.g.
    /// </summary>
    public class TextBoxHelper
    {
        /// <summary>
        /// Registered with no metadata, so the hint defaults to null and the radius to a zero
        /// CornerRadius; styles read them.
        /// </summary>
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached("Hint", typeof(string), typeof(TextBoxHelper), null);
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(TextBoxHelper), null);

        /// <summary>
        /// Gets the hint of the assigned control.
        /// </summary>
        public static string GetHint(UIElement control)
        {
            return (string)control.GetValue(HintProperty);
        }
        /// <summary>
        /// Sets the hint of the assigned control.
        /// </summary>
        public static void SetHint(UIElement control, string value)
        {
            control.SetValue(HintProperty, value);
        }

        /// <summary>
        /// Gets the corner radius of the border.
        /// </summary>
        public static CornerRadius GetCornerRadius(UIElement control)
        {
            return (CornerRadius)control.GetValue(CornerRadiusProperty);
        }
        /// <summary>
        /// Sets the corner radius of the border.
        /// </summary>
        public static void SetCornerRadius(UIElement control, CornerRadius value)
        {
            control.SetValue(CornerRadiusProperty, value);
        }
    }
}
