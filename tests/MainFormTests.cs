using System.Windows.Forms;
using DrateVik;
using Xunit;

public class MainFormTests
{
    [Fact]
    public void MainFormOpensWithTitleAndMenu()
    {
        using (var form = new MainForm())
        {
            form.Show();
            Application.DoEvents();
            Assert.True(form.Visible);
            Assert.Equal("DrateVik", form.Text);
            Assert.Equal(new[] { "&File", "&Edit", "&View", "&Tools" },
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<ToolStripItem>(form.MainMenuStrip.Items), i => i.Text)));
        }
    }
}
