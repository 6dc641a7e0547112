/*
 * Fills the route settings and binds them, with the node and line factories and the creation
 * service, into the installer's container. InstallBindings first reads the character list through
 * readInfoJSON, so the JSON file must be present, and the container must already be given to the
 * installer, when bindings are installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TellaDor.Services;
using UnityEngine;
using Zenject;

namespace RouteCreator
{
    public class FreeRoutesInstaller : MonoInstaller
    {
        [Serializable]
        public class RouteDefaultSettings
        {
            public AssetType FreeRouteEntityType;
            public float initialSpeed;
            public bool loop;
        }

        [Serializable]
        public class FreeRouteSettings
        {
            // Option key -> prefab name and asset type, read by FreeRouteAttributesManager.readInfoJSON.
            public Dictionary<string, Tuple<string, AssetType>> characterOptions;
            public RuntimeAnimatorController pedestrianAnimatorController;
            public GameObject wheelChair;
            public RouteDefaultSettings routeDefaultSettings = new RouteDefaultSettings();
        }

        public FreeRouteSettings settings = new FreeRouteSettings();

        public override void InstallBindings()
        {
            // Overwrites any characterOptions set before, so the JSON file is the only source of
            // the character list.
            settings.characterOptions = FreeRouteAttributesManager.readInfoJSON();
            Container.BindInstance(settings);
            Container.BindInstance(new FreeRouteNode.Factory());
            Container.BindInstance(new FreeRouteLineRenderer.FreeRouteLineRendererFactory());
            Container.BindInstance<IGameObjectCreationService>(new GameObjectCreationService());
        }
    }

    public static class FreeRouteAttributesManager
    {
        /// <summary>
        /// Reads the character list that ships beside the program: each option key with the name of its
        /// prefab and its asset type.
        /// </summary>
        public static Dictionary<string, Tuple<string, AssetType>> readInfoJSON()
        {
            // Each top-level property is one option: for example "x": {"prefab": "Sedan", "type":
            // "vehicle"} gives key "x" with ("Sedan", AssetType.vehicle). A missing file, a
            // missing prefab or type property, a type that is not an AssetType name as spelled,
            // case included, or a repeated key throws.
            var path = Path.Combine(AppContext.BaseDirectory, "FreeRouteCharacters.json");
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            return json.RootElement.EnumerateObject().ToDictionary(option => option.Name,
                option => Tuple.Create(option.Value.GetProperty("prefab").GetString(),
                    Enum.Parse<AssetType>(option.Value.GetProperty("type").GetString())));
        }
    }
}
