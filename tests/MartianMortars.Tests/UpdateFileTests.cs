/*
 * Tests reading the update file's JSON and comparing versions, including which files Read refuses
 * and when it swaps the page for the download page.
 */
using Xunit;

namespace MartianMortars.Tests;

public class UpdateFileTests
{
    [Fact]
    public void ANewerPublishedVersionIsFound()
    {
        var (version, page) = UpdateCheck.Read(
            """{"version":"1.4.0","page":"https://updates.example/martianmortars/1.4"}""");
        Assert.Equal(new Version(1, 4, 0), version);
        Assert.Equal("https://updates.example/martianmortars/1.4", page);
        Assert.True(UpdateCheck.IsNewer(version, new Version(1, 3, 9)));
        Assert.False(UpdateCheck.IsNewer(version, new Version(1, 4, 0, 7)));
    }

    [Fact]
    public void ALeadingVIsRead() =>
        Assert.Equal(new Version(2, 1, 0), UpdateCheck.Read("""{"version":" v2.1"}""").Version);

    [Theory]
    [InlineData("""{"version":"soon"}""")]
    [InlineData("""{"page":"https://updates.example/martianmortars/"}""")]
    [InlineData("""{"version":3}""")]
    [InlineData("""["1.0.0"]""")]
    public void AFileThatNamesNoReadableVersionIsRefused(string json) =>
        Assert.Throws<FormatException>(() => UpdateCheck.Read(json));

    [Theory]
    [InlineData("https://elsewhere.example/martianmortars/")]
    [InlineData("http://updates.example/martianmortars/")]
    [InlineData("https://updates.example/other/")]
    public void APageOffTheSiteFallsBackToTheDownloadPage(string page) =>
        Assert.Equal(UpdateCheck.DownloadUrl,
            UpdateCheck.Read($$"""{"version":"1.0.0","page":"{{page}}"}""").Page);
}
