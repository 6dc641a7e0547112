using System.Collections.Generic;
using RouteCreator;
using UnityEngine;

namespace TrainingManager
{
    /// <summary>
    /// The training manager editor's side of the routes: the ground they are drawn on, their lines,
    /// the camera and the selected node.
    /// </summary>
    public class TrainingManagerEditorFreeRouteManager : MonoBehaviour
    {
        public int groundLayerMask;
        public Camera _cam;
        public FreeRouteNode _selectedNode;
        public Dictionary<int, FreeRouteLineRenderer> _lineRenderers = new Dictionary<int, FreeRouteLineRenderer>();

        private int _lastRouteNameId;

        public int getAvailableRouteNameId() => ++_lastRouteNameId;

        public void setRouteLineRendererEnabled(FreeRouteController route, bool value)
        {
            _lineRenderers[route.routeData.id]._unityEngineLineRender.enabled = value;
        }
    }
}

namespace RouteCreator
{
    /// <summary>
    /// The simulator's side of the routes: the ground they run on.
    /// </summary>
    public class FreeRouteRuntimeManager : MonoBehaviour
    {
        public int groundLayerMask;
    }
}
