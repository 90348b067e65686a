using System.Windows.Forms;
using Xunit;

namespace JetTrack.Tests;

[Collection("window")]
public class StartTests
{
    [Fact]
    public void LoginWindowShowsEachFailureAndAcceptsThePilot()
    {
        TestSite.Start();
        using var login = new LoginForm();
        login.Show();

        App.Run(login.LoginAsync());
        Assert.Equal("Enter pilot and password", login._statusLabel.Text);

        login._pilotText.Text = "VTC1001";
        login._passwordText.Text = "wrong";
        App.Run(login.LoginAsync());
        Assert.StartsWith("Login failed: ", login._statusLabel.Text);
        Assert.Null(login.Context);

        login._passwordText.Text = "letmein";
        App.Run(login.LoginAsync());
        Assert.Equal(DialogResult.OK, login.DialogResult);
        Assert.Equal(1001, login.Context!.PilotId);
        Assert.Equal("VTC1001", login.Context.PilotCode);
    }

    [Fact]
    public void MainWindowOpensWithTheBookedFlightsAndItsButtonsLaidOut()
    {
        using var app = new App();
        var site = TestSite.Post("/index.php/JetTrack/flightcontext", new { pilot_id = 1001, session_key = app.Get<string>("_velratecSessionKey"), list_only = true });
        Assert.Equal(site.GetProperty("bids").GetArrayLength(), app.Get<System.Collections.IList>("_flightOptions").Count);
        var bar = app.Get<Panel>("_actionBar");
        var lefts = bar.Controls.OfType<JetButton>().Select(b => b.Left).ToList();
        Assert.Equal(5, lefts.Distinct().Count());
        var buttons = bar.Controls.OfType<JetButton>().OrderBy(b => b.Left).ToList();
        for (var i = 1; i < buttons.Count; i++)
            Assert.True(buttons[i].Left >= buttons[i - 1].Right, buttons[i].Text + " overlaps " + buttons[i - 1].Text);
        Assert.Contains("connected", app.Get<Label>("_velratecIndicatorLabel").Text);
    }
}
