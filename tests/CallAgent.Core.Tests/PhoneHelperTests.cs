/*
 * Iranian numbers written in local, international, spaced or Persian-digit form are checked to
 * normalise to +98 and compare as equal, along with partial-number search.
 */
namespace CallAgent.Core.Tests;

public class PhoneHelperTests
{
    [Theory]
    [InlineData("09123456789")]
    [InlineData("9123456789")]
    [InlineData("989123456789")]
    [InlineData("00989123456789")]
    [InlineData("+98 912 345 6789")]
    [InlineData("۰۹۱۲۳۴۵۶۷۸۹")]
    public void IranianForms_NormaliseAlike(string number)
    {
        // Every form, including Persian digits and spaces, ends up as the same +989123456789.
        Assert.Equal("+989123456789", PhoneHelper.NormalizePhoneNumber(number));
        Assert.True(PhoneHelper.IsSamePhoneNumber(number, "0912-345-6789"));
    }

    [Fact]
    public void IsSamePhoneNumber_TellsNumbersApart()
    {
        Assert.False(PhoneHelper.IsSamePhoneNumber("09123456789", "09123456780"));
        // An empty number never matches a real one.
        Assert.False(PhoneHelper.IsSamePhoneNumber("", "09123456789"));
    }

    [Theory]
    [InlineData("345", true)]
    [InlineData("09123", true)]
    [InlineData("0935", false)]
    [InlineData("Ali", false)]
    [InlineData("", true)]
    public void MatchesPhoneSearch_OnPartialAndLocalInput(string search, bool expected)
    {
        Assert.Equal(expected, PhoneHelper.MatchesPhoneSearch("+989123456789", search));
    }
}
