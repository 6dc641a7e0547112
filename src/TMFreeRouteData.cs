using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace RouteCreator
{
    /// <summary>
    /// The nodes of a route, in driving order.
    /// </summary>
    public class FreeRouteNodes : List<FreeRouteNode>
    {
        // Set when the route has changes that are not saved.
        public bool isDirty;

        public int nodeCount => Count;

        public Transform[] controlPath => this.Select(node => node.transform).ToArray();

        public bool nodesInserted() => this.Any(node => !node.isPartOfLineRenderPath);

        public void setDirty() => isDirty = true;
    }

    /// <summary>
    /// A route as it is saved inside a scenario file.
    /// </summary>
    public class TMFreeRouteData
    {
        public int id;
        public string name;
        public string prefab;
        public bool loop;
        public float initialSpeed;
        public Vector3 characterPosition;
        public Vector3 characterRotation;
        public List<Vector3> floorPoints = new List<Vector3>();

        [XmlIgnore] public FreeRouteNodes nodes = new FreeRouteNodes();

        // The node settings as they were read, until the route is rebuilt from them.
        [XmlIgnore] public FreeRouteNode.Settings[] serializedNodes;

        public FreeRouteNode.Settings[] nodeSettings
        {
            get => nodes.Select(node => node.settings).ToArray();
            set => serializedNodes = value;
        }

        // The drawn path: the nodes that were clicked, not the inserted ones.
        [XmlIgnore]
        public Vector3[] lineRendererPath =>
            nodes.Where(node => node.isPartOfLineRenderPath).Select(node => node.nodePos).ToArray();

        [XmlIgnore] public Transform[] controlPath => nodes.controlPath;

        public TMFreeRouteData()
        {
        }

        public TMFreeRouteData(Vector3 initPos, int id, FreeRoutesInstaller.RouteDefaultSettings defaultSettings,
            int nameId)
        {
            this.id = id;
            name = $"Route {nameId}";
            loop = defaultSettings.loop;
            initialSpeed = defaultSettings.initialSpeed;
            characterPosition = initPos;
        }
    }
}
