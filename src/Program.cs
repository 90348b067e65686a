/*
 * Starts the program by showing the login dialog. Only when it returns OK with a login context
 * does the main tracking form run with that context; cancelling or closing the dialog ends the
 * program. LoginForm checks the input and signs in through ProbeForm.RequestLoginAsync, and
 * LoadEmbeddedIconAsset finds an embedded icon by path suffix.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JetTrack;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var login = new LoginForm();
        if (login.ShowDialog() != DialogResult.OK || login.Context is null)
            return;
        Application.Run(new ProbeForm(login.Context));
    }

    /// <summary>
    /// An icon embedded in the program under the given path; null when there is none.
    /// </summary>
    internal static Icon? LoadEmbeddedIconAsset(string path)
    {
        var assembly = typeof(Program).Assembly;
        // Path separators become dots to match manifest resource names; e.g. "assets/app.ico"
        // matches the first name ending in "assets.app.ico", ignoring case.
        var suffix = path.Replace('/', '.').Replace('\\', '.');
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        using var stream = name is null ? null : assembly.GetManifestResourceStream(name);
        return stream is null ? null : new Icon(stream);
    }
}

/// <summary>
/// Asks for the pilot and password and signs in to the site; OK once the site accepts them.
/// </summary>
internal sealed class LoginForm : Form
{
    internal readonly TextBox _pilotText = new() { Left = 24, Top = 48, Width = 292 };
    internal readonly TextBox _passwordText = new() { Left = 24, Top = 104, Width = 292, UseSystemPasswordChar = true };
    internal readonly Label _statusLabel = new() { Left = 24, Top = 138, Width = 292, Height = 36, ForeColor = Color.FromArgb(248, 113, 113) };
    private readonly Button _loginButton = new() { Left = 136, Top = 182, Width = 86, Height = 30, Text = "Login" };
    private readonly Button _cancelButton = new() { Left = 230, Top = 182, Width = 86, Height = 30, Text = "Cancel", DialogResult = DialogResult.Cancel };

    public JetTrackLoginContext? Context { get; private set; }

    public LoginForm()
    {
        Text = "Jet Track - Login";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(340, 228);
        Controls.Add(new Label { Left = 24, Top = 26, Width = 292, Text = "Pilot" });
        Controls.Add(_pilotText);
        Controls.Add(new Label { Left = 24, Top = 82, Width = 292, Text = "Password" });
        Controls.Add(_passwordText);
        Controls.Add(_statusLabel);
        Controls.Add(_loginButton);
        Controls.Add(_cancelButton);
        AcceptButton = _loginButton;
        CancelButton = _cancelButton;
        // The async handler keeps the dialog responsive while sign-in runs.
        _loginButton.Click += async (_, _) => await LoginAsync();
    }

    internal async Task LoginAsync()
    {
        var pilot = _pilotText.Text.Trim();
        var password = _passwordText.Text;
        // The pilot is trimmed but the password is used exactly as typed.
        if (pilot.Length == 0 || password.Length == 0)
        {
            _statusLabel.Text = "Enter pilot and password";
            return;
        }

        // The button is disabled so a second request cannot start, and the finally block
        // re-enables it on every outcome.
        _loginButton.Enabled = false;
        _statusLabel.Text = "Logging in...";
        try
        {
            var (context, failure) = await ProbeForm.RequestLoginAsync(ProbeForm.GetVelraTecBaseUrl(), pilot, password);
            if (context is null)
            {
                _statusLabel.Text = failure;
                return;
            }

            Context = context;
            // Setting DialogResult closes the modal dialog, so ShowDialog in Main returns OK.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Login error: " + ex.Message;
        }
        finally
        {
            _loginButton.Enabled = true;
        }
    }
}
