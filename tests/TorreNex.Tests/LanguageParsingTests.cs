/*
 * Checks that LanguageService.ParseLong keeps a minus sign, returns null for a fraction instead of
 * truncating it, and reads Bengali digits with a grouping comma.
 */
using TorreNex.Desktop.Services;
using Xunit;

namespace TorreNex.Tests;

public sealed class LanguageParsingTests
{
    [Fact]
    public void A_whole_number_keeps_its_sign_and_a_fraction_is_not_read_as_one()
    {
        var language = new LanguageService();

        Assert.Equal(-5L, language.ParseLong("-5"));
        Assert.Null(language.ParseLong("12.5"));
        Assert.Equal(1250L, language.ParseLong("১,২৫০"));
    }
}
