using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Loader;
using Xunit;
using ZenbeRel;

namespace ZenbeRel.Tests
{
    /// <summary>
    /// res keeps its culture in static state, so every test of it stays in this one class, whose
    /// tests xunit runs one after another.
    /// </summary>
    public class ResTests
    {
        [Fact]
        public void Str_gives_the_text_that_the_embedded_resource_holds_for_a_key()
        {
            Assert.Equal("Line #", res.Str("Lines"));
        }

        [Fact]
        public void Str_looks_the_key_up_without_spaces_and_hyphens_and_in_any_case()
        {
            Assert.Equal("Heal pipes to fitting smartly without bbSheets", res.Str("heal 2-Pipes"));
        }

        [Fact]
        public void Str_drops_punctuation_only_when_the_text_as_given_is_missing()
        {
            Assert.Equal("Line #", res.Str("Lines?"));
            Assert.Equal("Activating, please wait...", res.Str("Activating, please wait"));
        }

        [Fact]
        public void Str_reads_Options_Undo_and_Redo_under_their_resource_names()
        {
            Assert.Equal("RibbonOptions", res.Str("Options"));
            Assert.Equal("RedoText", res.Str("redo"));
        }

        [Fact]
        public void Str_gives_back_the_callers_text_when_no_resource_matches()
        {
            Assert.Equal("No such text, anywhere", res.Str("No such text, anywhere"));
        }

        [Fact]
        public void getCulture_gives_the_saved_language_before_any_text_is_looked_up()
        {
            // A fresh copy of ZenbeRel, in which nothing has looked a text up or set a culture yet.
            var context = new AssemblyLoadContext("fresh", true);
            try
            {
                var fresh = context.LoadFromAssemblyPath(typeof(res).Assembly.Location).GetType("ZenbeRel.res");
                Assert.Equal("en", fresh.GetMethod("getCulture").Invoke(null, null));
            }
            finally
            {
                context.Unload();
            }
        }

        [Fact]
        public void setCulture_switches_the_language_and_tells_the_listeners()
        {
            var heard = new List<string>();
            res.localizationEventDelegate listener = heard.Add;
            res.localizationEvent += listener;
            try
            {
                res.setCulture("es", false);
                Assert.Equal("es", res.getCulture());
                Assert.Empty(heard);
                // No Spanish data ships, so the neutral text is used.
                Assert.Equal("Line #", res.Str("Lines"));

                res.setCulture("de");
                Assert.Equal(new[] { "de" }, heard);

                Assert.Throws<CultureNotFoundException>(() => res.setCulture("no such culture"));
                Assert.Equal("de", res.getCulture());
                Assert.Single(heard);
            }
            finally
            {
                res.localizationEvent -= listener;
                res.setCulture("en", false);
            }
        }
    }
}
