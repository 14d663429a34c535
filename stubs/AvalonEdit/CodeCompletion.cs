// Stand-in for AvalonEdit's code completion: CompletionWindow is a small borderless window under
// the caret listing CompletionList.CompletionData, none selected. While it is open, Up/Down move the
// selection, Enter/Tab or a double click insert the selected item (with none, Enter/Tab close it and
// reach the editor), Escape closes it; it also closes when the caret moves before the place it
// opened at or the editor loses focus.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
    public interface ICompletionData
    {
        /// <summary>What the list shows for the item.</summary>
        object Content { get; }

        /// <summary>Puts the item into the document in place of completionSegment.</summary>
        void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
    }

    public class CompletionList : ListBox
    {
        private readonly CompletionWindow _window;

        internal CompletionList(CompletionWindow window)
        {
            _window = window;
            DisplayMemberPath = "Content";
            ItemsSource = CompletionData;
            MouseDoubleClick += (sender, e) =>
            {
                RequestInsertion(e);
                _window.TextArea.Box.Focus();
            };
        }

        public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();

        /// <summary>
        /// Completes the selected item over the text typed since the window opened (from the
        /// caret offset at opening to the caret now) and closes the window. The window is closed
        /// first, so the edit is not taken for the caret leaving the completed text.
        /// </summary>
        public void RequestInsertion(EventArgs e)
        {
            var item = SelectedItem as ICompletionData;
            var textArea = _window.TextArea;
            var segment = new TextSegment(_window.StartOffset, textArea.CaretOffset - _window.StartOffset);
            _window.Close();
            if (item != null)
            {
                item.Complete(textArea, segment, e);
            }
        }
    }

    public class CompletionWindow : Window
    {
        internal readonly TextArea TextArea;
        internal readonly int StartOffset;

        public CompletionWindow(TextArea textArea)
        {
            TextArea = textArea;
            StartOffset = textArea.CaretOffset;
            CompletionList = new CompletionList(this);
            Content = CompletionList;
            Width = 175;
            MaxHeight = 200;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Owner = GetWindow(textArea);
            PlaceUnderCaret();

            textArea.PreviewKeyDown += TextArea_PreviewKeyDown;
            textArea.LostKeyboardFocus += TextArea_LostKeyboardFocus;
            textArea.Box.SelectionChanged += Box_SelectionChanged;
        }

        public CompletionList CompletionList { get; }

        private void PlaceUnderCaret()
        {
            var box = TextArea.Box;
            var source = PresentationSource.FromVisual(box);
            if (source == null)
            {
                return;
            }
            box.UpdateLayout();
            var caret = box.GetRectFromCharacterIndex(box.CaretIndex);
            if (!caret.IsEmpty)
            {
                var point = source.CompositionTarget.TransformFromDevice.Transform(box.PointToScreen(caret.BottomLeft));
                Left = point.X;
                Top = point.Y;
            }
        }

        private void TextArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    break;
                case Key.Up:
                case Key.Down:
                    var index = CompletionList.SelectedIndex + (e.Key == Key.Up ? -1 : 1);
                    if (index >= 0 && index < CompletionList.Items.Count)
                    {
                        CompletionList.SelectedIndex = index;
                        CompletionList.ScrollIntoView(CompletionList.SelectedItem);
                    }
                    break;
                case Key.Enter:
                case Key.Tab:
                    if (CompletionList.SelectedItem == null)
                    {
                        Close();
                        return;
                    }
                    CompletionList.RequestInsertion(e);
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        private void TextArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // A click into this window's list keeps it open.
            var newFocus = e.NewFocus as DependencyObject;
            if (newFocus == null || GetWindow(newFocus) != this)
            {
                Close();
            }
        }

        private void Box_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (TextArea.CaretOffset < StartOffset)
            {
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            TextArea.PreviewKeyDown -= TextArea_PreviewKeyDown;
            TextArea.LostKeyboardFocus -= TextArea_LostKeyboardFocus;
            TextArea.Box.SelectionChanged -= Box_SelectionChanged;
            base.OnClosed(e);
        }
    }
}
