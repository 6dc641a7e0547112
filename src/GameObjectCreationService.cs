using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TellaDor.Services
{
    public interface IGameObjectCreationService
    {
        void GetEntity(string name, Action<GameObject> loaded);
        void NetCreate(GameObject original, Action<GameObject> spawned);
    }

    /// <summary>
    /// Loads an entity's prefab by name and spawns it on this machine, the one place the network spawn
    /// happens when nothing else shares the scene.
    /// </summary>
    public class GameObjectCreationService : IGameObjectCreationService
    {
        public void GetEntity(string name, Action<GameObject> loaded)
        {
            loaded(Resources.Load<GameObject>(name));
        }

        public void NetCreate(GameObject original, Action<GameObject> spawned)
        {
            spawned(Object.Instantiate(original));
        }
    }
}
