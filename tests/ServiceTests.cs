/*
 * Unit tests for the service helpers: byte, percentage and duration formatting, plural lookup,
 * refusal of malformed or wrongly signed licence keys, the recent-password list, and row change
 * notifications. The tests touch static state such as PasswordBook and the current culture, and
 * the assembly attribute below runs all tests one at a time, so that state stays consistent
 * between them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Zipport.Engine;
using Zipport.Pages;
using Zipport.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zipport.Tests;

public sealed class ServiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test method; the
    /// invariant culture makes the "." decimal and "," grouping in the expected strings hold on any
    /// machine.
    /// </summary>
    public ServiceTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Fact]
    public void FormatterSizesChangesAndDurations()
    {
        Assert.Equal("500 B", Formatter.Bytes(500));
        // 1536 / 1024 = 1.5. Values under 10 units get one decimal, while 15360 / 1024 = 15 gets
        // none.
        Assert.Equal("1.5 KB", Formatter.Bytes(1536));
        Assert.Equal("15 KB", Formatter.Bytes(15360));
        Assert.Equal("1.5 MB", Formatter.Bytes(1572864));
        Assert.Equal("150 MB", Formatter.Bytes(157286400));
        // 2L << 30 is exactly 2 GB, yet the expected text keeps the single decimal.
        Assert.Equal("2.0 GB", Formatter.Bytes(2L << 30));
        // The change is measured against the first value: (150 − 200) / 200 = −25%. The sign is a
        // minus character, not a hyphen.
        Assert.Equal("−25%", Formatter.Change(200, 150));
        Assert.Equal("+50%", Formatter.Change(200, 300));
        // A zero starting size gives an empty string instead of a division by zero.
        Assert.Equal("", Formatter.Change(0, 10));
        Assert.Equal("1:05", Formatter.Duration(TimeSpan.FromSeconds(65)));
        // 26 hours stay in the hours field rather than rolling into days.
        Assert.Equal("26:05:03", Formatter.Duration(new TimeSpan(26, 5, 3)));
    }

    [Fact]
    public void LocalizerPicksThePluralForm()
    {
        Assert.Equal("1 file", Localizer.P("N_FILES", 1));
        // 1200 takes the plural form and is grouped as "1,200".
        Assert.Equal("1,200 files", Localizer.P("N_FILES", 1200));
    }

    /// <summary>
    /// Base64url without padding, the form the keys below are built in.
    /// </summary>
    private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void WebLicenseRefusesMalformedAndBadlySignedKeys()
    {
        var payload = Encoding.UTF8.GetBytes("{\"p\":\"zipport\",\"k\":\"pro\"}");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A well-formed key whose signature comes from a freshly generated key pair, so only
        // signature verification can reject it.
        var signedByOther = "BPL1-" + B64Url(payload) + "." + B64Url(other.SignData(payload, HashAlgorithmName.SHA256));

        Assert.False(WebLicense.IsValid(""));
        Assert.False(WebLicense.IsValid("BPL1-" + B64Url(payload)));
        Assert.False(WebLicense.IsValid("XXX1-" + B64Url(payload) + ".AAAA"));
        Assert.False(WebLicense.IsValid("BPL1-" + B64Url(payload) + "." + B64Url(new byte[32])));
        Assert.False(WebLicense.IsValid(signedByOther));
        // Whitespace inserted inside the key must not make a refused key pass.
        Assert.False(WebLicense.IsValid(signedByOther.Insert(10, " \n")));
    }

    [Fact]
    public void PasswordBookKeepsTenDistinctNewestFirst()
    {
        // Twelve distinct passwords, pw0 to pw11. Setting pw5 again moves it to the front instead
        // of adding a duplicate, and the empty password is not recorded. Only ten are kept, so pw1
        // and pw0 drop off.
        for (var i = 0; i < 12; i++) PasswordBook.Set($"/a/{i}.zip", $"pw{i}");
        PasswordBook.Set("/a/again.zip", "pw5");
        PasswordBook.Set("/a/empty.zip", "");

        Assert.Equal(["pw5", "pw11", "pw10", "pw9", "pw8", "pw7", "pw6", "pw4", "pw3", "pw2"], PasswordBook.Candidates);
        // The path lookup ignores letter case.
        Assert.Equal("pw3", PasswordBook.For("/A/3.ZIP"));
        // A path stored with an empty password reports no password.
        Assert.Null(PasswordBook.For("/a/empty.zip"));
    }

    [Fact]
    public void RowNotifiesOnARealChangeOnly()
    {
        var row = new Row
        {
            Item = new ArchiveItem("a.txt", false, 1, null, false),
            Name = "a.txt", Glyph = Glyphs.Document, GlyphColor = Theme.TextDim, SizeText = "", DateText = "", TypeText = "",
        };
        var changed = new List<string?>();
        row.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Assigning the value the row already holds must raise nothing.
        row.Selected = false;
        Assert.Empty(changed);
        row.Selected = true;
        // One real change raises Selected and then its three dependent properties, in this order.
        Assert.Equal([nameof(Row.Selected), nameof(Row.Background), nameof(Row.CheckGlyph), nameof(Row.CheckColor)], changed);
        Assert.Equal(Theme.Selection, row.Background);
    }
}
