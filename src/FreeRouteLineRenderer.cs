using UnityEngine;

namespace RouteCreator
{
    /// <summary>
    /// The line that shows a closed route in the editor, with the collider that clicks on it hit.
    /// </summary>
    public class FreeRouteLineRenderer : MonoBehaviour
    {
        public LineRenderer _unityEngineLineRender;
        public MeshCollider _meshCollider;

        public class FreeRouteLineRendererFactory
        {
            public FreeRouteLineRenderer Create()
            {
                var go = new GameObject("FreeRouteLineRenderer");
                var lineRenderer = go.AddComponent<FreeRouteLineRenderer>();
                lineRenderer._unityEngineLineRender = go.AddComponent<LineRenderer>();
                lineRenderer._meshCollider = go.AddComponent<MeshCollider>();
                return lineRenderer;
            }
        }
    }
}
