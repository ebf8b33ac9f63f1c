// Main and its screens: the name setup's cleaning of the typed player name (engine-free static).
using Xunit;

namespace ShootAndDestroy.Tests;

public class MainTests
{
    [Fact]
    public void NameSetupKeepsATypedNameCleaned()
    {
        Assert.Equal("Ana Lee", NameSetupView.SanitizeName("  Ana\u0007 Lee\n "));
    }

    [Fact]
    public void NameSetupFallsBackToTheDefaultNameWhenNothingIsLeft()
    {
        Assert.Equal(AppHost.StringTable.NamePrefix, NameSetupView.SanitizeName(null!));
        Assert.Equal(AppHost.StringTable.NamePrefix, NameSetupView.SanitizeName(" \t\r\n\u0001 "));
    }

    [Fact]
    public void NameSetupCutsLongNamesAtSixteenTextElements()
    {
        // Each "e" + combining acute accent is one text element of two chars, and stays whole.
        string accented = string.Concat(System.Linq.Enumerable.Repeat("e\u0301", 20));
        Assert.Equal(string.Concat(System.Linq.Enumerable.Repeat("e\u0301", 16)), NameSetupView.SanitizeName(accented));
    }
}
