// Stand-in for AvalonEdit's TextDocument and ISegment: the document is the text of the editor's
// TextBox, and Replace edits that text in place (undoable), keeping the caret after text that
// stood before it.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Document
{
    public interface ISegment
    {
        int Offset { get; }

        int Length { get; }
    }

    internal class TextSegment : ISegment
    {
        public TextSegment(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }

        public int Offset { get; }

        public int Length { get; }
    }

    public class TextDocument
    {
        private readonly TextBox _box;

        internal TextDocument(TextBox box)
        {
            _box = box;
        }

        public void Replace(int offset, int length, string text)
        {
            int caret = _box.CaretIndex;
            _box.Select(offset, length);
            _box.SelectedText = text;
            if (caret >= offset + length)
            {
                caret += text.Length - length;
            }
            else if (caret > offset)
            {
                caret = offset + text.Length;
            }
            _box.CaretIndex = caret;
        }
    }
}
