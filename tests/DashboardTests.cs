using System.Windows.Forms;
using Xunit;

namespace Dravevel.Radio.Agent.Tests;

public class DashboardTests
{
    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

    [Fact]
    public void TandemTuneLogsTheFrequencyOrWarnsWhenEmpty()
    {
        using var dashboard = new Dashboard();
        dashboard.Show();
        var log = Find<RichTextBox>(dashboard, "rtbLogs");

        Find<Button>(dashboard, "btnTandemTune").PerformClick();
        Assert.Contains("Please enter a target frequency", log.Text);

        Find<TextBox>(dashboard, "txtTandemFreq").Text = "146.52";
        Find<Button>(dashboard, "btnTandemTune").PerformClick();
        Assert.Contains("secondary tuner lock onto 146.52 MHz", log.Text);
    }
}
