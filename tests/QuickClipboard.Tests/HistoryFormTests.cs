/*
 * One test shows the full history window, selects the middle of three entries and sends keys
 * through the controls' own OnKeyDown, checking that each key raises exactly one copy, delete,
 * lock, reorder or page request. Handlers only record, so every request refers to the same
 * selected "middle" entry. Find locates the list and the help guide box by walking the control
 * tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace QuickClipboard.Tests
{
    public sealed class HistoryFormTests
    {
        private static void Press(Control control, Keys keys)
        {
            // The same path a real key takes: the control's OnKeyDown raises the KeyDown the form wired.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new KeyEventArgs(keys) });
        }

        /// <summary>
        /// Returns the first match in depth-first order; a child of type T that fails the predicate
        /// is still searched into.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                T found = child is T && match((T)child) ? (T)child : Find(child, match);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        [Fact]
        public void KeysOnTheListAndTheWindowRaiseTheHistoryRequests()
        {
            var entries = new List<ClipboardEntry>
            {
                new ClipboardEntry { Text = "newest", SequenceNumber = 1 },
                new ClipboardEntry { Text = "middle", SequenceNumber = 2 },
                new ClipboardEntry { Text = "oldest", SequenceNumber = 3 }
            };
            using (var form = new HistoryForm(new AppSettings()))
            {
                form.Show();
                form.ShowHistory(entries);
                // The always-true predicate returns the first ListView in the tree.
                ListView list = Find<ListView>(form, candidate => true);
                list.Items[1].Selected = true;
                // The guide box is found by its accessible name, the default language's HelpCenter
                // string, before its page has been opened.
                RichTextBox guide = Find<RichTextBox>(form, box => box.AccessibleName == AppStrings.ForLanguage(AppSettings.DefaultLanguage).HelpCenter);
                var copied = new List<ClipboardEntry>();
                var deleted = new List<ClipboardEntry>();
                var locks = new List<SequenceLockChangedEventArgs>();
                var orders = new List<IList<ClipboardEntry>>();
                form.CopyRequested += (sender, args) => copied.Add(args.Entry);
                form.DeleteRequested += (sender, args) => deleted.Add(args.Entry);
                form.SequenceLockChangedRequested += (sender, args) => locks.Add(args);
                form.HistoryOrderChangedRequested += (sender, args) => orders.Add(args.OrderedUnlockedEntries);

                // Return and Delete are sent to the list, the other shortcuts to the form itself.
                Press(list, Keys.Return);
                Press(list, Keys.Delete);
                Press(form, Keys.Control | Keys.L);
                // Alt+Down moves "middle" one place down, giving newest, oldest, middle; Ctrl+3
                // switches to the page with key "help".
                Press(form, Keys.Alt | Keys.Down);
                Press(form, Keys.Control | Keys.D3);

                Assert.Same(entries[1], Assert.Single(copied));
                Assert.Same(entries[1], Assert.Single(deleted));
                SequenceLockChangedEventArgs lockRequest = Assert.Single(locks);
                Assert.Same(entries[1], lockRequest.Entry);
                // Locked is True because "middle" holds number 2, which is lockable, and was not
                // yet locked.
                Assert.True(lockRequest.Locked);
                Assert.Equal(new[] { "newest", "oldest", "middle" }, Assert.Single(orders).Select(entry => entry.Text));
                Assert.Equal("help", form.CurrentPageKey);
                // Opening the page creates the guide box's handle, which measures its formatted text.
                Assert.True(guide.IsHandleCreated && guide.Visible);
                // CloseForExit closes the shown window before the using block disposes it.
                form.CloseForExit();
            }
        }
    }
}
