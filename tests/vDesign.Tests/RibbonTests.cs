using Autodesk.Revit.UI;
using Xunit;

namespace vDesign.Tests
{
    public class RibbonTests
    {
        /// <summary>
        /// OnStartup builds the ribbon behind the licence check, which can't pass here; the test
        /// starts where the check leaves off, with the ribbon builder OnStartup calls.
        /// </summary>
        [Fact]
        public void EveryRibbonButtonRunsACommandOfTheAddIn()
        {
            var ui = new UIControlledApplication();
            // The last step wraps the panels for language changes on WPF's dispatcher, which needs
            // Windows; every panel is built before it.
            Exception last = Record.Exception(() => Zenvizo.vikingRibbon.VikingRibbon(ui));
            Assert.True(last == null || last.StackTrace.Contains("RibbonLocalization"), last?.ToString());

            var buttons = ui.GetRibbonPanels(utilsNameSpace.config.title).SelectMany(p => p.GetItems())
                .SelectMany(i => i is PulldownButton p ? p.GetItems().Cast<RibbonItem>() : new[] { i }).OfType<PushButton>().ToList();
            var assembly = typeof(Zenvizo.vDesign).Assembly;
            foreach (PushButton b in buttons)
            {
                Assert.Equal(assembly.Location, b.AssemblyName);
                Type command = assembly.GetType(b.ClassName);
                Assert.True(command != null && typeof(IExternalCommand).IsAssignableFrom(command) && !command.IsAbstract, b.ClassName);
            }

            // Every key of the configuration gets its button.
            var keys = utilsNameSpace.config.utSprinkler.Keys.Concat(utilsNameSpace.config.utPipeAndFittings.Keys).Concat(utilsNameSpace.config.utEMEAPipes.Keys);
            Assert.All(keys, k => Assert.Contains(buttons, b => b.ClassName == "UtilitiesLibrary." + k));
            Assert.All(utilsNameSpace.config.infItems.Keys, k => Assert.Contains(buttons, b => b.ClassName == "InformationLibrary." + k));
        }
    }
}
