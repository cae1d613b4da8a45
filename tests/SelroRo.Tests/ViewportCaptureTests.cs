/*
 * Checks ViewportCapture against the named views Front and Top. A named capture returns a PNG of
 * the requested size showing that view, and capturing the active view afterwards gives the same
 * picture as before.
 */
using System;
using SelroRo;
using Xunit;
using sd = System.Drawing;

public class ViewportCaptureTests
{
    public ViewportCaptureTests() => Studio.Reset();

    static string Shot(byte[] png) => Studio.Pixels(Studio.Decode(png));

    [Fact]
    public void ANamedViewCaptureShowsThatViewAndPutsTheActiveViewBack()
    {
        Assert.Equal(new[] { "Front", "Top" }, ViewportCapture.GetNamedViews());
        string active = Shot(ViewportCapture.CaptureWithSettings(400, 300));
        var front = Studio.Decode(ViewportCapture.CaptureNamedView("Front", 400, 300));
        Assert.Equal(new sd.Size(400, 300), front.Size);
        Assert.NotEqual(active, Studio.Pixels(front));
        Assert.NotEqual(Studio.Pixels(front), Shot(ViewportCapture.CaptureNamedView("Top", 400, 300)));
        Assert.Equal(active, Shot(ViewportCapture.CaptureWithSettings(400, 300)));
        // An unknown view name throws an ArgumentException whose message contains that name.
        Assert.Contains("Side", Assert.Throws<ArgumentException>(() => ViewportCapture.CaptureNamedView("Side", 400, 300)).Message);
    }
}
