using Xunit;

namespace Nightfall.Tests.Menu
{
    public class StartTests : GameTest
    {
        [Fact]
        public void GuestReachesTheMainMenu()
        {
            StartAsGuest();
            string screen = Screen();
            Assert.Contains("REKRUT I  ·  LEVEL 1", screen);
            Assert.Contains("LOKAL HOSTEN", screen);
        }
    }
}
