// Stand-in for AvalonEdit's TextEditor: a plain-text code editor (a monospace, multi-line TextBox
// inside a TextArea) with its Text and a TextChanged event. No syntax highlighting.
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : UserControl
    {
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
            get { return TextArea.Box.Text; }
            set { TextArea.Box.Text = value ?? ""; }
        }

        /// <summary>Raised after every change of the text, typed or set.</summary>
        public event EventHandler TextChanged;

        private void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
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
