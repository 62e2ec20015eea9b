using ZenviTix.Core;

namespace ZenviTix.Tests;

public class CoreTests
{
    [Fact]
    public void PlainTextDropsTagsScriptsAndStylesAndDecodesEntities()
    {
        var text = PlainText.FromHtml("<head><title>x</title></head><style>p{}</style><p>Tom &amp; Jerry</p><script>alert(1)</script><b>&lt;hi&gt;</b>");
        Assert.Equal("Tom & Jerry\n<hi>", text);
    }

    static readonly ConnectedAccount Account = new(Guid.NewGuid(), ProviderKind.Google, "id", "a@example.com", "A", "#fff");

    [Fact]
    public void SenderGuardRefusesForeignDraftEmptyRecipientAndTwoLineSubject()
    {
        SenderGuard.Validate(Account, new DraftMessage(Account.Id, "b@example.com", "Hello", "Body"));
        Assert.Throws<InvalidOperationException>(() => SenderGuard.Validate(Account, new DraftMessage(Guid.NewGuid(), "b@example.com", "Hello", "")));
        Assert.Throws<ArgumentException>(() => SenderGuard.Validate(Account, new DraftMessage(Account.Id, " ", "Hello", "")));
        Assert.Throws<ArgumentException>(() => SenderGuard.Validate(Account, new DraftMessage(Account.Id, "b@example.com", "Hello\nBcc: x", "")));
    }
}
