using Garnorix.MailAi.Ai.Help;

namespace Garnorix.MailAi.Tests.Ai;

public sealed class HelpLibraryTests
{
    private static readonly HelpLibrary Library = HelpLibrary.LoadEmbedded();

    [Theory]
    [InlineData("Czy PESEL jest wysyłany do AI?", "prywatnosc")]
    [InlineData("Gdzie jest paczka diagnostyczna?", "diagnostyka")]
    [InlineData("Jak włączyć autostart?", "usluga-w-tle")]
    [InlineData("Nie mogę zatwierdzić szkicu", "szkice")]
    [InlineData("Jak pobrać starsze wiadomości?", "synchronizacja")]
    [InlineData("Ile kosztuje streszczenie?", "analiza-ai")]
    public void Search_FindsTheArticleForAQuestion(string question, string id)
    {
        Assert.Equal(id, Library.Search(question)[0].Article.Id);
    }
}
