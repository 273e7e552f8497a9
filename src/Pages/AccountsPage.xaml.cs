/*
 * Keeps a list of RPCN sign-ins for the launcher, lets the user pick the one the game uses, and
 * links each sign-in to a save profile. Actions that change accounts write to the shared
 * MainWindow.Settings, call Save, and then call Refresh. Refresh rebuilds the list, restores the
 * selection and calls ShowSelected to refill the save picker. Password derivation and RPCN calls
 * run through Task.Run so the window stays responsive, and any exception is shown as its message
 * in a status line. Switching or removing accounts is refused while GameRunner reports the game
 * running.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MNRLauncher.Core;

namespace MNRLauncher.Pages
{
    public partial class AccountsPage : UserControl, IRefresh
    {
        /// <summary>
        /// Set while ShowSelected fills the save picker, so SaveFor_Changed ignores the selection
        /// changes that filling triggers; without it a refresh would write the displayed choice
        /// back into the account and save it.
        /// </summary>
        private bool loading;
        /// <summary>
        /// These two fixed entries head the save list. KeepSaves stands for SaveProfile null,
        /// DefaultSaves for an empty string, and any other entry for that profile's name.
        /// </summary>
        private const string KeepSaves = "(keep the current saves)";
        private const string DefaultSaves = "Default (the game's normal saves)";

        public AccountsPage()
        {
            InitializeComponent();
        }

        public void Refresh()
        {
            // The selected Id is captured before ItemsSource is replaced, so the same account can
            // be found again in the new list.
            string? keep = (List.SelectedItem as Account)?.Id;
            var accounts = Accounts.List(MainWindow.Settings);
            List.ItemsSource = accounts;
            // Falls back in order: the previously selected account, then the active one, then the
            // first, and null if the list is empty. For example, after the selected account is
            // removed, the active account gets selected.
            List.SelectedItem = accounts.FirstOrDefault(a => a.Id == keep)
                ?? accounts.FirstOrDefault(a => a.Active)
                ?? accounts.FirstOrDefault();
            Empty.Visibility = accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // The default host is filled in only when the field is blank, so a host the user typed
            // survives later refreshes.
            if (string.IsNullOrWhiteSpace(NewHost.Text))
            {
                NewHost.Text = RpcnClient.DefaultHost;
            }

            ShowSelected();
        }

        private void ShowSelected()
        {
            loading = true;
            var account = List.SelectedItem as Account;
            var options = new[] { KeepSaves, DefaultSaves }
                .Concat(Profiles.List(MainWindow.Settings).Where(p => !p.IsDefault).Select(p => p.Name))
                .ToList();
            SaveFor.ItemsSource = options;
            // Shows the account's stored choice. A SaveProfile naming a profile that is no longer
            // listed shows as KeepSaves, but because loading is true the account itself is left
            // unchanged.
            SaveFor.SelectedItem = account == null ? null
                : account.SaveProfile == null ? KeepSaves
                : account.SaveProfile.Length == 0 ? DefaultSaves
                : options.Contains(account.SaveProfile) ? account.SaveProfile
                : KeepSaves;
            SaveFor.IsEnabled = account != null;
            loading = false;
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowSelected();
            // Clears any message left over from an action on the previously selected account.
            Status.Text = "";
        }

        /// <summary>
        /// Returns true after showing the notice, so callers stop before switching or removing.
        /// </summary>
        private bool GameRunningWarning()
        {
            if (!GameRunner.IsRunning)
            {
                return false;
            }
            MessageBox.Show("Close the game first: it is signed in with the current account.",
                "Accounts", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        private void Use_Click(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is not Account account || GameRunningWarning())
            {
                return;
            }

            // The status text below is built after Refresh from the captured account object, not
            // from the reselected list item.
            Accounts.Use(account, MainWindow.Settings);
            MainWindow.Settings.Save();
            Refresh();
            Status.Text = $"Playing as {account.DisplayName}"
                + (account.SaveProfile == null ? "."
                    : account.SaveProfile.Length == 0 ? ", with the default saves."
                    : $", with the saves “{account.SaveProfile}”.");
        }

        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            string user = NewUser.Text.Trim();
            string typed = NewPassword.Password;
            string token = NewToken.Text.Trim();
            string host = NewHost.Text.Trim();
            // Only the user name and password are required here; the token and host may be empty.
            if (user.Length == 0 || typed.Length == 0)
            {
                AddStatus.Text = "Enter the user name and password.";
                return;
            }

            AddStatus.Text = "Preparing the password...";
            // The typed password is never stored; only the derived value is passed on to
            // AddOrUpdate.
            string password = await System.Threading.Tasks.Task.Run(() => RpcnClient.DerivePassword(typed));

            var settings = MainWindow.Settings;
            // This is read before AddOrUpdate so it reflects the state beforehand. The very first
            // account becomes the one in use, unless the game is running.
            bool first = settings.Accounts.Count == 0;
            Account account = Accounts.AddOrUpdate(settings, user, password, token, host);
            if (first && !GameRunner.IsRunning)
            {
                Accounts.Use(account, settings);
            }
            settings.Save();

            // The host field is left as it is, so the next account goes to the same server.
            NewUser.Text = "";
            NewPassword.Password = "";
            NewToken.Text = "";
            AddStatus.Text = $"Saved {account.DisplayName}."
                + (first && !GameRunner.IsRunning ? " It's the account in use." : " Select it and press “Use this account” to switch.");
            Refresh();
            // Refresh keeps the old selection, so the newly saved account is selected explicitly.
            List.SelectedItem = (List.ItemsSource as System.Collections.Generic.IEnumerable<Account>)?
                .FirstOrDefault(x => x.Id == account.Id);
        }

        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            string user = NewUser.Text.Trim();
            string typed = NewPassword.Password;
            string email = NewEmail.Text.Trim();
            string host = NewHost.Text.Trim();
            // Creation checks more than Add does: the user name rules, a non-empty password, and
            // an e-mail address, which RPCN needs to send the token.
            if (!RpcnClient.ValidUserName(user))
            {
                AddStatus.Text = "User names are 3 to 16 letters, digits, - or _.";
                return;
            }
            if (typed.Length == 0)
            {
                AddStatus.Text = "Type the new account's password.";
                return;
            }
            if (!RpcnClient.ValidEmail(email))
            {
                AddStatus.Text = "Enter a valid e-mail address: RPCN e-mails the token there.";
                return;
            }
            var confirm = MessageBox.Show(
                $"Create this RPCN account?\n\nUser name: {user}\nE-mail: {email}\n\nRPCN e-mails a token to that address (it is only used for that and password resets). Remember the password: it can't be shown again.",
                "Create RPCN account", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            AddStatus.Text = "Creating the account...";
            try
            {
                // The account is saved locally only if CreateAccount returns without throwing. An
                // empty host uses DefaultHost for the connection, while the host stored below
                // stays as typed.
                string password = await System.Threading.Tasks.Task.Run(() =>
                {
                    string p = RpcnClient.DerivePassword(typed);
                    using var client = RpcnClient.Connect(host.Length > 0 ? host : RpcnClient.DefaultHost, 15000);
                    client.CreateAccount(user, p, email);
                    return p;
                });

                var settings = MainWindow.Settings;
                // The token is stored empty because RPCN sends it by e-mail. Unlike Add_Click, the
                // user name and password fields are not cleared, so the user can paste the token
                // and press Add.
                Account account = Accounts.AddOrUpdate(settings, user, password, "", host);
                settings.Save();

                NewToken.Text = "";
                NewEmail.Text = "";
                AddStatus.Text = $"Created {user} and added it below. RPCN e-mailed a token to {email}: put it in the token field (user name and password stay filled in) and press Add account, then Use this account.";
                Refresh();
                List.SelectedItem = (List.ItemsSource as System.Collections.Generic.IEnumerable<Account>)?
                    .FirstOrDefault(x => x.Id == account.Id);
            }
            catch (System.Exception ex)
            {
                // A failure in derivation, connecting or creation lands here, and nothing is
                // saved.
                AddStatus.Text = ex.Message;
            }
        }

        private async void Resend_Click(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is not Account account)
            {
                Status.Text = "Select an account first.";
                return;
            }

            Status.Text = "Asking RPCN to resend the token...";
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    using var client = RpcnClient.Connect(
                        string.IsNullOrWhiteSpace(account.RpcnHost) ? RpcnClient.DefaultHost : account.RpcnHost, 15000);
                    // Uses the stored derived password, not anything in the input fields.
                    client.ResendToken(account.RpcnUser, Accounts.Password(account));
                });
                Status.Text = "RPCN e-mailed the token again (check the spam folder too).";
            }
            catch (System.Exception ex)
            {
                Status.Text = ex.Message;
            }
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // Tries the automatic location first and asks for the file only if none is found.
            string? path = Accounts.FindRpcs3Config();
            if (path == null)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "RPCS3's rpcn.yml (in RPCS3's config folder)",
                    Filter = "rpcn.yml|rpcn.yml|YAML|*.yml",
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                path = dialog.FileName;
            }

            (string user, string password, string token, string host) = Accounts.ReadRpcs3Config(path);
            // An import counts only when both the user name and password were read; the token and
            // host may be empty.
            if (user.Length == 0 || password.Length == 0)
            {
                AddStatus.Text = "No account found in " + path + ".";
                return;
            }

            var settings = MainWindow.Settings;
            bool first = settings.Accounts.Count == 0;
            Account account = Accounts.AddOrUpdate(settings, user, password, token, host);
            // Same first-account rule as Add_Click.
            if (first && !GameRunner.IsRunning)
            {
                Accounts.Use(account, settings);
            }
            settings.Save();
            AddStatus.Text = $"Imported {user} from RPCS3.";
            Refresh();
        }

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is not Account account)
            {
                return;
            }

            Status.Text = "Signing in...";
            try
            {
                (string name, byte[] ticket) = await System.Threading.Tasks.Task.Run(() =>
                {
                    string password = Accounts.Password(account);
                    // This check runs inside the task, so the IOException reaches the same catch
                    // as network errors.
                    if (account.RpcnUser.Length == 0 || password.Length == 0)
                    {
                        throw new System.IO.IOException("This account has no password saved: add it again with the password.");
                    }
                    using var client = RpcnClient.Connect(
                        string.IsNullOrWhiteSpace(account.RpcnHost) ? RpcnClient.DefaultHost : account.RpcnHost, 15000);
                    client.Login(account.RpcnUser, password, account.RpcnToken);
                    // Requests a ticket with an empty byte array as the second argument; only the
                    // ticket's length is reported.
                    return (client.OnlineName, client.RequestTicket("UP9000-BCUS98167_00", System.Array.Empty<byte>()));
                });
                Status.Text = $"Signed in as {name}; got a {ticket.Length}-byte ticket for ModNation Racers.";
            }
            catch (System.Exception ex)
            {
                Status.Text = ex.Message;
            }
        }

        private void SaveFor_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (loading || List.SelectedItem is not Account account || SaveFor.SelectedItem is not string choice)
            {
                return;
            }
            // Maps the picker entry back to SaveProfile, the reverse of the mapping in
            // ShowSelected.
            account.SaveProfile = choice == KeepSaves ? null : choice == DefaultSaves ? "" : choice;
            var settings = MainWindow.Settings;

            // The one that's playing right now also moves to the new folder (when the game isn't
            // running, so its open save files aren't moved out from under it).
            if (account.Id == settings.ActiveAccount && account.SaveProfile != null && !GameRunner.IsRunning)
            {
                settings.ActiveProfile = account.SaveProfile;
            }
            settings.Save();

            string? id = account.Id;
            // Refresh rebuilds ItemsSource, so the edited account is reselected by Id.
            Refresh();
            List.SelectedItem = (List.ItemsSource as System.Collections.Generic.IEnumerable<Account>)?
                .FirstOrDefault(x => x.Id == id);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (List.SelectedItem is not Account account || GameRunningWarning())
            {
                return;
            }
            var confirm = MessageBox.Show(
                $"Remove the account “{account.DisplayName}” from the launcher? (The RPCN account itself and any saves stay.)",
                "Remove account", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // Removes the entry only from the launcher's settings; Refresh then selects the active
            // account or the first one.
            Accounts.Remove(account, MainWindow.Settings);
            MainWindow.Settings.Save();
            Refresh();
        }
    }
}
