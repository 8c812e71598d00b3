/*
 * Tests the banner layout from Theme.Banner, where Controls[1] is the product-name title and
 * Controls[2] is the subtitle. At height 64 the subtitle sits below the title. At height 40 it
 * sits to the right with a "· " prefix and overlaps the title vertically. Also tests the build
 * badge text and colour.
 */
using System.Windows.Forms;
using Obsalin.Shared;
using Xunit;

namespace Obsalin.Shared.Tests;

public sealed class ThemeTests
{
    [Fact]
    public void TallBannerPutsSubtitleBelowTheName()
    {
        using var bar = Theme.Banner("Técnico", 64);
        var title = (Label)bar.Controls[1];
        var sub = (Label)bar.Controls[2];
        Assert.Equal(AppInfo.ProductName, title.Text);
        Assert.Equal("Técnico", sub.Text);
        Assert.True(sub.Top >= title.Bottom, $"legenda em {sub.Top}, título até {title.Bottom}");
        Assert.True(sub.Left < title.Right);
    }

    [Fact]
    public void ShortBannerPutsSubtitleRightOfTheName()
    {
        using var bar = Theme.Banner("Cliente", 40);
        var title = (Label)bar.Controls[1];
        var sub = (Label)bar.Controls[2];
        Assert.Equal("· Cliente", sub.Text);
        Assert.True(sub.Left >= title.Right, $"legenda em {sub.Left}, título até {title.Right}");
        Assert.True(sub.Top < title.Bottom && sub.Bottom > title.Top);
    }

    [Fact]
    public void BuildBadgeMarksTestBuild()
    {
        using var badge = Theme.BuildBadge();
        Assert.True(AppInfo.IsTestBuild);   // os testes rodam em Debug
        // The three-part assembly version plus the test suffix gives this text, so it depends on
        // the assembly version being 1.0.0.
        Assert.Equal("v1.0.0 (teste)", badge.Text);
        Assert.Equal(Theme.Danger, badge.ForeColor);
    }
}
