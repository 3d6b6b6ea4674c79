/*
 * Scene names as string constants, so every load or check uses one spelling per scene.
 */
namespace Nightfall
{
    public static class SceneNames
    {
        public const string MainMenu = "MainMenu";
        public const string Loading = "Loading";
        public const string TestRange = "TestRange";
        public const string Grenztal = "Grenztal";
        public const string Rabenfeld = "Rabenfeld";
    }
}
