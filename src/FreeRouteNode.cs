/*
 * Holds one route node's position and driving values in a serializable Settings object that every
 * property reads and writes, so saving a route only has to take each node's settings. The Factory
 * makes a node with a separate NodeUI icon object and puts both its transform and nodePos at the
 * click point. clone copies driving values from another node, and setNodeSprites picks the icon
 * from the node's id and passive flag.
 */
using System;
using UnityEngine;

namespace RouteCreator
{
    /// <summary>
    /// A node of a route: a point of the drawn path and the driving values of the stretch that
    /// starts at it.
    /// </summary>
    public class FreeRouteNode : MonoBehaviour
    {
        /// <summary>
        /// TMFreeRouteData.nodeSettings saves and reloads these objects as they are, so each public
        /// field added here becomes part of the saved route.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public int id;
            public Vector3 nodePos;
            /// <summary>
            /// True for clicked nodes; a node with false is left out of lineRendererPath and makes
            /// nodesInserted return true.
            /// </summary>
            public bool isPartOfLineRenderPath = true;
            public bool isPasiveNode;
            public bool lights;
            public bool backwards;
            public bool forceVehicleSpeed;
            public float forcedSpeed;
            /// <summary>
            /// A new node's speed limit until it is set or cloned.
            /// </summary>
            public float maxSpeed = 30;
            public float accelerationInms2;
            public float brakeIntensity;
        }

        public enum NodeSprite
        {
            First,
            Active,
            Passive
        }

        public Settings settings = new Settings();

        // The node's icon on the editor's canvas and the sprite it shows.
        public Transform nodeUI;
        public NodeSprite nodeSprite;

        public int id { get => settings.id; set => settings.id = value; }
        public Vector3 nodePos { get => settings.nodePos; set => settings.nodePos = value; }
        public bool isPartOfLineRenderPath { get => settings.isPartOfLineRenderPath; set => settings.isPartOfLineRenderPath = value; }
        public bool isPasiveNode { get => settings.isPasiveNode; set => settings.isPasiveNode = value; }
        public bool lights { get => settings.lights; set => settings.lights = value; }
        public bool backwards { get => settings.backwards; set => settings.backwards = value; }
        public bool forceVehicleSpeed { get => settings.forceVehicleSpeed; set => settings.forceVehicleSpeed = value; }
        public float forcedSpeed { get => settings.forcedSpeed; set => settings.forcedSpeed = value; }
        public float maxSpeed { get => settings.maxSpeed; set => settings.maxSpeed = value; }
        public float accelerationInms2 { get => settings.accelerationInms2; set => settings.accelerationInms2 = value; }
        public float brakeIntensity { get => settings.brakeIntensity; set => settings.brakeIntensity = value; }

        /// <summary>
        /// The factory's nodeId decides this: only the node with id 0 counts as the first.
        /// </summary>
        public bool isTheFirst() => id == 0;

        /// <summary>
        /// Takes the source's driving values at pos, keeping its own id and passive flag.
        /// </summary>
        public void clone(FreeRouteNode source, Vector3 pos)
        {
            // Only nodePos moves, not transform.position, while controlPath reads transforms and
            // lineRendererPath reads nodePos; isPartOfLineRenderPath is not copied either.
            nodePos = pos;
            lights = source.lights;
            backwards = source.backwards;
            forceVehicleSpeed = source.forceVehicleSpeed;
            forcedSpeed = source.forcedSpeed;
            maxSpeed = source.maxSpeed;
            accelerationInms2 = source.accelerationInms2;
            brakeIntensity = source.brakeIntensity;
        }

        public void setNodeUITransform()
        {
            // Needs nodeUI, which Factory.Create sets.
            nodeUI.position = nodePos;
        }

        public void setNodeSprites()
        {
            // The first-node check wins: node 0 shows First even when passive, and any other node
            // shows Passive or Active from its flag.
            nodeSprite = isTheFirst() ? NodeSprite.First : isPasiveNode ? NodeSprite.Passive : NodeSprite.Active;
        }

        public class Factory
        {
            public FreeRouteNode Create(Vector3 pos, int nodeId, int routeId)
            {
                // NodeUI is a separate root object, not a child of the node, so setNodeUITransform
                // has to move it to nodePos.
                var node = new GameObject("FreeRouteNode").AddComponent<FreeRouteNode>();
                node.nodeUI = new GameObject("NodeUI").transform;
                node.transform.position = pos;
                node.nodePos = pos;
                node.id = nodeId;
                return node;
            }
        }
    }
}
