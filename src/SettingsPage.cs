/*
 * Settings page with username, password and email fields and six buttons. Every button's command
 * calls one handler, which acts on whichever button it was given. Logon and registration use the
 * text as typed in the fields. RefreshViewContent refills the fields from the saved settings and
 * is the callback the dictionary and difficulty dialogs get.
 */
using Xamarin.Forms;

namespace DoDaWord
{
    public class SettingsPage : DoDaWordPage
    {
        private RegisterEntries _registerEntries;
        private DoDaWordButton _btnLogon, _btnRegister, _btnDictionary, _btnDifficulty, _btnRestorePremium, _btnPrivacyPolicy;

        public SettingsPage() : base("Settings")
        {
            // The fields start empty until RefreshViewContent copies the saved values into them.
            _registerEntries = new RegisterEntries { Username = CreateEntry(""), Password = CreateEntry(""), Email = CreateEntry("") };
            _btnLogon = CreateButton("Logon");
            _btnRegister = CreateButton("Register new user");
            _btnDictionary = CreateButton("Dictionary");
            _btnDifficulty = CreateButton("Difficulty");
            _btnRestorePremium = CreateButton("Restore premium");
            _btnPrivacyPolicy = CreateButton("Privacy policy");
            var mainLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.Start,
                Children = {
                    CreateLabel("Username:"),
                    _registerEntries.Username,
                    CreateLabel("Password:"),
                    _registerEntries.Password,
                    CreateLabel("Email:"),
                    _registerEntries.Email,
                    _btnLogon,
                    _btnRegister,
                    _btnDictionary,
                    _btnDifficulty,
                    _btnRestorePremium,
                    _btnPrivacyPolicy
                }
            };
            // The foreach variable is fresh on each pass, so every command passes its own button
            // to OnBtn.
            foreach (var btn in new[] { _btnLogon, _btnRegister, _btnDictionary, _btnDifficulty, _btnRestorePremium, _btnPrivacyPolicy })
            {
                btn.Command = new Command(() => OnBtn(btn));
            }
            ScrollViewToTheLeft.Content = mainLayout;
        }

        /// <summary>
        /// async void: the command returns at the first await while the rest of the step runs on.
        /// </summary>
        private async void OnBtn(DoDaWordButton btn)
        {
            if (btn == _btnLogon)
            {
                // Takes what is in the fields now, which can differ from App.Settings until the
                // next refresh.
                await SaveCredentialsGetServerGamesSaveGames(_registerEntries.Username.Text, _registerEntries.Password.Text);
            }
            else if (btn == _btnRegister)
            {
                await RegisterUserInteractive(_registerEntries);
            }
            else if (btn == _btnDictionary)
            {
                App.GameMgr.ShowDictionaryDiaAndSave(true, RefreshViewContent);
            }
            else if (btn == _btnDifficulty)
            {
                App.GameMgr.ShowStartLevelDiaAndSave(true, RefreshViewContent);
            }
            else if (btn == _btnRestorePremium)
            {
                await App.InAppBillingMgr.CheckPurchasePremiumVersionDialogAsync();
            }
            else if (btn == _btnPrivacyPolicy)
            {
                await Navigation.PushAsync(new WebPage("Privacy policy", App.GameMgr.GetWebPrivacyPolicyUrl()));
            }
        }

        public override void RefreshViewContent()
        {
            _registerEntries.Username.Text = App.Settings.Username;
            _registerEntries.Password.Text = App.Settings.Password;
            // A null saved email shows as empty; username and password are copied as they are,
            // null included.
            _registerEntries.Email.Text = App.Settings.Email ?? "";
        }
    }
}
