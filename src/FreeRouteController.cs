/*
 * Manages one free route: its nodes, the character that follows it, and the ground-level path the
 * character moves on. While editionStatus is true, nodes are appended or inserted. Setting
 * editionStatus to false runs OnRouteClosed, which projects the line-renderer path onto the ground
 * layer as _floorPath and splits its length into per-node partial lengths and percents. play()
 * puts the character back at node 0, and then each Update advances pathPosition, a 0–1 fraction of
 * _floorPath, using the current node's acceleration, braking and speed limits before placing and
 * turning the character. Route data is read and written as a nested FreeRouteData XML element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TellaDor.Services;
using TellaDor.SimulatorModes;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RouteCreator
{
    public partial class
        FreeRouteController : IXmlSerializable, IInitializable
    {
        /// <summary>
        /// Optional, but dereferenced by InitCreatedFromFactoryFreeRoute, routeLineRendererSet,
        /// Initialize in Training Manager mode and the end-of-route branch of Update in that mode.
        /// </summary>
        [InjectOptional]
        private TrainingManager.TrainingManagerEditorFreeRouteManager _frManager;

        /// <summary>
        /// Used only by routeLineRendererSet, to create this route's line renderer the first time
        /// it is needed.
        /// </summary>
        [InjectOptional]
        private FreeRouteLineRenderer.FreeRouteLineRendererFactory _lineRenderFactory;

        /// <summary>
        /// Outside Training Manager mode, Initialize takes the ground layer mask from here.
        /// </summary>
        [InjectOptional]
        private FreeRouteRuntimeManager _frRuntimeManager;

        /// <summary>
        /// Supplies the default route settings, the character options used to pick a prefab, and
        /// the settings handed to each FreeRouteCharacter.
        /// </summary>
        [Inject] //esta no optional
        private FreeRoutesInstaller.FreeRouteSettings _settings;

        /// <summary>
        /// instantiateByName uses it to load an entity by name and then network-create it.
        /// </summary>
        [Inject]
        public IGameObjectCreationService _goCreationService;

        /// <summary>
        /// Chooses between Training Manager behaviour (UI, line renderer, editor manager) and
        /// runtime behaviour in Initialize, OnRouteClosed, Update and setEntity.
        /// </summary>
        [Inject] //esta no optional
        private ISimulatorModes simMode;

        [Inject]
        private FreeRouteNode.Factory _nodeFactory;

        /// <summary>
        /// One ground point per line-renderer path point, in path order; movement, gizmos, the line
        /// renderer and nearest-point searches all read it.
        /// </summary>
        private Vector3[] _floorPath;
        /// <summary>
        /// floorPosition is where the character is put this frame, _lookTarget is the point it
        /// faces, and _initDir runs from the character's start spot to node 0.
        /// </summary>
        private Vector3 floorPosition, _lookTarget, _initDir;

        private TMFreeRouteData _routeData;

        /// <summary>
        /// Holds the nodes, paths, prefab name, initial speed and loop flag; this is the object
        /// that ReadXml and WriteXml convert.
        /// </summary>
        public TMFreeRouteData routeData
        {
            get { return _routeData; }
            set { _routeData = value; }
        }

        /// <summary>
        /// Wraps the spawned entity's transform; instantiateByName destroys and replaces it each
        /// time.
        /// </summary>
        public FreeRouteCharacter _character;
        /// <summary>
        /// Fraction of _floorPath already covered. It can briefly leave 0–1 before Update wraps it
        /// (loop) or clamps it to 1.
        /// </summary>
        private float pathPosition;
        private RaycastHit hit, hit2;
        /// <summary>
        /// Reset to 32 at the start of each setFloorPath, which then doubles it on misses.
        /// </summary>
        private float rayLength = 32;
        /// <summary>
        /// Length of _floorPath; speeds are divided by it to get path fractions per second.
        /// </summary>
        private float pathLength;
        private float pathStraightRouteLenght;
        /// <summary>
        /// Chooses whether partial lengths are measured along _floorPath (true) or from the control
        /// points alone.
        /// </summary>
        private bool _nodesInserted;
        /// <summary>
        /// Scaled by a node's brakeIntensity and added to its acceleration; brakeIntensity 3 with
        /// acceleration 1 gives a net -2.
        /// </summary>
        private readonly float brakingDecelerationInms2 = -1;
        /// <summary>
        /// Path fraction added to pathPosition by the current frame.
        /// </summary>
        private float _deltaPath;
        private bool _editionStatus;

        /// <summary>
        /// Assigning false runs OnRouteClosed every time, even if it was already false. The
        /// node-adding methods return early while it is false.
        /// </summary>
        public bool editionStatus
        {
            get { return _editionStatus; }
            set
            {
                _editionStatus = value;
                if (!_editionStatus)
                {
                    OnRouteClosed();
                }
            }
        }

        private bool _isPlaying;

        /// <summary>
        /// Turning it on re-enables a pedestrian's disabled animator. stop, resume and setRoutePlay
        /// write _isPlaying directly and skip this.
        /// </summary>
        public bool isPlaying
        {
            get { return _isPlaying; }
            set
            {
                _isPlaying = value;
                if (_isPlaying)
                {
                    if (_character.isPedestrian)
                    {
                        if (!_character.animator.enabled)
                        {
                            _character.animator.enabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-segment lengths between consecutive control points, and the same lengths as
        /// fractions of the whole. Running sums of the percents give the node boundaries used by
        /// getCurrentNode and getNeighborNodeIndexes.
        /// </summary>
        private float[] _routePartialPaths, _routePartialPercents;
        private int _groundLayerMask;
        /// <summary>
        /// Set only at the end of OnRouteClosed, when the route has at least two nodes.
        /// </summary>
        public bool _isClosed;
        /// <summary>
        /// Largest gap between a path point and its ground hit, plus the final heightIncrement.
        /// </summary>
        public float _rayCastMaxLenght;
        /// <summary>
        /// Look-ahead distance as a path fraction: 0.02 is 2% of the route.
        /// </summary>
        private float lookAheadAmount = 0.02f;
        /// <summary>
        /// Index of the node whose segment holds the character; it selects every per-node setting
        /// during play.
        /// </summary>
        public int _currentNode { get; private set; }
        /// <summary>
        /// When true, OnRouteClosed reuses the stored floorPoints and setCharacterInitRotation
        /// reuses the stored characterPosition instead of raycasting.
        /// </summary>
        public bool _isRouteSetFromSerialized;
        /// <summary>
        /// Created only in Training Manager mode; routeLineRendererSet bakes the line into it for
        /// the mesh collider.
        /// </summary>
        private Mesh _mesh;
        /// <summary>
        /// False until findFloorAndRotation has handled the first frame after resetRoute.
        /// </summary>
        private bool _firstLookAt;

        /// <summary>
        /// Raycasts straight down from each line-renderer path point onto _groundLayerMask and
        /// stores the hits as the route's ground path.
        /// </summary>
        private void setFloorPath()
        {
            Vector3[] originalPath = iTween.getPathPoints(routeData.lineRendererPath);
            List<float> magnitudesList = new List<float>();
            List<Vector3> rayCastPoints = new List<Vector3>();
            // The ray starts this far above the point. It doubles with rayLength on a miss and is
            // not reset per point, so later points start from whatever values earlier misses left.
            int heightIncrement = 1;
            rayLength = 32.0f;
            RaycastHit rayCastPoint;
            Vector3 unityRayPoint = Vector3.zero;

            // Physics.Raycast does not hit disabled colliders, so inactive terrain colliders are
            // switched on for the casts and recorded so they can be switched back off.
            var terrainColliders = Resources.FindObjectsOfTypeAll(typeof(TerrainCollider)) as Collider[];
            var disabledTerrainColliders = new List<Collider>();
            foreach (var terrainCollider in terrainColliders)
            {
                if (!terrainCollider.enabled)
                {
                    terrainCollider.enabled = true;
                    disabledTerrainColliders.Add(terrainCollider);
                }
            }

            foreach (var point in originalPath)
            {
                bool didRayHit = Physics.Raycast(point + (Vector3.up * heightIncrement), -Vector3.up, out rayCastPoint,
                    rayLength, _groundLayerMask);
                if (didRayHit)
                {
                    unityRayPoint = rayCastPoint.point;
                }

                if (!didRayHit)
                {
                    // From 1 and 32, a miss retries with the origin 2, 4, 8, 16, 32 above and
                    // lengths 64 to 1024. The loop ends on a hit or once rayLength reaches 1000 or
                    // more, so after at most five retries.
                    do
                    {
                        heightIncrement *= 2;
                        rayLength *= 2;
                        didRayHit = Physics.Raycast(point + (Vector3.up * heightIncrement), -Vector3.up,
                            out rayCastPoint,
                            rayLength, _groundLayerMask);
                    } while (!didRayHit & heightIncrement < rayLength & rayLength < 1000);

                    // An early return here leaves floorPoints and _floorPath unchanged. The terrain
                    // colliders enabled above are switched back off first.
                    if (!didRayHit)
                    {
                        Debug.LogError($"Raycast did not hit for point {point}");
                        disabledTerrainColliders.ForEach(col => col.enabled = false);
                        return;
                    }

                    unityRayPoint = rayCastPoint.point;
                }

                // Vertical gap from the path point down to its ground hit, kept to size
                // _rayCastMaxLenght.
                var magnitude = Vector3.Magnitude(point - unityRayPoint);
                magnitudesList.Add(magnitude);

                rayCastPoints.Add(unityRayPoint);
            }

            // The stored floorPoints and _floorPath hold the same points, so a saved route can
            // rebuild _floorPath without raycasting.
            routeData.floorPoints = rayCastPoints;
            _floorPath = rayCastPoints.ToArray();
            // Max throws on an empty list, which happens when the path has no points.
            _rayCastMaxLenght = (magnitudesList.Max()) + heightIncrement;

            disabledTerrainColliders.ForEach(col => col.enabled = false);
        }

        /// <summary>
        /// Places the character behind the first control point, along the direction from node 0 to
        /// node 1, then faces it toward node 0. It needs at least two nodes.
        /// </summary>
        public void setCharacterInitRotation()
        {
            Vector3 forward = Vector3.Normalize(routeData.nodes[1].nodePos - routeData.nodes[0].nodePos);
            // Records the character's current euler angles before any change in this method.
            routeData.characterRotation = _character.eulerAngles;
            Renderer meshRenderer;
            switch (_character.type)
            {
                case AssetType.vehicle:
                    meshRenderer =
                        _character.gameObject.transform.GetComponentInChildren<MeshRenderer>();
                    // Vehicles are placed back from the first control point by about half their
                    // length plus one. Meshes shorter than 2.5 are treated as 2.5 long. For
                    // example, a length of 4 gives an offset of 4/2 + 1 = 3.
                    var charZ = meshRenderer.bounds.size.z;
                    charZ = charZ < 2.5f ? 2.5f : charZ;
                    _character.transform.position = routeData.nodes.controlPath[0].position - forward * (charZ / 2 + 1);
                    break;
                case AssetType.pedrestrian:
                    // Pedestrians go 2.5 back and balls 3 back. Other asset types keep their
                    // current position.
                    _character.transform.position = routeData.nodes.controlPath[0].position - forward * 2.5f;
                    break;
                case AssetType.ball:
                    _character.transform.position = routeData.nodes.controlPath[0].position - forward * 3;
                    break;
            }


            if (!_isRouteSetFromSerialized)
            {
                // Casts from 10 above the character with lengths 1, 2, 4 and up to 512. The loop
                // stops on the first hit or once the length passes 500.
                int rayIncrement = 1;
                RaycastHit groundHit;
                while (!Physics.Raycast(_character.transform.position + new Vector3(0, 10, 0), Vector3.down, out groundHit,
                           rayIncrement, _groundLayerMask) && rayIncrement < 500)
                {
                    rayIncrement *= 2;
                }

                _character.transform.position = groundHit.point;
            }
            else
            {
                _character.transform.position = routeData.characterPosition;
            }


            // Stored so that a saved and reloaded route restores this exact starting spot.
            routeData.characterPosition = _character.transform.position;
            // Also read by resetRoute for backwards starts and by findFloorAndRotation on the
            // first frame.
            _initDir = routeData.nodes[0].nodePos - _character.transform.position;
            _character.transform.rotation = Quaternion.LookRotation(_initDir);
        }

        /// <summary>
        /// Cross-checks the partial path values against lengths measured directly on the
        /// line-renderer path. It returns true only when all five checks pass.
        /// </summary>
        private bool iTweenMethodsDebug()
        {
            var segmentSums = new List<float>();
            bool checkPathIsCronologic = true;
            // Each control point's distance along the line-renderer path, minus the previous
            // one's, gives one segment length. A decrease means the control points are not in path
            // order.
            for (var i = 1; i < routeData.controlPath.Length; i++)
            {
                var currentPartialPaths =
                    iTween.getPartialPathLength(routeData.lineRendererPath, routeData.controlPath[i].position);
                var previousPartialPaths =
                    iTween.getPartialPathLength(routeData.lineRendererPath, routeData.controlPath[i - 1].position);
                segmentSums.Add(currentPartialPaths - previousPartialPaths);
                if (previousPartialPaths > currentPartialPaths & checkPathIsCronologic)
                {
                    checkPathIsCronologic = false;
                }
            }

            var percentsSumToOne =
                new List<float>(_routePartialPercents).Sum() - 1 < 0.001f;


            // After nodes are inserted the two totals are not compared, and this check counts as
            // passed.
            var passThrowNodesStraightPlittedPathLengthIsEquals =
                _nodesInserted || iTween.PathLength(routeData.controlPath) == iTween.PathLength(routeData.lineRendererPath);
            var whenApplyingPercentsToOriginalPathLengthIsEquals =
                new List<float>(_routePartialPaths).Sum() == pathLength;

            // Compares each measured segment with the stored partial length by exact float
            // equality. With no segments it stays false.
            var segmentSumsValuesAreEqual = false;
            int index = 0;
            foreach (var element in segmentSums)
            {
                if (element != _routePartialPaths[index])
                {
                    segmentSumsValuesAreEqual = false;
                    break;
                }

                segmentSumsValuesAreEqual = true;
                index++;
            }

            var allChecks = new List<bool>()
            {
                percentsSumToOne,
                segmentSumsValuesAreEqual,
                whenApplyingPercentsToOriginalPathLengthIsEquals,
                passThrowNodesStraightPlittedPathLengthIsEquals,
                checkPathIsCronologic
            };

            return !allChecks.Contains(false);
        }

        public void OnRouteClosed()
        {
            // A loaded route reuses its saved ground points, so no raycasts run.
            if (_isRouteSetFromSerialized)
            {
                _floorPath = routeData.floorPoints.ToArray();
            }
            else //when is a new route creation
            {
                // The zero-filled array stays in place if setFloorPath returns early after a
                // raycast miss.
                _floorPath = new Vector3[iTween.getPathPoints(routeData.lineRendererPath).Length];
                setFloorPath();
            }


            // With fewer than two nodes, no lengths are computed and _isClosed stays false.
            if (routeData.nodes.nodeCount < 2)
            {
                return;
            }

            pathLength = iTween.PathLength(_floorPath);
            pathStraightRouteLenght = iTween.PathStraightRouteLength(routeData.controlPath);
            _nodesInserted = routeData.nodes.nodesInserted();


            // With inserted nodes, segment lengths follow the ground path between control points;
            // otherwise they come from the control points alone.
            _routePartialPaths = _nodesInserted
                ? iTween.PathPartialLengths(routeData.controlPath, _floorPath)
                : iTween.PathPartialLengths(routeData.controlPath);
            _routePartialPercents = _nodesInserted
                ? iTween.PathPartialPercents(routeData.controlPath, _floorPath)
                : iTween.PathPartialPercents(routeData.controlPath);


            // Node transforms are updated before the line renderer is rebuilt; sprites are set
            // last. This happens only in the editor mode.
            if (simMode.IsTrainingManagerMode())
            {
                routeData.nodes.ForEach(node => node.setNodeUITransform());
                routeLineRendererSet();
                routeData.nodes.ForEach(node => node.setNodeSprites());
            }


            _isClosed = true;
        }

        /// <summary>
        /// Loads the named entity, network-creates it at node 0, destroys the old character and
        /// wraps the new one. Because this happens inside callbacks, code that runs after this call
        /// and before they fire still sees the previous _character.
        /// </summary>
        public void instantiateByName(string name)
        {
            try
            {
                _goCreationService.GetEntity(name, (loadedObject) =>
                {
                    _goCreationService.NetCreate(loadedObject, spawned =>
                    {
                        spawned.transform.position = routeData.nodes[0].nodePos;
                        CreatorTemplates.Instantiate(spawned, Mode.Simulation);
                        // The old character is destroyed at once, so two characters never follow
                        // the same route.
                        if (ObjectUtil.IsNotNull(_character))
                        {
                            Object.DestroyImmediate(_character.gameObject);
                        }

                        _character = new FreeRouteCharacter(spawned.transform, _settings);
                    });
                });
            }
            catch (Exception e)
            {
                Debug.LogError("Unable to instantantiate free route's character! You probably need to assign asset bundle to prefab");
                Debug.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Gives raycasts their ground layer. A mask left at 0 hits no layer, so setFloorPath and
        /// setCharacterInitRotation depend on this having run first.
        /// </summary>
        public void Initialize() //Use the _groundlayerMask from TM Internal Controller
        {
            if (simMode.IsTrainingManagerMode())
            {
                _groundLayerMask = _frManager.groundLayerMask;
                _mesh = new Mesh();
            }
            else
            {
                _groundLayerMask = _frRuntimeManager.groundLayerMask;
            }
        }

        /// <summary>
        /// initPos is not stored; the constructor only resets the look target.
        /// </summary>
        [Inject]
        public FreeRouteController(Vector3 initPos)
        {
            _lookTarget = Vector3.zero;
        }

        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create the instance before calling
        /// ReadXml.
        /// </summary>
        public FreeRouteController()
        {
            _lookTarget = Vector3.zero;
        }


        /// <summary>
        /// This method is used when the controller instance is created from the factory from a button click. It starts an empty route.
        /// </summary>
        /// <param name="initPos"></param>
        public void InitCreatedFromFactoryFreeRoute(Vector3 initPos)
        {
            // Must be true before createFreeRouteNode, which returns early otherwise.
            editionStatus = true;
            var hashCode = Guid.NewGuid().GetHashCode();
            routeData = new TMFreeRouteData(initPos, hashCode, _settings.routeDefaultSettings,
                _frManager.getAvailableRouteNameId());


            createFreeRouteNode(initPos);

            // Takes the prefab name of the first character option whose entity type matches the
            // default route setting.
            var prefab = _settings.characterOptions
                .FirstOrDefault(entity =>
                    entity.Value.Item2 == _settings.routeDefaultSettings.FreeRouteEntityType).Value.Item1;
            routeData.prefab = prefab;

            instantiateByName(prefab);

            // Selects the new route's only node in the editor manager, then sets the ground mask.
            _frManager._selectedNode = routeData.nodes[0];
            Initialize();
        }

        /// <summary>
        /// This method is used when the controller instance is read from a scenario file (ReadXml) and injected. It
        /// rebuilds the saved route: its nodes, its character and its floor path from the stored floor points.
        /// </summary>
        public void InitCreatedFromSerializedFreeRoute()
        {
            // The flag is set first so that the closing call at the end reuses the saved floor
            // points. editionStatus true lets initializeFreeRouteNode add nodes. Setting it back
            // to false runs OnRouteClosed.
            _isRouteSetFromSerialized = true;
            editionStatus = true;
            Initialize();
            foreach (var node in routeData.serializedNodes)
            {
                initializeFreeRouteNode(node.nodePos, node.id, routeData.id, node);
            }

            setEntity(routeData.prefab);
            editionStatus = false;
        }

        /// <summary>
        /// Appends a node whose id equals the current node count, so nodes are numbered 0, 1, 2… in
        /// the order they are added.
        /// </summary>
        public void createFreeRouteNode(Vector3 pos)
        {
            if (!editionStatus)
            {
                return;
            }

            var nodeId = routeData.nodes.nodeCount;
            var routeId = routeData.id;


            var freeRouteNode = _nodeFactory.Create(pos, nodeId, routeId);

            freeRouteNode.transform.position = pos;
            freeRouteNode.nodePos = pos;
            freeRouteNode.name = $"tmFreeRouteNode_{nodeId}_fromRoute_{routeId}";

            routeData.nodes.Add(freeRouteNode);


            // The second node is the first moment a start direction exists, so the character is
            // placed then.
            if (routeData.nodes.nodeCount == 2)
            {
                setCharacterInitRotation();
            }
        }

        /// <summary>
        /// Rebuilds one saved node and keeps all its saved settings. Its name prefix depends on
        /// whether it belongs to the line-renderer path.
        /// </summary>
        public void initializeFreeRouteNode(Vector3 pos, int nodeId, int routeId, FreeRouteNode.Settings serializedNode)
        {
            if (!editionStatus)
            {
                return;
            }

            var freeRouteNode = _nodeFactory.Create(pos, nodeId, routeId);

            freeRouteNode.transform.position = pos;
            freeRouteNode.name = serializedNode.isPartOfLineRenderPath
                ? $"tmFreeRouteNode_{serializedNode.id}_fromRoute_{routeData.id}"
                : $"InsertedNode_{serializedNode.id}_fromRoute_{routeData.id}";
            freeRouteNode.settings = serializedNode;

            routeData.nodes.Add(freeRouteNode);
        }

        /// <summary>
        /// Editor gizmos: the line-renderer path in blue and the ground path in green.
        /// </summary>
        public void OnDrawGizmos()
        {
            if (ObjectUtil.IsNotNull(routeData.controlPath))
            {
                iTween.DrawPath(routeData.lineRendererPath, Color.blue);
            }
            if (ObjectUtil.IsNotNull(_floorPath) && _floorPath.Length > 0)
            {
                iTween.DrawPath(_floorPath, Color.green);
            }
        }

        private Vector3 getPointOnPath(Transform[] path, float percent)
        {
            return iTween.PointOnPath(path, percent);
        }

        /// <summary>
        /// Speed is updated first, then converted into this frame's path step, and then
        /// pathPosition advances.
        /// </summary>
        private void updateMovement()
        {
            updateCharacterMovement();
            updateDeltaPath();
            pathPosition += _deltaPath;
        }

        /// <summary>
        /// Running sum of entries 0 to node inclusive; [0.25, 0.5, 0.25] with node 1 gives 0.75.
        /// </summary>
        private float sumOfElementsUntilSelfNodeIncluded(float[] array, int node)
        {
            float sum = 0;
            for (int i = 0; i <= node; i++)
            {
                sum += array[i];
            }

            return sum;
        }

        /// <summary>
        /// Returns the first segment whose cumulative percent reaches pathPos. With [0.25, 0.5,
        /// 0.25], 0.3 passes 0.25 but not 0.75, so it returns 1; 0 returns 0.
        /// </summary>
        private int getCurrentNode(float pathPos)
        {
            int i = 0;
            while (pathPos > sumOfElementsUntilSelfNodeIncluded(_routePartialPercents, i))
            {
                i++;
            }

            return i;
        }

        private void updateCharacterMovement()
        {
            // Taking the position modulo 1 maps a completed lap back to the first segment.
            _currentNode = getCurrentNode(_character.distanceTraveled / pathLength % 1);

            // Braking means the net of node braking and node acceleration is negative;
            // brakeIntensity 2 with acceleration 1 gives -1.
            bool isBraking = ((brakingDecelerationInms2 * routeData.nodes[_currentNode].brakeIntensity) +
                              routeData.nodes[_currentNode].accelerationInms2) < 0;

            if(!routeData.nodes[_currentNode].forceVehicleSpeed)
            {
                // Acceleration is applied only while moving faster than 0.1, at the path start, or
                // on a node with its own acceleration. Otherwise the character is held still.
                if (_character.speed.magnitude > 0.1f || iTween.nearlyEqualFloats(pathPosition, 0, 0.01f) ||
                    routeData.nodes[_currentNode].accelerationInms2 != 0)
                {
                    _character.accel = _character.transform.forward *
                                       ((brakingDecelerationInms2 * routeData.nodes[_currentNode].brakeIntensity) +
                                        routeData.nodes[_currentNode].accelerationInms2);
                    // +1, -1 or 0, depending on whether acceleration points along or against the
                    // facing.
                    _character.accelSign =
                        Math.Sign(Vector3.Dot(_character.accel,
                            _character.transform.forward)); //auxiliary value to compare later the accel sign
                }
                else
                {
                    _character.accel = Vector3.zero;
                    _character.speed = Vector3.zero;
                }
            }
         

            // The speed before re-alignment is kept so that a reversal against the facing can be
            // detected below.
            var prevSpeed = _character.speed;
            // Keeps the speed's size but points it along the current facing.
            _character.speed = _character.transform.forward * _character.speed.magnitude;
            if (pathPosition == 0)
            {
                _character.speed = _character.transform.forward * routeData.initialSpeed;
            }

            if (routeData.nodes[_currentNode].forceVehicleSpeed)
            {
                _character.speed = _character.transform.forward * routeData.nodes[_currentNode].forcedSpeed;
            }

            // At or under the node limit: a braking character whose previous velocity points
            // opposite its facing (cosine within 0.01 of -1) stops; otherwise acceleration is
            // integrated over the frame.
            if ((_character.speed.magnitude <= routeData.nodes[_currentNode].maxSpeed) &&
                !routeData.nodes[_currentNode].forceVehicleSpeed) //if the vehicle needs to brake
            {
                //test if vehicle needs stop on node
                if (isBraking &&
                    iTween.nearlyEqualFloats(
                        Vector3.Dot(prevSpeed, _character.transform.forward) /
                        prevSpeed.magnitude, -1, 0.01f))
                {
                    stop();
                    return;
                }

                _character.speed += _character.accel * Time.deltaTime;
                //vehicle can't surpass nodes max speed
            }

            else if ((_character.speed.magnitude > routeData.nodes[_currentNode].maxSpeed) &&
                     !routeData.nodes[_currentNode].forceVehicleSpeed)
            {
                // Above the limit the speed is cut to just under it; a max of 10 gives 9.9.
                _character.speed =
                    Vector3.Normalize(_character.speed) * (routeData.nodes[_currentNode].maxSpeed - 0.1f);
            }
        }

        /// <summary>
        /// Converts speed into a path-fraction step, then corrects it, because equal fractions of
        /// the spline are not equal distances.
        /// </summary>
        private void updateDeltaPath()
        {
            var percentPerSecond = routeData.nodes[_currentNode].forceVehicleSpeed
                ? routeData.nodes[_currentNode].forcedSpeed / pathLength
                : _character.speed.magnitude / pathLength;

            if (percentPerSecond != 0)
            {
                // Multiplying back by pathLength recovers the speed or forced speed in distance
                // per second.
                var speed = pathLength * percentPerSecond;
                var timeValue = percentPerSecond * Time.deltaTime;

                float speedRatio = 0;

                Vector3 nextPosition = iTween.PointOnPath(_floorPath, pathPosition + timeValue);
                Vector3 currentPosition = iTween.PointOnPath(_floorPath, pathPosition);
                // Two identical samples (a step below the percent's precision, as the few 1e-7 of
                // speed that braking can leave) measure no speed: the step is then not scaled.
                var estimatedSpeed = Vector3.Magnitude(nextPosition - currentPosition) / Time.deltaTime;

                // Example: speed 10 on a 200-long path gives 0.05 per second and a step of 0.001
                // at deltaTime 0.02. If that step covers only 0.15, the measured speed is 7.5, the
                // ratio is 1.333, and the step becomes about 0.00133.
                speedRatio = estimatedSpeed > 0 ? speed / estimatedSpeed : 1;
                _deltaPath = timeValue * speedRatio;
                return;
            }

            // Zero speed leaves the character where it is this frame.
            _deltaPath = 0;
        }

        private void findFloorAndRotation()
        {
            // Exactly 1 is kept as 1, since 1 % 1 would put the character back at the start.
            var floorPathPosition = pathPosition != 1 ? pathPosition % 1 : 1;
            floorPosition = iTween.PointOnPath(_floorPath, floorPathPosition);
            // Backwards nodes make the character face the other way along the path.
            var backwardsMultiplier = routeData.nodes[_currentNode].backwards ? -1 : 1;
            if (floorPathPosition - lookAheadAmount >= 0 && floorPathPosition + lookAheadAmount <= 1)
            {
                _lookTarget = iTween.PointOnPath(_floorPath,
                    floorPathPosition + (lookAheadAmount * backwardsMultiplier));
            }
            else if (floorPathPosition + lookAheadAmount > 1)
            {
                var normalOfLookTarget = (Vector3.Normalize(iTween.PointOnPath(_floorPath, 1) -
                                                            iTween.PointOnPath(_floorPath,
                                                                floorPathPosition - lookAheadAmount)));
                _lookTarget = iTween.PointOnPath(_floorPath, floorPathPosition) +
                              normalOfLookTarget * lookAheadAmount * backwardsMultiplier;
            }

            // Near the start, the very first frame looks along _initDir; later frames look at a
            // fixed point ahead, or at the start point when moving backwards.
            if (floorPathPosition - lookAheadAmount < 0 && pathPosition < 1)
            {
                //this logic avoids the car to look at the starting point during the first frame
                if (!_firstLookAt)
                {
                    _lookTarget = floorPosition + _initDir * lookAheadAmount * backwardsMultiplier;
                    _firstLookAt = true;
                    return;
                }

                _lookTarget = backwardsMultiplier == 1
                    ? iTween.PointOnPath(_floorPath, lookAheadAmount)
                    : iTween.PointOnPath(_floorPath, 0);
            }
        }

        public void Update()
        {
            if (_isPlaying)
            {
                // Distance is recomputed from the previous frame's pathPosition, so the node
                // lookup uses where the character was, not where it is going.
                _character.distanceTraveled = iTween.getPartialPathLength(_floorPath, pathPosition);

                updateMovement();
                if (_character.isVehicle)
                {
                    _character.lights = routeData.nodes[_currentNode].lights;
                    if (routeData.nodes[_currentNode].brakeIntensity > 0)
                    {
                        _character.brakingLightsOn();
                    }
                    else
                    {
                        _character.brakingLightsOff();
                    }
                }

                if (routeData.loop)
                {
                    // Passing the end on a looped route restarts from the beginning: character
                    // placement, facing and the node 0 speed are applied again.
                    if (pathPosition > 1)
                    {
                        pathPosition = 0;
                        _character.distanceTraveled = 0;
                        setCharacterInitRotation();
                        if (routeData.nodes[0].backwards)
                        {
                            _character.transform.rotation = Quaternion.LookRotation(-_character.transform.forward);
                        }

                        _character.speed = routeData.nodes[0].forceVehicleSpeed
                            ? _character.transform.forward * routeData.nodes[0].forcedSpeed
                            : _character.transform.forward * routeData.initialSpeed;
                    }
                    else if (pathPosition < 0)
                    {
                        // A negative position wraps by one whole lap back into 0–1.
                        pathPosition++;
                    }
                }
                else
                {
                    if (pathPosition > 1)
                    {
                        // A non-looped route is clamped to its end and stopped. In the editor, the
                        // route line is shown again.
                        pathPosition = 1;
                        stop();
                        if (simMode.IsTrainingManagerMode())
                        {
                            _frManager.setRouteLineRendererEnabled(this, true);
                        }
                    }
                }

                // Still runs after a stop in this frame, so the character is placed at the clamped
                // end.
                findFloorAndRotation();

                _character.move(floorPosition, routeData.nodes[_currentNode].backwards);
                _character.transform.LookAt(_lookTarget);
            }
        }

        #region Serialization

        /// <summary>
        /// Reads past the wrapping element, deserializes the nested FreeRouteData element into
        /// routeData, then consumes the closing tag.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement();

            var rootAttribute = new XmlRootAttribute("FreeRouteData");
            var xmlSerializer = new XmlSerializer(typeof(TMFreeRouteData), rootAttribute);
            routeData = (TMFreeRouteData) xmlSerializer.Deserialize(reader);

            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the FreeRouteData element; the surrounding element is written by whoever
        /// serializes this controller.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            var rootAttribute = new XmlRootAttribute("FreeRouteData");
            var xmlSerializer =
                new XmlSerializer(typeof(TMFreeRouteData),
                    rootAttribute);
            xmlSerializer.Serialize(writer, routeData);
        }

        /// <summary>
        /// Returning null is the usual IXmlSerializable answer when no schema is provided.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The character is deactivated while it is reset. Going through the isPlaying property
        /// turns a pedestrian's animator back on.
        /// </summary>
        public void play()
        {
            _character.gameObject.SetActive(false);
            resetRoute();
            _character.gameObject.SetActive(true);
            isPlaying = true;
        }

        public void stop()
        {
            // Writes the field directly, so the isPlaying setter logic is skipped.
            _isPlaying = false;
            _character.stopAnimation();
        }

        public void resume()
        {
            _isPlaying = true;
        }

        public void setRoutePlay(bool value)
        {
            _isPlaying = value;
        }

        /// <summary>
        /// Puts the character at node 0 with the facing from setCharacterInitRotation and the start
        /// speed, and clears all progress.
        /// </summary>
        public void resetRoute()
        {
            _character.speed = Vector3.zero;
            _character.accel = Vector3.zero;
            setCharacterInitRotation();
            // Overrides the position set by setCharacterInitRotation but keeps its rotation.
            _character.transform.position = routeData.nodes[0].nodePos;
            _character.speed = routeData.nodes[0].forceVehicleSpeed
                ? _character.transform.forward * routeData.nodes[0].forcedSpeed
                : _character.transform.forward * routeData.initialSpeed;
            if (routeData.nodes[0].backwards)
            {
                // A backwards first node faces the character away from node 0.
                _character.transform.LookAt(_character.transform.position - _initDir);
            }

            _character.distanceTraveled = 0;
            pathPosition = 0;
            // Clearing this flag makes the first frame use _initDir again.
            _firstLookAt = false;
            _currentNode = 0;
        }

        /// <summary>
        /// Renumbers every node to its list index and renames its GameObject to match. It runs
        /// after each removal or insertion.
        /// </summary>
        public void nodeIdsReset()
        {
            var count = routeData.nodes.nodeCount;
            for (var i = 0; i < count; i++)
            {
                routeData.nodes[i].id = i;
                routeData.nodes[i].gameObject.name = routeData.nodes[i].isPartOfLineRenderPath
                    ? $"tmFreeRouteNode_{i}_fromRoute_{routeData.id}"
                    : $"InsertedNode_{i}_fromRoute_{routeData.id}";
            }
        }

        public void deleteNode(FreeRouteNode node)
        {
            // When the first node is removed, the node with id 1, if there is one, becomes first
            // and is made active.
            if (node.isTheFirst())
            {
                var nextNode = routeData.nodes.Find(nodeElement => nodeElement.id == 1);
                if (nextNode.IsNotNull())
                {
                    nextNode.isPasiveNode = false;
                }
            }

            // Remaining nodes are renumbered right away, so ids stay equal to list positions.
            routeData.nodes.Remove(node);
            nodeIdsReset();
        }

        public void setRouteName(string name)
        {
            routeData.name = name;
            // Marks the node collection changed after the rename.
            routeData.nodes.setDirty();
        }

        public void setEntity(string entity)
        {
            routeData.prefab = entity;
            instantiateByName(entity);
            // Re-placing the character needs a start direction, so it happens only with at least
            // two nodes.
            if (routeData.nodes.nodeCount >= 2)
            {
                setCharacterInitRotation();
            }

            // A character without the component gets it, only in simulation mode.
            var lacksSmartFreeRoute = ObjectUtil.IsNull(_character.gameObject.GetComponent<MojoSharp.SmartObjects.SmartFreeRoute>());
            bool isSimulationMode = simMode.IsSimulationMode();

            if (lacksSmartFreeRoute && isSimulationMode)
            {
                _character.gameObject.AddComponent<MojoSharp.SmartObjects.SmartFreeRoute>();
            }
            routeData.nodes.setDirty();
        }

        /// <summary>
        /// This and the following setters change one field of the node at the given list index,
        /// then mark the node collection dirty.
        /// </summary>
        public void setLights(int node, bool value)
        {
            routeData.nodes[node].lights = value;
            routeData.nodes.setDirty();
        }

        public void setBackwards(int node, bool value)
        {
            routeData.nodes[node].backwards = value;
            routeData.nodes.setDirty();
        }

        public void setForceSpeedBool(int node, bool value)
        {
            routeData.nodes[node].forceVehicleSpeed = value;
            routeData.nodes.setDirty();
        }

        public void setForcedSpeed(int node, float value)
        {
            routeData.nodes[node].forcedSpeed = value;
            routeData.nodes.setDirty();
        }

        public void setMaxSpeed(int node, float value)
        {
            routeData.nodes[node].maxSpeed = value;
            routeData.nodes.setDirty();
        }

        public void setAcceleration(int node, float value)
        {
            routeData.nodes[node].accelerationInms2 = value;
            routeData.nodes.setDirty();
        }

        public void setBrakeIntensity(int node, float value)
        {
            routeData.nodes[node].brakeIntensity = value;
            routeData.nodes.setDirty();
        }

        public void setPassive(int node, bool value)
        {
            routeData.nodes[node].isPasiveNode = value;
            routeData.nodes.setDirty();
        }

        /// <summary>
        /// Keeps one line renderer per route id in the editor manager, creating it on first use. It
        /// draws the ground path 1 wide and bakes it into _mesh for the mesh collider.
        /// </summary>
        public void routeLineRendererSet()
        {
            if (!_frManager._lineRenderers.ContainsKey(routeData.id))
            {
                // The GameObject name gets the route id appended so each route's line can be
                // found.
                _frManager._lineRenderers[routeData.id] = _lineRenderFactory.Create();
                var go = _frManager._lineRenderers[routeData.id].gameObject;
                go.name = $"{go.name}_Route_{routeData.id}";
            }

            var lineRenderer = _frManager._lineRenderers[routeData.id]._unityEngineLineRender;
            lineRenderer.startWidth = 1f;
            lineRenderer.endWidth = 1f;
            var meshCollider = _frManager._lineRenderers[routeData.id]._meshCollider;
            var originalPath = iTween.getPathPoints(_floorPath);
            lineRenderer.positionCount = originalPath.Length;
            lineRenderer.SetPositions(originalPath);
            // _mesh exists only after Initialize ran in Training Manager mode.
            lineRenderer.BakeMesh(_mesh, _frManager._cam);
            meshCollider.sharedMesh = _mesh;
        }

        /// <summary>
        /// Finds the ground point closest to the given point. Duplicate points collapse into one
        /// dictionary key, and an empty _floorPath makes Aggregate throw.
        /// </summary>
        Vector3 getNearestPathPoint(Vector3 rayCastHitPoint)
        {
            Dictionary<Vector3, float> distancesToPoint = new Dictionary<Vector3, float>();

            _floorPath.ToList().ForEach(point =>
            {
                distancesToPoint[point] = Vector3.Magnitude(point - rayCastHitPoint);
            });

            var nearestPoint = distancesToPoint.Aggregate((l, r) => l.Value < r.Value ? l : r).Key;

            return nearestPoint;
        }

        /// <summary>
        /// This method returns the adyacent nodes indexes to the clicked point. 
        /// </summary>
        /// <param name="clickedPoint">the recieved point is the point clicked in the line renderer path!</param>
        /// <returns>One item will be -1, because the first inserted element is at least the second in the route.</returns>
        Tuple<int, int> getNeighborNodeIndexes(Vector3 clickedPoint)
        {
            // The click is snapped to the nearest ground point and converted to a path percent.
            // Running sums of the segment percents give each node boundary.
            var nearestFloorPathPoint = getNearestPathPoint(clickedPoint);
            var nearestFloorPathPointPercent = iTween.getPathPointPercent(_floorPath, nearestFloorPathPoint);
            float sum = 0;
            List<float> nodePercents = new List<float>();
            foreach (var percent in _routePartialPercents.ToList())
            {
                sum += percent;
                nodePercents.Add(sum);
            }

            int prevNodeIndex = -1;
            int nextNodeIndex = -1;

            // Indexes are built one-based and lowered by one at return. A click from the start up to
            // the first node boundary maps to nodes 0 and 1. A click in segment i, its end boundary
            // included, maps to i+1 and i+2. With no match, both results come out as -2.
            if (nearestFloorPathPointPercent >= 0 & nearestFloorPathPointPercent <= nodePercents.ElementAt(0))
            {
                prevNodeIndex = 1;
                nextNodeIndex = 2;
            }
            else
            {
                // With percents [0.25, 0.5, 0.25] the boundaries are [0.25, 0.75, 1.0]; a click at
                // 0.5 matches i = 0 and returns nodes 1 and 2.
                for (int i = 0; i < nodePercents.Count() - 1; i++)
                {
                    if (nodePercents.ElementAt(i) < nearestFloorPathPointPercent &
                        nearestFloorPathPointPercent <= nodePercents.ElementAt(i + 1))
                    {
                        prevNodeIndex = i + 2;
                        nextNodeIndex = i + 3;
                        break;
                    }
                }
            }

            if (prevNodeIndex == -1 || nextNodeIndex == -1)
            {
                Debug.LogError("Neighbor index find in path error");
            }

            return new Tuple<int, int>(prevNodeIndex - 1, nextNodeIndex - 1);
        }


        public void debugLogNearestPointAndPercentage(Vector3 point)
        {
            var nearest = getNearestPathPoint(point);
            // Logs, as an error, the percent of the nearest ground point measured on the control
            // path.
            Debug.LogError(iTween.getPathPointPercent(routeData.controlPath, nearest).ToString());
        }

        public void insertNodeInPoint(Vector3 clickedPoint)
        {
            if (!editionStatus)
            {
                return;
            }


            var nearestNodes = getNeighborNodeIndexes(clickedPoint);

            // The new node takes the later neighbour's index, so inserting it there pushes that
            // neighbour one place back.
            var nodeId = nearestNodes.Item2;
            var routeId = routeData.id;

            var nearestPathPoint = getNearestPathPoint(clickedPoint);

            // The node is created on the nearest ground point and starts passive.
            var go = _nodeFactory.Create(nearestPathPoint, nodeId, routeId);
            go.transform.position = nearestPathPoint;
            go.isPasiveNode = true;

            if (routeData.nodes.nodeCount == 2)
            {
                setCharacterInitRotation();
            }

            // Settings are copied from the node one index before the new node's id, and the node
            // is marked as not part of the line-renderer path.
            go.clone(routeData.nodes[go.id - 1], nearestPathPoint);
            go.isPartOfLineRenderPath = false;
            // Renumbering after insertion keeps ids equal to list positions.
            routeData.nodes.Insert(nearestNodes.Item2, go);
            nodeIdsReset();
        }

        #endregion
    }
}
