/*
 * Tests drive three WinForms windows directly: the sequence-number dialog through its Shown event
 * and its accept and cancel buttons, the lock popup through ShowNumbers, ShowLockedNumber and
 * Dismiss with its events logged in order, and the compact history list through row methods that
 * raise request events. Every compact-list test builds its form with CreateCompactForm, which
 * loads entries from CreateEntries through ToQuickList, so row index i holds "t(i+1)" with number
 * i+1. The handlers only record requests and nothing calls RefreshEntries after them, so the rows
 * stay as loaded between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuickClipboard.Tests
{
    /// <summary>
    /// The Edit number dialog, the Ctrl+C lock popup and the compact list. They create controls,
    /// so they need DISPLAY (xvfb-run -a).
    /// </summary>
    public class FormsTests
    {
        [Fact]
        public void NumberDialogReturnsTheNumberOnSaveAndCancelOnCancel()
        {
            AppStringSet strings = AppStrings.ForLanguage("en-US");
            // ShowDialog blocks in its own message loop, so the value change and the click have to
            // run from Shown, once the dialog is up; clicking the AcceptButton ends the dialog
            // with OK.
            using (var form = new SequenceNumberForm(7, strings))
            {
                // Single also checks that the dialog holds exactly one number box at any nesting
                // depth.
                NumericUpDown box = FindControls<NumericUpDown>(form).Single();
                Assert.Equal(7, box.Value);
                form.Shown += delegate
                {
                    box.Value = 12;
                    ((Button)form.AcceptButton).PerformClick();
                };
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                Assert.Equal(12, form.SequenceNumber);
            }
            using (var form = new SequenceNumberForm(3, strings))
            {
                form.Shown += delegate { ((Button)form.CancelButton).PerformClick(); };
                Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            }
        }

        [Fact]
        public void LockPopupReportsTheChosenNumberBeforeItClosesAndClosesOncePerShow()
        {
            using (var popup = new SequenceLockPopupForm())
            {
                var log = new List<string>();
                popup.NumberChosen += (sender, args) => log.Add("chosen " + args.SequenceNumber);
                popup.MenuClosed += delegate { log.Add("closed"); };

                // Dismissing a popup that was never shown adds nothing to the log, as the final
                // expected list shows.
                popup.Dismiss();
                popup.ShowNumbers(new[] { 2, 5, 9 });
                Assert.True(popup.Visible);
                // Clicking the "5" button logs "chosen 5" before "closed"; although Dismiss
                // follows the click, this one show logs a single "closed".
                FindControls<Button>(popup).Single(button => button.Text == "5").PerformClick();
                popup.Dismiss();
                Assert.False(popup.Visible);
                Assert.Equal(new[] { "chosen 5", "closed" }, log);

                // The locked-number view has no number buttons, yet dismissing it still raises
                // MenuClosed once.
                popup.ShowLockedNumber(4, "Already locked");
                Assert.True(popup.Visible);
                Assert.Empty(FindControls<Button>(popup));
                popup.Dismiss();
                Assert.Equal(new[] { "chosen 5", "closed", "closed" }, log);
            }
        }

        [Fact]
        public void CompactListClickCopiesTheRowsEntry()
        {
            ClipboardEntry[] entries = CreateEntries(2);
            using (CompactHistoryForm form = CreateCompactForm(entries))
            {
                var copied = new List<ClipboardEntry>();
                form.CopyRequested += (sender, args) => copied.Add(args.Entry);
                // Row index 1 is the second entry, "t2".
                form.ClickRow(1);
                Assert.Equal(new[] { entries[1] }, copied);
            }
        }

        [Fact]
        public void CompactListAsksForTheOppositeLockAndNeverLocksOne()
        {
            ClipboardEntry[] entries = CreateEntries(3);
            entries[2].IsSequenceLocked = true;
            using (CompactHistoryForm form = CreateCompactForm(entries))
            {
                var requests = new List<string>();
                form.SequenceLockChangedRequested += (sender, args) => requests.Add(args.Entry.Text + "=" + args.Locked);
                // Row 0 holds number 1, which cannot be locked, so it raises nothing; row 1 (t2,
                // unlocked) asks for True and row 2 (t3, locked) asks for False.
                form.ToggleLockAt(0);
                form.ToggleLockAt(1);
                form.ToggleLockAt(2);
                Assert.Equal(new[] { "t2=True", "t3=False" }, requests);
            }
        }

        [Fact]
        public void CompactListDragGivesTheWholeUnlockedOrderAndLeavesLockedRowsOut()
        {
            ClipboardEntry[] entries = CreateEntries(4);
            entries[1].IsSequenceLocked = true;
            using (CompactHistoryForm form = CreateCompactForm(entries))
            {
                var orders = new List<string>();
                form.HistoryOrderChangedRequested += (sender, args) =>
                    orders.Add(string.Join(",", args.OrderedUnlockedEntries.Select(entry => entry.Text)));
                // Traced against the unchanged rows t1,t2,t3,t4 with t2 locked: moving row 3 to 0
                // gives t4,t1,t2,t3, whose unlocked part is t4,t1,t3; moving row 0 to 3 gives
                // t2,t3,t4,t1, hence t3,t4,t1. The test expects no request from moving the locked
                // row 1 or from dropping t1 onto row 1.
                form.MoveRow(3, 0);
                form.MoveRow(0, 3);
                form.MoveRow(1, 3);
                form.MoveRow(0, 1);
                Assert.Equal(new[] { "t4,t1,t3", "t3,t4,t1" }, orders);
            }
        }

        [Fact]
        public void CompactListShowsTheMessageBetweenFiveAndSixOnlyWhenSixExists()
        {
            var message = new AppMessageContent("m", "hello", null, null, null);
            using (CompactHistoryForm form = CreateCompactForm(CreateEntries(5)))
            {
                // The message is applied while only five entries exist and stays pending; the
                // later refresh to six shows it without a second ApplyAppMessage, and null removes
                // it.
                form.ApplyAppMessage(message);
                Assert.False(form.HasAppMessageBetweenFiveAndSix);
                form.RefreshEntries(ToQuickList(CreateEntries(6)));
                Assert.True(form.HasAppMessageBetweenFiveAndSix);
                form.ApplyAppMessage(null);
                Assert.False(form.HasAppMessageBetweenFiveAndSix);
            }
        }

        private static CompactHistoryForm CreateCompactForm(ClipboardEntry[] entries)
        {
            var form = new CompactHistoryForm(AppStrings.ForLanguage("en-US"));
            form.RefreshEntries(ToQuickList(entries));
            return form;
        }

        /// <summary>
        /// Entry i (from 1) has text "t" + i and number i, as the history store's display snapshot
        /// numbers a list with no gaps.
        /// </summary>
        private static ClipboardEntry[] CreateEntries(int count)
        {
            // Enumerable.Range(1, count) makes the first entry "t1" with number 1, so array index
            // i maps to number i + 1.
            return Enumerable.Range(1, count)
                .Select(number => new ClipboardEntry { Text = "t" + number, SequenceNumber = number })
                .ToArray();
        }

        private static IList<QuickListEntry> ToQuickList(ClipboardEntry[] entries)
        {
            // The list number is copied straight from the entry, so rows show the same numbers the
            // entries carry.
            return entries.Select(entry => new QuickListEntry(entry, entry.SequenceNumber)).ToList();
        }

        private static IEnumerable<T> FindControls<T>(Control root) where T : Control
        {
            // Depth-first and lazy: a child is yielded before its own descendants, and nothing is
            // walked until the caller enumerates.
            foreach (Control child in root.Controls)
            {
                if (child is T)
                {
                    yield return (T)child;
                }
                foreach (T descendant in FindControls<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
