/*
 * Hosts an AvalonEdit editor for the source of a conversion function, kept in step with
 * ConvertFieldValueViewModel.FunctionContent, and offers a small fixed set of completion words.
 * The editor is filled from the view model when the control loads, and the text-changed handler
 * writes each edit back. Typing one of a few trigger letters opens a CompletionWindow, held in one
 * shared field that is cleared when the window closes. Typing a non-alphanumeric character while
 * it is open inserts the selected word. MyCompletionData supplies each word and, on insertion,
 * also overwrites the trigger letter.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SQLServer2MongoDb.Views.Query
{
    /// <summary>
    /// Interaction logic for ConvertFieldValueUserControl.xaml
    /// </summary>
    public partial class ConvertFieldValueUserControl : UserControl
    {
        /// <summary>
        /// The single open completion popup, or null; TextEntering only forwards keys while this is
        /// set, and each Closed handler resets it.
        /// </summary>
        private CompletionWindow completionWindow;
        public ConvertFieldValueUserControl(ConvertFieldValueViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += ConvertFieldValueUserControl_Loaded;
        }

        private void ConvertFieldValueUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as ConvertFieldValueViewModel;
            // Copied once at load; later changes to FunctionContent in the view model are not
            // pushed into the editor by this code.
            functionContentTxt.Text = viewModel.FunctionContent;
            functionContentTxt.TextArea.TextEntering += TextArea_TextEntering;
            functionContentTxt.TextArea.TextEntered += TextArea_TextEntered;
        }

        void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length > 0 && completionWindow != null)
            {
                // A letter or digit keeps filtering the list. Anything else, such as a space, dot
                // or parenthesis, first commits the selected entry and is then typed after it.
                if (!char.IsLetterOrDigit(e.Text[0]))
                {
                    // Whenever a non-alphanumeric character is typed while the completion window is open,
                    // insert the currently selected element.
                    completionWindow.CompletionList.RequestInsertion(e);
                }
            }
            // do not set e.Handled=true - we still want to insert the character that was typed
        }

        /// <summary>
        /// Only the exact single characters C, M/m, r, s, J and t open a popup; every keystroke
        /// first closes an open one, so a trigger letter replaces it. Case matters: "c" or "R" do
        /// not trigger completion.
        /// </summary>
        void TextArea_TextEntered(object sender, TextCompositionEventArgs e)
        {
            if (completionWindow != null && completionWindow.IsVisible)
                completionWindow.Close();

            if (e.Text == "C")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("Collection"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };

                return;
            }

            if (e.Text == "M" || e.Text == "m")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("MongoDb"));
                data.Add(new MyCompletionData("mongoData"));
                data.Add(new MyCompletionData("mongoValue"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };

                return;
            }

            if (e.Text == "r")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("rowData"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };

                return;
            }

            if (e.Text == "s")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                IList<ICompletionData> data = completionWindow.CompletionList.CompletionData;
                data.Add(new MyCompletionData("subQuery"));
                data.Add(new MyCompletionData("subQueries"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };

                return;
            }

            if (e.Text == "J")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                // Widened so the long entry fits; the other popups keep the width CompletionWindow
                // gives them.
                completionWindow.Width = 200;
                completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("JsonConvert.SerializeObject"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
                return;
            }
            if (e.Text == "t")
            {
                completionWindow = new CompletionWindow(functionContentTxt.TextArea);
                completionWindow.CompletionList.CompletionData.Add(new MyCompletionData("throw new Exception"));
                completionWindow.Show();
                completionWindow.Closed += delegate
                {
                    completionWindow = null;
                };
                return;
            }
        }

        /// <summary>
        /// Pushes the whole editor text into FunctionContent on every edit, so the view model holds
        /// the current function body.
        /// </summary>
        private void TextEditor_TextChanged(object sender, EventArgs e)
        {
            (this.DataContext as ConvertFieldValueViewModel).FunctionContent = functionContentTxt.Text;
        }

        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click anywhere on the surrounding border gives the editor keyboard focus, so
            // typing works without hitting the text area exactly.
            functionContentTxt.Focus();
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // Scrolls by the raw wheel delta: one notch forward, usually 120, moves an offset of
            // 300 to 180. Marking the event handled keeps the inner editor from scrolling as well.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }

    /// <summary>
    /// One plain text entry for the completion list: no icon, the same priority for every entry,
    /// and the text itself as the displayed content.
    /// </summary>
    public class MyCompletionData : ICSharpCode.AvalonEdit.CodeCompletion.ICompletionData
    {
        public MyCompletionData(string text)
        {
            this.Text = text;
        }

        public System.Windows.Media.ImageSource Image
        {
            get { return null; }
        }

        public string Text { get; private set; }

        // Use this property if you want to show a fancy UIElement in the list.
        public object Content
        {
            get { return this.Text; }
        }

        public object Description
        {
            get { return "Description for " + this.Text; }
        }

        public double Priority
        {
            get { return 1; }
        }

        public void Complete(ICSharpCode.AvalonEdit.Editing.TextArea textArea, ICSharpCode.AvalonEdit.Document.ISegment completionSegment, EventArgs insertionRequestEventArgs)
        {
            // The segment starts where the window opened, just after the trigger letter, so it is
            // widened one character back. Typing r at offset 10 and then ow gives a segment at 11
            // of length 2, so offsets 10 to 12, "row", become "rowData".
            textArea.Document.Replace(completionSegment.Offset - 1, completionSegment.Length + 1, this.Text);
        }
    }
}
