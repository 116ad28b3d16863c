/*
 * Backs a dialog for editing a regex category. The user enters base HTML, start and end markers
 * and a pattern; the window shows the cut content, copies fields to the clipboard and opens links
 * in the default browser. Whenever the base text handler fires, the content box is rebuilt through
 * extClass.CutHTML, and that content is what the pattern test matches against. The test button
 * colors the pattern in the rich text box by the match counts of its prefixes, so the user can see
 * how far the pattern still matches. Save sets needSave before closing; Cancel leaves it false.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using System.Net.Sockets;

using System.IO.Compression;

using Microsoft.Win32;





namespace tor2
{
    /// <summary>
    /// Whole-document text access for a RichTextBox. Both methods span ContentStart to ContentEnd,
    /// so they read or replace every paragraph, not the selection.
    /// </summary>
    public static class RichTextBoxExt {
        public static string GetText(this RichTextBox r)
        {
           
            // The text of a full FlowDocument range includes paragraph breaks as line breaks, so a
            // one-line pattern comes back with a trailing newline.
            TextRange tr = new TextRange(r.Document.ContentStart, r.Document.ContentEnd);
            return tr.Text;
        }
        public static void SetText(this RichTextBox r, string text)
        {
           
            TextRange tr = new TextRange(r.Document.ContentStart, r.Document.ContentEnd);
            // Setting Text replaces all blocks with plain text, which drops any coloring applied
            // by testPattern_Click.
            tr.Text = text;
        }

    }

    public partial class ChangeRegex_Category : Window
    {
        /// <summary>
        /// Set only by the Save button. Closing through Cancel or the window frame leaves it false.
        /// </summary>
        public bool needSave = false;

        public ChangeRegex_Category()
        {
            InitializeComponent();
            
        }

        private void b_CopyPattern_Click(object sender, RoutedEventArgs e)
        {
            // Copies the whole pattern document as plain text, so coloring is lost and the
            // trailing paragraph break is included.
            Clipboard.SetText(textBox_Pattern.GetText());
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Opens an online regex tester page in the default browser through the shell.
            System.Diagnostics.Process.Start("http://www.freeformatter.com/regex-tester.html");
        }

        private void b_goUrl_Click(object sender, RoutedEventArgs e)
        {
            Uri _uri;
            // Only absolute http or https addresses are opened. Anything else, such as a relative
            // or file path, is ignored without a message.
            if (Uri.TryCreate(textBox_Url.Text, UriKind.Absolute, out _uri)
                && (_uri.Scheme == Uri.UriSchemeHttp || _uri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(_uri.AbsoluteUri);
            }
        }

        private void b_CopyContent_Click(object sender, RoutedEventArgs e)
        {
            // Empty fields are not copied, so the clipboard keeps its previous contents; the three
            // buttons below follow the same rule.
            if (textBox_Content.Text.Length > 0)
            {
                Clipboard.SetText(textBox_Content.Text);
            }
        }

        private void b_Save_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close, so it is already true when the Closing and Closed
            // events fire.
            needSave = true;
            this.Close();
        }

        private void b_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        

        private void B_CopyPatternStart_Click(object sender, RoutedEventArgs e)
        {
            if (textBox_PatternStart.Text.Length > 0)
            {
                Clipboard.SetText(textBox_PatternStart.Text);
            }
        }

        private void B_CopyPatternEnd_Click(object sender, RoutedEventArgs e)
        {
            if (textBox_PatternEnd.Text.Length > 0)
            {
                Clipboard.SetText(textBox_PatternEnd.Text);
            }
        }

        private void B_CopyBaseHTML_Click(object sender, RoutedEventArgs e)
        {
            if (textBox_baseHTML.Text.Length > 0)
            {
                Clipboard.SetText(textBox_baseHTML.Text);
            }
        }

        private void textBox_base_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Rebuilt from all three fields each time this handler fires, so the content follows
            // the latest base text and markers; the cutting itself is done by extClass.CutHTML.
            textBox_Content.Text = extClass.CutHTML(textBox_baseHTML.Text, textBox_PatternStart.Text, textBox_PatternEnd.Text);
        }

        /// <summary>
        /// Walks offsets from offsetEnd down to offsetStart and records the first prefix of the
        /// pattern document that compiles and finds at least one match in the content. That prefix
        /// is the longest such prefix, and it is stored with its match count. At most one entry is
        /// added, and none if no prefix in the window matches.
        /// </summary>
        private void FindBreake(FlowDocument d, int offsetStart, int offsetEnd, int c_new, List<KeyValuePair<int, TextRange>> _ranges)
        {
            // Starting at zero means prefixes with no matches are passed over, and the first
            // non-zero count ends the scan.
            int c_old = 0;
            for (int i = offsetEnd; i >= offsetStart; i--)
            {
                // An offset past the document end gives a null position, and an invalid partial
                // pattern throws from the Regex constructor. Both are caught and that offset is
                // skipped.
                try
                {
                    TextRange _tr = new TextRange(d.ContentStart, d.ContentStart.GetPositionAtOffset(i));
                    // A prefix that opens a group or character class without closing it cannot
                    // compile, so it is skipped without trying. For example, in a(b the last ( is
                    // at 1 and the last ) is -1.
                    if (_tr.Text.LastIndexOf('(') > _tr.Text.LastIndexOf(')'))
                    {
                        continue;
                    }
                    if (_tr.Text.LastIndexOf('[') > _tr.Text.LastIndexOf(']'))
                    {
                        continue;
                    }

                    // Count forces every match to be found. The options are the same as in
                    // testPattern_Click, so counts from both scans are comparable.
                    int c = new Regex(_tr.Text, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled).Matches(
                        textBox_Content.Text).Count;
                    if (c_old != c)
                    {
                        _ranges.Add(new KeyValuePair<int, TextRange>(c, _tr));
                        c_old = c;
                        break;
                    }
                    else
                    {
                        if (c > 100)
                        {
                            break;
                        }
                        continue;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Colors the pattern to show how much of it matches textBox_Content. It cuts the pattern
        /// before each '&lt;', working from the end backwards, and compares the match counts of the
        /// prefixes. Where the count changes, FindBreake looks for the longest matching prefix in
        /// the window between this cut and the previous one.
        /// </summary>
        private void testPattern_Click(object sender, RoutedEventArgs e)
        {
            FlowDocument d = textBox_Pattern.Document;
            // This is a symbol offset, not a character count: element start and end tags count
            // too, so the guard treats 3 or fewer as no text to test.
            int end = d.ContentStart.GetOffsetToPosition(textBox_Pattern.Document.ContentEnd);
            if (end <= 3)
            {
                return;
            }

            List<KeyValuePair<int, TextRange>> _ranges = new List<KeyValuePair<int, TextRange>>();

            int offsetStart;
            string _row;
            int c_old = 0;

            int offsetEnd = end;
            int c_new = 0;


            // Offset 0 is never tried here; the fallback after the loop covers the start of the
            // document.
            for (offsetStart = end - 1; offsetStart > 0; offsetStart--)
            {
                try
                {
                    // The range ends one symbol past offsetStart. Only cuts right before a '<' are
                    // used, and the '<' is dropped, so each prefix ends at a tag boundary.
                    // Example: in <td>(\d+)</td><td>x, the cut before the second <td> gives
                    // <td>(\d+)</td>.
                    _row = new TextRange(d.ContentStart, d.ContentStart.GetPositionAtOffset(offsetStart + 1)).Text;
                    if (_row[_row.Length - 1] != '<')
                    {
                        continue;
                    }
                    _row = _row.Substring(0, _row.Length - 1);

                    if (_row.LastIndexOf('(') > _row.LastIndexOf(')'))
                    {
                        continue;
                    }
                    if (_row.LastIndexOf('[') > _row.LastIndexOf(']'))
                    {
                        continue;
                    }

                    c_new = new Regex(_row, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled).Matches(
                           textBox_Content.Text).Count;
                    // Same count as the previous cut, so the boundary moves here; this keeps the
                    // FindBreake window between two cuts whose counts differ. Because c_old starts
                    // at 0, the first cut with any matches counts as a change.
                    if (c_new == c_old)
                    {
                        offsetEnd = offsetStart;
                        continue;
                    }

                    // найден разделитель
                    FindBreake(d, offsetStart, offsetEnd, c_new, _ranges);
                    // More than 100 matches means the prefix has become too general, so shorter
                    // prefixes are not examined.
                    if (c_new > 100)
                    {
                        break;
                    }
                    offsetEnd = offsetStart;
                    c_old = c_new;
                }
                catch (Exception)
                {
                    continue;
                }
            }

            // Used when no cut gave a change, for example when the pattern has no '<'. The
            // document from its start up to the last boundary is then searched once.
            if (_ranges.Count == 0)
            {
                FindBreake(d, 0, offsetEnd, 0, _ranges);
            }


            // Ascending match count, so the recorded prefix with the fewest matches is colored
            // first.
            _ranges.Sort(delegate(KeyValuePair<int, TextRange> a, KeyValuePair<int, TextRange> b)
            {
                return a.Key.CompareTo(b.Key);
            });

            SolidColorBrush[] _coloring = new SolidColorBrush[]{Brushes.DarkViolet,Brushes.Orange,Brushes.Green,
                                      Brushes.DarkCyan,Brushes.Blue,Brushes.Black};
            int i = 0;
            // Everything starts red. Text beyond every recorded prefix keeps this color and marks
            // the part of the pattern that no longer matches.
            new TextRange(textBox_Pattern.Document.ContentStart, textBox_Pattern.Document.ContentEnd).ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);
            
            // Each range starts at the document start, so a later range repaints the start of
            // earlier ones and leaves nested color bands. At most six ranges are colored; the rest
            // are dropped.
            foreach (KeyValuePair<int, TextRange> _range in _ranges)
            {
                if (i >= _coloring.Length)
                {
                    break;
                }
                _range.Value.ApplyPropertyValue(TextElement.ForegroundProperty, _coloring[i]);
                i++;
            }
        }

        
    }
}
