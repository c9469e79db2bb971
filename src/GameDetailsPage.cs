/*
 * Builds a static, scrolling summary of one game. Each level gets a score line with opponents'
 * scores for the same level, then a divider, then one line per word showing text, score, status
 * and an X2 marker, then a blank spacer. Content is built only in the constructor, so
 * RefreshViewContent has nothing to do.
 */
using Xamarin.Forms;
using System.Linq;

namespace DoDaWord
{
  public class GameDetailsPage : DoDaWordPage
  {
    public GameDetailsPage(DoDaWord.Common.Model.Game game) : base("Game details")
    {

      var content = new StackLayout
      {
        VerticalOptions = LayoutOptions.Start
      };
      this.ScrollViewToTheLeft.Content = content;
      foreach (var level in game.MyGamePart.GameLevels)
      {
        // An opponent lacking this level, or lacking levels, contributes an empty string, so each
        // opponent keeps one slot; a null OpponentParts is replaced by an empty list below.
        var scores = game.OpponentParts?.Select(x => x.GameLevels?.FirstOrDefault(y => y.Level == level.Level)?.Score.ToString() ?? "" );
        if (scores == null)
          scores = new string[0];
        string opponentScores = "";
        if (scores.Any())
          opponentScores = " / Opponent score: " + string.Join(", ", scores);
        Label labelProgress = DoDaWordPage.CreateLabel($"Level: {level.Level} / My score: {level.Score}{opponentScores}");
        content.Children.Add(labelProgress);
        // The divider is a tenth of the em size tall and inset by one em size on each side.
        var box = new BoxView { HeightRequest = (double)(DoDaWordPage.App.GetBtnEmSize() / 10f), BackgroundColor = Utils.IsPrinomex() ? Utils.GoldenColor : Color.Black,
          HorizontalOptions = LayoutOptions.FillAndExpand, Margin = new Thickness(DoDaWordPage.App.GetBtnEmSize(), 0, DoDaWordPage.App.GetBtnEmSize(), 0) };
        content.Children.Add(box);
        foreach (var word in level.Words)
        {
          string scoreFactor = "";
          // Comparing with true treats null Tiles as no doubling tile.
          if (word.Tiles?.Any(x => x?.TileType == DoDaWord.Common.Model.Tile.TileTypes.TIMES_TWO) == true)
            scoreFactor = " / X2";
          Label labelGame = DoDaWordPage.CreateLabel($"Word: {word.GetWordString().ToUpper()} Score: {word.GetWordScore()} State: {word.WordStatus.ToString()}{scoreFactor}");
          // Any word whose status is not VALID is shown in red.
          if (word.WordStatus != DoDaWord.Common.Model.Word.WordStatuses.VALID)
            labelGame.TextColor = Color.Red;
          content.Children.Add(labelGame);
        }
        var labelEmpty = DoDaWordPage.CreateLabel(" ");
        content.Children.Add(labelEmpty);
      }
    }

    public override void RefreshViewContent()
    {
    }
  }
}
