/*
 * Drives the Settings tab's graphics card list against a made-up adapter list, checking what it
 * shows and what it writes to ufc3.toml.
 */
using UFC3Launcher.Tabs;

namespace Launcher.Tests;

/// <summary>Settings' Graphics card list, through the dxgi.dll stand-in (stubs/native/dxgi.c).</summary>
public class GraphicsCardTests : WindowTest
{
    /// <summary>
    /// Five adapters: a software one, a remote one and the RTX 4070 twice, so the list must drop
    /// two and show the duplicate once.
    /// </summary>
    public GraphicsCardTests() =>
        Environment.SetEnvironmentVariable("UFC3_DXGI_ADAPTERS",
            "NVIDIA GeForce RTX 4070;Microsoft Basic Render Driver:software;Remote Adapter:remote;AMD Radeon 780M;NVIDIA GeForce RTX 4070");

    /// <summary>
    /// Relies on the combo being the second control in the parent of the "Graphics card" label.
    /// </summary>
    ComboBox Cards() => (ComboBox)Find<DimLabel>(Show<SettingsTab>().View, "Graphics card").Parent.Controls[1];

    [Fact]
    public void ListsEachRealCardOnceAndWritesTheChoice()
    {
        var cards = Cards();
        Assert.Equal(["Automatic (default)", "NVIDIA GeForce RTX 4070", "AMD Radeon 780M"], cards.Items.Cast<string>());
        cards.SelectedIndex = 2;
        Assert.Contains("ufc3_native_adapter = \"AMD Radeon 780M\"", File.ReadAllLines(Path.Combine(Root, "ufc3.toml")));
        cards.SelectedIndex = 0;
        Assert.Contains("ufc3_native_adapter = \"\"", File.ReadAllLines(Path.Combine(Root, "ufc3.toml")));
    }

    [Fact]
    public void ACardThatIsGoneShowsAsNotFoundAndStaysChosen()
    {
        Write("ufc3.toml", "ufc3_native_adapter = \"Old Card\"\n");
        var cards = Cards();
        Assert.Equal("Old Card (not found)", cards.SelectedItem);
        // Automatic, the two real cards and the missing one.
        Assert.Equal(4, cards.Items.Count);
        Assert.Equal("ufc3_native_adapter = \"Old Card\"\n", Read("ufc3.toml"));
    }
}
