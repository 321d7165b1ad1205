/*
 * The shared look: a view built with UiKit lays out its grid inside a card, under its header.
 */
using AttendanceManager.Forms;

namespace AttendanceManager.Tests
{
    public class UiKitTests : TestEnv
    {
        [Fact]
        public void DevicesGridSitsInItsCardUnderTheHeader()
        {
            using var host = new Form { ClientSize = new Size(1000, 700) };
            var view = new frmDevices(new frmMain()) { Dock = DockStyle.Fill };
            host.Controls.Add(view);
            // Laying out the host and then the view applies docking and sizes the children without
            // ever showing the form.
            host.PerformLayout();
            view.PerformLayout();

            var grid = Reflect.Get<DataGridView>(view, "grid");
            var card = grid.Parent;
            // Single fails unless exactly one Panel holds a label with this title.
            var header = view.Controls.OfType<Panel>().Single(p => p.Controls.OfType<Label>().Any(l => l.Text == "Device Management"));
            Assert.Same(view, card.Parent);
            Assert.Equal(DockStyle.Top, header.Dock);
            // The card and the header are both children of the view, so their positions share
            // coordinates.
            Assert.True(card.Top >= header.Bottom);
            // The grid's bounds are relative to the card, so these checks need a margin on both
            // sides and a grid that has not collapsed.
            Assert.True(grid.Left > 0 && grid.Right < card.Width && grid.Height > 100);
        }
    }
}
