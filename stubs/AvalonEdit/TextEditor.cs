// Stand-in for AvalonEdit's TextEditor: a plain-text code editor (a monospace, multi-line TextBox
// inside a TextArea) with a bindable Text and a TextChanged event. No syntax highlighting.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(TextEditor),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextPropertyChanged));

        public TextEditor()
        {
            FontFamily = new FontFamily("Consolas");
            Focusable = true;
            IsTabStop = false;
            TextArea = new TextArea();
            TextArea.Box.TextChanged += Box_TextChanged;
            Content = TextArea;
        }

        public TextArea TextArea { get; }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>Raised after every change of the text, typed or set.</summary>
        public event EventHandler TextChanged;

        private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = ((TextEditor)d).TextArea.Box;
            var text = (string)e.NewValue ?? "";
            if (box.Text != text)
            {
                box.Text = text;
            }
        }

        private void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Text != TextArea.Box.Text)
            {
                SetCurrentValue(TextProperty, TextArea.Box.Text);
            }
            TextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Focus() on the editor puts the keyboard focus into its text box.</summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this)
            {
                TextArea.Box.Focus();
                e.Handled = true;
            }
        }
    }
}
