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

        private static ListView FindList(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                ListView list = child as ListView ?? FindList(child);
                if (list != null)
                {
                    return list;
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
                ListView list = FindList(form);
                list.Items[1].Selected = true;
                var copied = new List<ClipboardEntry>();
                var deleted = new List<ClipboardEntry>();
                var locks = new List<SequenceLockChangedEventArgs>();
                var orders = new List<IList<ClipboardEntry>>();
                form.CopyRequested += (sender, args) => copied.Add(args.Entry);
                form.DeleteRequested += (sender, args) => deleted.Add(args.Entry);
                form.SequenceLockChangedRequested += (sender, args) => locks.Add(args);
                form.HistoryOrderChangedRequested += (sender, args) => orders.Add(args.OrderedUnlockedEntries);

                Press(list, Keys.Return);
                Press(list, Keys.Delete);
                Press(form, Keys.Control | Keys.L);
                Press(form, Keys.Alt | Keys.Down);
                Press(form, Keys.Control | Keys.D3);

                Assert.Same(entries[1], Assert.Single(copied));
                Assert.Same(entries[1], Assert.Single(deleted));
                SequenceLockChangedEventArgs lockRequest = Assert.Single(locks);
                Assert.Same(entries[1], lockRequest.Entry);
                Assert.True(lockRequest.Locked);
                Assert.Equal(new[] { "newest", "oldest", "middle" }, Assert.Single(orders).Select(entry => entry.Text));
                Assert.Equal("help", form.CurrentPageKey);
                form.CloseForExit();
            }
        }
    }
}
