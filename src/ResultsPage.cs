/*
 * Lists the player's games as buttons, active ones first. Each button opens a dialog that leads to
 * the game's details page, or to its messages when the game has opponents.
 */
using System.Linq;
using DoDaWord.Common.Model;
using Xamarin.Forms;

namespace DoDaWord
{
    public class ResultsPage : DoDaWordPage
    {
        private StackLayout _layoutGames = new StackLayout() { VerticalOptions = LayoutOptions.Start };

        public ResultsPage() : base("Games")
        {
            ScrollViewToTheLeft.Content = _layoutGames;
        }

        private void OnBtnGame(Game game)
        {
            var choices = game.Opponents.Any() ? new[] { "Details", "Messages" } : new[] { "Details" };
            App.MsgBoxMgr.Show("Game", GetIdDictOppThreeRowGameInfoStr(game), new[] { "Cancel" }, choices, null, async msgBoxResult =>
            {
                App.MsgBoxMgr.Close(msgBoxResult.MsgBox);
                // Any bottom button other than Cancel counts as a choice. The first result string
                // picks the page, and anything other than Details opens messages.
                if (msgBoxResult.BtnBottomStr != "Cancel")
                {
                    if (msgBoxResult.ResultStrs.First() == "Details")
                    {
                        await Navigation.PushAsync(new GameDetailsPage(game));
                    }
                    else
                    {
                        await Navigation.PushAsync(new MessagesPage(game));
                    }
                }
            });
        }

        public override void RefreshViewContent()
        {
            // Cleared first, so repeated refreshes do not stack duplicate buttons.
            _layoutGames.Children.Clear();
            // OrderByDescending on a bool puts true first. For example, two active games come
            // before an inactive one, and within each group the game with the latest activity
            // leads.
            foreach (var game in App.GameMgr.Games.OrderByDescending(x => x.IsActive()).ThenByDescending(x => x.GetLastActivityDateUtc()))
            {
                var btn = CreateButton(game.GetGameBtnText());
                btn.Command = new Command(() => OnBtnGame(game));
                _layoutGames.Children.Add(btn);
            }
        }
    }
}
