using UnityEngine;

namespace Host
{
    /// <summary>
    /// Lays out the scene in code: the program's managers, controllers, assets and events, wired as the
    /// scene and prefabs would. Tests build the scene through the same code.
    /// </summary>
    public class Scene
    {
        public ConsoleInput Input { get; private set; }

        public static Scene Build()
        {
            var scene = new Scene();
            scene.Input = new ConsoleInput(scene);
            return scene;
        }
    }
}
