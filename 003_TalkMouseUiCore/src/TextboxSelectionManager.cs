/*
 * Keeps a text box's committed text apart from a temporary word shown on top of it, and tracks
 * where new words go. SetTemporaryContent shows the committed text with a word inserted at the
 * stored caret, or in place of the selection, and selects that word. CommitContent then fixes
 * either the given text or the box's current text as the new base. UpdateCaret records the caret
 * and whether it is at the end; ScrollToCaret and PutWordAtCaret both rely on that record.
 */
using System.Windows.Controls;

namespace TalkMouseUiCore {
    public class TextboxSelectionManager {
        TextBox textBoxRef;
        int caretIndex;
        string committedContent;
        /// <summary>
        /// Starts true, so until UpdateCaret records a position, words are appended to the end.
        /// </summary>
        bool isCaretAtEnd = true;
        public TextboxSelectionManager(ref TextBox textBoxRef) {
            this.textBoxRef = textBoxRef;
            committedContent = this.textBoxRef.Text;
        }
        public void SetTemporaryContent(string content = "") {
            // PutWordAtCaret can change the selection and the Text assignment replaces the
            // content, so the start is cached first. For example, with committed "abc", caret 3
            // and word "de", the box shows "abcde" with "de" selected.
            int caretIndexCache = textBoxRef.SelectionStart;
            textBoxRef.Text = PutWordAtCaret(content);
            textBoxRef.SelectionStart = caretIndexCache;
            textBoxRef.SelectionLength = Math.Min(content.Length, textBoxRef.Text.Length);
            ScrollToCaret();
        }
        /// <summary>
        /// Empty content without isClear adopts whatever the box shows. Empty content with isClear
        /// empties both the committed text and the box.
        /// </summary>
        public string CommitContent(string content = "", bool isClear = false) {
            if (content.Length == 0 && !isClear) {
                committedContent = textBoxRef.Text;
                return committedContent;
            }
            committedContent = content;
            textBoxRef.Text = committedContent;
            ScrollToCaret();
            return committedContent;
        }
        void ScrollToCaret() {
            if (isCaretAtEnd) {
                textBoxRef.ScrollToEnd();
            }
            else {
                textBoxRef.ScrollToLine(textBoxRef.GetLineIndexFromCharacterIndex(caretIndex));
            }
        }
        public void UpdateCaret(bool isRecognizing = false) {
            if (isRecognizing) {
                // If the box reports caret 0 while a nonzero position is recorded, the caret is
                // put back at the end or at that position.
                if (textBoxRef.CaretIndex == 0 && caretIndex > 0) {
                    textBoxRef.CaretIndex =
                        isCaretAtEnd ? textBoxRef.Text.Length : caretIndex;
                }
                return;
            }
            caretIndex = textBoxRef.CaretIndex;
            // For example, "hello" with caret 5 counts as at the end, and caret 2 does not.
            isCaretAtEnd = caretIndex >= textBoxRef.Text.Length;
        }
        /// <summary>
        /// For example, after inserting a 3-character word at index 2, an increment of 3 moves the
        /// caret to 5.
        /// </summary>
        public void IncrementCaret(int increment) {
            caretIndex += increment;
            textBoxRef.CaretIndex = caretIndex;
        }
        public string PutWordAtCaret(string word) {
            if (isCaretAtEnd) {
                return committedContent + word;
            }
            if (textBoxRef.SelectedText.Length > 0) {
                string temp = PutWordAtSelection(word);
                // After the replacement, the caret is recorded at the old selection start and the
                // selection is cleared.
                caretIndex = textBoxRef.SelectionStart;
                textBoxRef.SelectionLength = 0;
                return temp;
            }
            // For example, committed "hello", caret 2 and "XY" give "heXYllo".
            return committedContent.Insert(caretIndex, word);
        }
        /// <summary>
        /// Works on the box's current text, not on the committed text. For example, "hello world"
        /// with "world" selected (6 to 11) and the word "there" reaches the end case and returns
        /// "hello there".
        /// </summary>
        public string PutWordAtSelection(string word) {
            int selStart = textBoxRef.SelectionStart;
            int selEnd = selStart + textBoxRef.SelectionLength;
            if (selStart == 0 && selEnd == textBoxRef.Text.Length) {
                return word;
            }
            if (selStart == 0) {
                return word + textBoxRef.Text.Substring(selEnd, textBoxRef.Text.Length - selEnd);
            }
            if (selEnd >= textBoxRef.Text.Length) {
                return textBoxRef.Text.Substring(0, textBoxRef.SelectionStart) + word;
            }
            string prefix = textBoxRef.Text.Substring(0, textBoxRef.SelectionStart);
            string suffix = textBoxRef.Text.Substring(
                selEnd,
                textBoxRef.Text.Length - selEnd
            );
            return prefix + word + suffix;
        }
        public bool HasContent() {
            return textBoxRef.Text.Length > 0;
        }
    }
}
