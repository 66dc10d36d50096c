using ZensaVio.Overlay;

namespace ZensaVio.Tests.Overlay;

/// <summary>The popup card a sentence from the program becomes.</summary>
public class PopupCardTests
{
    [Fact]
    public void Sentences_become_their_cards()
    {
        Assert.Equal(new PopupCard("GATE 4", "", "", "good", "gates"), PopupCard.From("GATE 4 OF 7"));
        // A missed gate keeps its number and shows its cost, ahead of the plain cost rule.
        var miss = PopupCard.From("+5 s  ·  Missed gate 3 of 7")!;
        Assert.Equal(("MISSED GATE 3", "bad"), (miss.Title, miss.Tone));
        Assert.Equal(new PopupCard("LANDING", "−20", " PTS", "bad", "tick"), PopupCard.From("-20 points  ·  Landing 640 fpm"));
    }
}
