/*
 * Tests TranslationGate's check of language codes, and its comparison of a translation dictionary
 * against the English one. The comparison reports keys that are missing or unknown and keys whose
 * placeholders differ. Only placeholder mismatches make the result invalid.
 */
using System.Collections.Generic;
using Xunit;

namespace BririVel.Tests
{
    public class TranslationGateTests
    {
        [Fact]
        public void LanguageCodes()
        {
            // A region part joined by a hyphen or an underscore is accepted, and so is a code with
            // spaces around it.
            foreach (string code in new[] { "fr", "pt-BR", "pt_br", " de " }) Assert.True(TranslationGate.IsValidLanguageCode(code), code);
            foreach (string code in new[] { "english", "f", "fr-", "12", "", null }) Assert.False(TranslationGate.IsValidLanguageCode(code), code ?? "null");
        }

        [Fact]
        public void ReportsMissingUnknownAndPlaceholderMismatches()
        {
            var english = new Dictionary<string, string>
            {
                ["a"] = "Delivered: {0} x{1}", ["b"] = "Not found: {0}", ["c"] = "Free:", ["d"] = "{0} days",
            };
            // Reordered indexes and specifiers such as {1,3} and {0:N0} still match. The
            // whitespace-only "c" counts as missing, and the extra "e" as unknown; neither makes
            // the result invalid.
            var reordered = TranslationGate.Validate(english, new Dictionary<string, string>
            {
                ["a"] = "Livré : {1,3} x {0:N0}", ["c"] = " ", ["e"] = "extra",
            });
            Assert.True(reordered.IsValid);
            Assert.Equal(new[] { "b", "c", "d" }, reordered.Missing);
            Assert.Equal(new[] { "e" }, reordered.Unknown);

            // "a" drops {1}, "b" uses {1} where English has {0}, and "c" adds a {0} that English
            // lacks. "d" matches.
            var broken = TranslationGate.Validate(english, new Dictionary<string, string>
            {
                ["a"] = "Entregado: {0}", ["b"] = "{1}", ["c"] = "Libre {0}", ["d"] = "{0} días",
            });
            Assert.False(broken.IsValid);
            Assert.Equal(new[] { "a", "b", "c" }, broken.InvalidPlaceholders);
            Assert.True(TranslationGate.Validate(null, english).IsValid);
        }
    }
}
