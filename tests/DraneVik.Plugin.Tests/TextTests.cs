using DraneVik.Plugin.Features.Text.Logic;
using Xunit;

namespace DraneVik.Plugin.Tests;

public class TextTests
{
    // TCVN3 bytes: ệ = D6 (Ö), Đ = A7 (§), ư = AD (soft hyphen), ờ = EA (ê), ỏ = E1 (á).
    [Fact]
    public void Tcvn3BothWays()
    {
        Assert.Equal("ViÖt Nam §\u00ADêng", VnText.UnicodeToTcvn3("Việt Nam Đường", out var lowered));
        Assert.Equal(0, lowered);
        Assert.Equal("Việt Nam Đường", VnText.ToUnicode("ViÖt Nam §\u00ADêng", VnLegacy.Tcvn3));
        Assert.Equal("MỎ THAN", VnText.ToUnicode("Má than", VnText.FontEncoding(".VnTimeH")));
        Assert.True(VnText.LooksTcvn3("ViÖt Nam"));

        // "Ấ" has no TCVN3 capital: it is written as "ấ" (CA) and counted.
        Assert.Equal("\u00CAp", Tcvn3Text.Convert("Ấp", out lowered));
        Assert.Equal(1, lowered);
        Assert.Null(Tcvn3Text.Convert("plain", out _));
    }

    // VNI: ä = dot below + circumflex, ñ = đ, ö = ư, ô = ơ, ø = grave.
    [Fact]
    public void VniToUnicode()
    {
        Assert.True(VnText.LooksVni("Vieät Nam ñöôøng"));
        Assert.Equal(VnLegacy.Vni, VnText.FontEncoding(@"C:\Fonts\VNI-Times.ttf"));
        Assert.Equal("Việt Nam đường", VnText.ToUnicode("Vieät Nam ñöôøng", VnLegacy.Vni));
        Assert.False(VnText.LooksVni("Việt Nam"));
    }
}
