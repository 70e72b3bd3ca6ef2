// Stand-in for the Unity engine's SceneManagement: scenes are builders the host registers, loaded at the end of the frame.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = EngineHost.SceneName(EngineHost.sceneIndex), buildIndex = EngineHost.sceneIndex };
        public static void LoadScene(string sceneName) => EngineHost.RequestScene(EngineHost.SceneIndex(sceneName), sceneName);
        public static void LoadScene(int sceneBuildIndex) => EngineHost.RequestScene(sceneBuildIndex, sceneBuildIndex.ToString());
    }
}
