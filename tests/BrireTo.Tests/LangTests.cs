/*
 * Checks that Lang.Language maps codes to a supported culture: "fr" and "fr-CA" become fr-FR, and
 * "pt_BR" becomes pt-BR. It also checks that Lang.Get reads and formats resource strings.
 */
using BrireTo.SDK.MimeMex;
using Xunit;

namespace BrireTo.Tests
{
    public class LangTests
    {
        [Fact]
        public void LanguageMapsCodesAndGetReadsResources()
        {
            Lang.Language = "fr";
            Assert.Equal("fr-FR", Lang.Language);
            Lang.Language = "fr-CA";
            Assert.Equal("fr-FR", Lang.Language);
            Lang.Language = "pt_BR";
            Assert.Equal("pt-BR", Lang.Language);
            // Language is static, so it is set back to en-US before the English texts below are
            // compared.
            Lang.Language = "en-US";
            Assert.Equal("Off", Lang.Get("GIDS_off"));
            Assert.Contains("510", Lang.Get("GIDS_TOO_MANY_FFT_HISTORIES", 510));
        }
    }
}
