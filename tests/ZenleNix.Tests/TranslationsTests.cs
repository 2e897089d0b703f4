/*
 * Checks translation into French, including an argument that is itself a TextToTranslate, and the
 * fallback to the English key for an unknown text. An unknown language key falls back to English.
 * The language is set back to English in finally, because CurrentLanguage is static and shared
 * with the other tests.
 */
using Xunit;

namespace ZenleNix.Tests
{
    public class TranslationsTests
    {
        [Fact]
        public void TranslatesIntoTheChosenLanguageAndFallsBackToEnglish()
        {
            try
            {
                Translations.ChangeLanguage("fr");
                // "Reinstall" is translated on its own before it is put into the French format.
                Assert.Equal("Cliquez sur « Réinstaller » ci-dessous pour installer et lancer Evlavel.",
                    Translations.Translated("Click '{0}' below to install and launch Evlavel.", TextToTranslate.Create("Reinstall")));
                Assert.Equal("Une version plus récente 2.0 est disponible.",
                    Translations.Translated(TextToTranslate.Create("A newer version {0} is available.", "2.0")));
                Assert.Equal("Not in the list", Translations.Translated("Not in the list"));

                // No language has the key "xx", so the first loaded language, English, is used.
                Translations.ChangeLanguage("xx");
                Assert.Equal("en", Translations.CurrentLanguage.Key);
                Assert.Equal("Reinstall", Translations.Translated("Reinstall"));
            }
            finally
            {
                Translations.ChangeLanguage("en");
            }
        }
    }
}
