/*
 * Checks Front's text steps, loaded from the vocab.txt and stress_dict.tsv beside the build, and
 * one Rhythm.PlanLine call. Front's dictionaries and logged words are static and shared by all
 * tests, so parallel test runs are turned off for the whole test assembly.
 */
using System;
using System.IO;
using System.Linq;
using RavenVoice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RavenVoice.Tests
{
    public class FrontTests
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

        // As Program.Main loads them, from the data copied beside the build.
        public FrontTests()
        {
            // xUnit makes a new instance per test, so this reload with replace true undoes the
            // user-dictionary test's override in the shared dictionary.
            Front.LoadVocab(Path.Combine(Here, "vocab.txt"));
            Front.LoadStress(Path.Combine(Here, "stress_dict.tsv"), true);
        }

        [Fact]
        public void StressCleansAndAccentsTheLine()
        {
            Assert.Equal("Приві́т, мандрівнику́…", Front.Stress(Front.Normalize("Привіт,   мандрівнику...")));
            // The capital word is looked up in lower case and its letters are copied back one by
            // one, keeping the case; words that already hold an accent stay as they are.
            Assert.Equal("ВО́РОН во́рон бачи́ть", Front.Stress("ВОРОН во́рон бачи́ть"));
            Assert.Equal("м'я́со сім'я́ — так", Front.Stress(Front.Normalize(" «м’ясо» (сімʼя) — так ")));
        }

        [Fact]
        public void UnknownWordsAreLoggedOncePerRun()
        {
            string log = Path.GetTempFileName();
            Front.UnknownLog = log;
            try
            {
                // Both spellings share the key чорнокрил, so it is written once; кар has one vowel
                // and привіт is known, so neither is logged.
                Front.Stress("Чорнокрил чорнокрил кар, привіт. Сріблодзьоб!");
                Front.Stress("чорнокрил");
                Assert.Equal(new[] { "чорнокрил", "сріблодзьоб" }, File.ReadAllLines(log));
            }
            finally { Front.UnknownLog = null; File.Delete(log); }
        }

        [Fact]
        public void UserDictionaryOverridesTheMainOne()
        {
            string user = Path.GetTempFileName();
            File.WriteAllText(user, "# mine\nпривіт\tпри́віт\n");
            Front.LoadStress(user, true);
            Front.LoadStress(user + ".missing", true);
            File.Delete(user);
            Assert.Equal("При́віт, во́рон", Front.Stress("Привіт, ворон"));
        }

        [Fact]
        public void PlanLineGivesTheTokensOfTheStressedLine()
        {
            var parts = Rhythm.PlanLine("Приві́т, во́роне.", Prof.Plain(), 1);
            var ipa = "prɪʋˈit, ʋˈɔrɔnɛ.".Select(c => (long)Front.Tok(c.ToString()));
            Assert.Single(parts);
            Assert.Equal(new long[] { 0 }.Concat(ipa).Concat(new long[] { 0 }), parts[0].ids);
            // Counting from the leading 0, ids[9] is the space and ids[17] is the full stop of the
            // IPA line.
            Assert.Equal(new[] { 12L, 5L }, new[] { parts[0].ids[9], parts[0].ids[17] });
            Assert.Equal(parts[0].ids.Length, parts[0].dur.Length);
        }

        [Fact]
        public void PartsCutAfterSentenceEndsOnlyWhenAsked()
        {
            Assert.Equal(new[] { "Так. Ні?! Ну…" }, Front.Parts("Так. Ні?! Ну…", -1));
            // ?! stays one end mark, the double space is trimmed away, and the unended далі still
            // becomes a part.
            Assert.Equal(new[] { "Так.", "Ні?!", "Ну…", "далі" }, Front.Parts("Так. Ні?!  Ну… далі", 0));
        }

        [Fact]
        public void IpaFollowsTheRulesThatRhythmReads()
        {
            Assert.Equal("lʲa jama mjasɔ jiʒa silʲ", Front.Ipa("ля яма м'ясо їжа сіль", false));
            Assert.Equal("ʋɔu̯k mii̯ ʋuxɔ dau̯.", Front.Ipa("вовк мій вухо дав.", false));
            Assert.Equal("d͡zʋin d͡ʒmilʲ t͡sɛ t͡ʃas ʃt͡ʃɔ znanːʲa ɦɡ", Front.Ipa("дзвін джміль це час що знання гґ", false));
            Assert.Equal("§prɪʋˈit~, mɔjˈa", Front.Ipa("§приві́т~, моя́", false));
            Assert.Equal("prɪʋˈit, mɔjˈa", Front.Ipa("§приві́т~, моя́", true));
            // Prep drops 1 and the brackets but not the spaces on either side of 1, hence the two
            // spaces.
            Assert.Equal("tɪ ɦu  pɛ", Front.Ipa(Front.Prep("Ти-ГУ 1 (пе)"), true));
        }
    }
}
