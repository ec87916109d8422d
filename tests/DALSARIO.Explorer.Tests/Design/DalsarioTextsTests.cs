/*
 * Checks the one shared DalsarioTexts instance: a known key yields its German text, an unknown key
 * comes back as the key in brackets, and SetLanguage switches tables and raises Changed.
 */
using Dalsario.Design;

namespace DALSARIO.Explorer.Tests.Design;

/// <summary>
/// Keeps these tests from running in parallel with other tests that change the shared instance's
/// language.
/// </summary>
[Collection("Language")]
public class DalsarioTextsTests
{
    [Fact]
    public void KnownKeyGivesTextAndMissingKeyGivesBracketedKey()
    {
        var texts = DalsarioTexts.Instance;
        texts.SetLanguage("de");
        Assert.Equal("Schließen", texts["Ueber.Schliessen"]);
        Assert.Equal("[Gibt.Es.Nicht]", texts["Gibt.Es.Nicht"]);
    }

    [Fact]
    public void SetLanguageSwitchesAndRaisesChanged()
    {
        var texts = DalsarioTexts.Instance;
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        texts.Changed += handler;
        try
        {
            texts.SetLanguage("en");
            Assert.Equal("en", texts.Language);
            Assert.Equal("Close", texts["Ueber.Schliessen"]);
            texts.SetLanguage("de-DE");
            Assert.Equal("de", texts.Language);
            Assert.Equal(2, raised);
        }
        finally
        {
            texts.Changed -= handler;
            texts.SetLanguage("de");
        }
    }
}
