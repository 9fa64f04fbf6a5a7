using ElmeTec;
using Xunit;

public class AccountWindowsModelTests
{
    [Theory]
    [InlineData("", "secret", "example.org")]
    [InlineData("ACC-1", null, "example.org")]
    [InlineData("ACC-1", "secret", "")]
    public void AnAccountNeedsIdPasswordAndDomain(string accountId, string password, string domain)
    {
        Assert.False(new AccountDetailsModel(accountId, password, domain).isValid());
        Assert.True(new AccountDetailsModel("ACC-1", "secret", "example.org").isValid());
    }

    [Fact]
    public void APrinterIsValidOnlyWhileTheSharedStatusIsSet()
    {
        // Saved so the static status is restored for the tests that follow.
        string status = PrinterModel.status;
        try
        {
            PrinterModel printer = new PrinterModel("TM-T88", "Ethernet", "10.0.0.5");
            Assert.True(printer.isValid());
            Assert.False(new PrinterModel("TM-T88", "Ethernet", "", "Ready").isValid());
            // A printer built with an empty status clears the shared status, and every instance
            // reads its validity from that status.
            new PrinterModel(string.Empty, string.Empty, string.Empty, string.Empty);
            Assert.False(printer.isValid());
        }
        finally
        {
            PrinterModel.status = status;
        }
    }
}
