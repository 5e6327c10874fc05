using System.IO;
using System.Linq;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using Xunit;

namespace ELLEDEX.Tests
{
    public class GenerationTests : WorldTest
    {
        [Fact]
        public void EnteringTheDungeonGeneratesTheFloorAndWritesItsData()
        {
            m_world.EnterDungeon("1234");

            Assert.Empty(m_liErrors);
            Assert.False(DungeonGenerationManager.s_bGeneratingDungeon);
            string strData = File.ReadAllText(m_world.strLatestGenerationDataFile());
            Assert.Contains("Generated floor is The Crypt", strData);
            Assert.Contains("SLOT: Slot_Entry", strData);
        }
    }
}
