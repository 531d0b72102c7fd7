// Stand-in of Unity's SceneManager: scenes are built by builders the host registers (EngineHost.RegisterScene).
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name, int handle) { this.name = name; this.handle = handle; }
        public string name { get; }
        public int handle { get; }

        public GameObject[] GetRootGameObjects()
        {
            int sceneHandle = handle;
            return Engine.AllGameObjects().Where(g => g.transform.parent == null && g.scene.handle == sceneHandle).ToArray();
        }
    }

    public static class SceneManager
    {
        private static Scene active;
        private static int nextHandle = 1;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>Loads at the end of the frame: the old scene's objects are destroyed, then the builder runs.</summary>
        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            foreach (Transform t in go.transform.SelfAndDescendants()) t.gameObject.scene = scene;
        }

        internal static Scene SetActive(string sceneName) => active = new Scene(sceneName, nextHandle++);

        internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
