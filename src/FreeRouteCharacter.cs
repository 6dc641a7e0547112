/*
 * Wraps a spawned character's transform and drives its visuals along a route. The constructor
 * classifies the character as pedestrian, vehicle, bicycle or ball by matching its prefab name
 * against the settings' character options. It then runs one-time setup for that kind: animator,
 * wheel pivots and radius, lights, material instances and collision extents. move places the
 * object and updates that kind's animation (wheel spin and steering, animator speed, or ball roll)
 * from the speed last assigned through speed. Light and brake methods write shader values through
 * one MaterialPropertyBlock that only vehicle setup creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimuZen.Graphics;
using TellaDor.SimulatorModes;
using UnityEngine;
using Zenject;

namespace RouteCreator
{
    public partial class FreeRouteCharacter : ITickable, IAttributesExposable
    {
        /// <summary>
        /// Common or mean y extent of the wheel meshes, set by setWheelRadius; it divides linear
        /// speed to give wheel spin in updateWheelsMovement.
        /// </summary>
        private float _wheelRadius;
        /// <summary>
        /// Y extent of the ball mesh from setBallRadius; it is the divisor for the ball's roll
        /// rate.
        /// </summary>
        private float _ballRadius;
        /// <summary>
        /// Starts as four empty slots; setWheelRadius replaces it with one pivot per
        /// WheelsPivotDescriptor entry, whatever their count.
        /// </summary>
        private Transform[] vehicleWheelTransforms = new Transform[4];

        /// <summary>
        /// Yaw at the previous wheel update; updateWheelsMovement compares it with the current yaw
        /// to steer the front wheels.
        /// </summary>
        public float lastYRot;
        private Animator _charAnimator;

        private float _distanceTraveled;

        private Transform _characterTransf;

        /// <summary>
        /// Maps an option key to (prefab name, asset type); vehicleCharacterId also parses the key
        /// as a vehicle Id.
        /// </summary>
        private Dictionary<string, Tuple<string, AssetType>> _charOptions;

        private GameObject lightsGO;

        private FreeRoutesInstaller.FreeRouteSettings _settings;

        private bool _isVehicle, _isBicycle;

        private MaterialPropertyBlock _block;

        private JALTALORTrafficVehicleGraphicsDescriptor _graphicsDescriptor;

        private const string brakesShaderProperty    = "_Brakes";
        private const string posDipsShaderProperty   = "_PositionDips";

        private int _accelSign = 1;

        /// <summary>
        /// meshExtents holds half-sizes per axis, in the same form as Bounds.extents.
        /// </summary>
        private Vector3 _characterSpeed, _characterAccel, _meshExtents;

        public Transform transform
        {
            get => _characterTransf;
            set => _characterTransf = value;
        }
        public GameObject gameObject => _characterTransf.gameObject;

        /// <summary>
        /// Unity names spawned instances "Name(Clone)"; removing the 7-character suffix turns
        /// "Car(Clone)" into "Car" so it matches the prefab names in the character options.
        /// </summary>
        private string prefabName => gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal)
            ? gameObject.name.Substring(0, gameObject.name.Length - 7)
            : gameObject.name;

        public Vector3 eulerAngles
        {
            get => _characterTransf.eulerAngles;
            set => _characterTransf.eulerAngles = value;
        }

        public Vector3 speed
        {
            get => _characterSpeed;
            set => _characterSpeed = value;
        }

        public Vector3 accel
        {
            get => _characterAccel;
            set => _characterAccel = value;
        }

        public AssetType type { get; }

        public bool isPedestrian => type == AssetType.pedrestrian;

        public bool isVehicle => _isVehicle;

        public bool isBall => type == AssetType.ball;

        public bool isBicycle => _isBicycle;
        public Animator animator
        {
            get => _charAnimator;
            set => _charAnimator = value;
        }

        public bool lights
        {
            get => lightsGO.activeSelf;
            set => setLights(value);
        }

        public float distanceTraveled
        {
            get => _distanceTraveled;
            set => _distanceTraveled = value;
        }

        public JALTALORTrafficVehicleGraphicsDescriptor graphicsDescriptor => _graphicsDescriptor;
        public Vector3 meshExtents
        {
            get => _meshExtents;
            set => _meshExtents = value;
        }

        public int accelSign
        {
            get => _accelSign;
            set => _accelSign = value;
        }

        /// <summary>
        /// transform must be assigned first, because the prefabName lookups below read its game
        /// object name.
        /// </summary>
        public FreeRouteCharacter(Transform characterTransform, FreeRoutesInstaller.FreeRouteSettings settings)
        {
            transform = characterTransform;
            _charOptions = settings.characterOptions;

            if (type.IsNull())
            {
                Debug.LogError("character type not found");
            }

            // To understand this, see FreeRouteAttributesManager.readInfoJSON
            type = _charOptions.FirstOrDefault(character => character.Value.Item1 == prefabName)
                .Value.Item2;

            _settings = settings;

            // Both flags need the vehicle type and differ only in whether the option key parses to
            // Bicycle. A bicycle therefore has isVehicle false and gets the bicycle setup, not
            // wheels or lights. The && keeps vehicleCharacterId from running for other types.
            _isVehicle = type == AssetType.vehicle && vehicleCharacterId() != VehicleFactory.TrafficVehicleInfo.Id.Bicycle ;
            _isBicycle = type == AssetType.vehicle && vehicleCharacterId() == VehicleFactory.TrafficVehicleInfo.Id.Bicycle;

            // Runs last because every branch reads type, both flags and _settings.
            charConstructSettings();
        }

        /// <summary>
        /// Leaves every field at its default; no type lookup or per-kind setup runs.
        /// </summary>
        [Inject]
        public FreeRouteCharacter()
        {
        }

        /// <summary>
        /// With the flags above, at most one of the four branches applies; each sets meshExtents
        /// for its kind.
        /// </summary>
        private void charConstructSettings()
        {
            if (isPedestrian)
            {
                // Looks for an animator on the root first, then in children. Only a root animator
                // that was disabled gets enabled and given the pedestrian controller. Only the
                // root animator gets root motion turned off, so clips do not move the transform
                // that move positions.
                animator = transform.GetComponent<Animator>();

                if (animator.IsNull())
                {
                    animator = transform.GetComponentInChildren<Animator>();
                    if (animator.IsNull())
                    {
                        Debug.LogError("Pedestrian with no animator");
                    }
                }
                else
                {
                    if (!animator.enabled)
                    {
                        animator.enabled = true;
                        animator.runtimeAnimatorController = _settings.pedestrianAnimatorController;
                    }

                    animator.applyRootMotion = false;
                }

                //If the ped is a wheelchair -> instantiate physMaterial


                if (prefabName == _settings.wheelChair.name)
                {
                    // The wheelchair's MaterialDescriptor objects are instantiated in simulation
                    // mode, the same step the ball branch takes.
                    var physMaterialDesc = gameObject.GetComponentsInChildren<MaterialDescriptor>();

                    foreach (var descriptor in physMaterialDesc)
                    {
                        CreatorTemplates.Instantiate(descriptor.gameObject, Mode.Simulation);
                    }
                }

                // Fixed half-sizes, i.e. a 0.3 × 1.5 × 0.3 m box.
                meshExtents = new Vector3(0.15f, 0.75f, 0.15f);
            }

            if (isVehicle)
            {
                // Wheel radius and the yaw baseline are read before the light lookup. lastYRot
                // starts at the current yaw, so the first wheel update sees no turn.
                setWheelRadius();

                lastYRot = this.eulerAngles.y;

                //light setup
                try
                {
                    // The light object is the first child of DipLightPivot. A
                    // NullReferenceException from a missing descriptor or pivot is logged, and
                    // setup continues.
                    _graphicsDescriptor = transform.GetComponent<JALTALORTrafficVehicleGraphicsDescriptor>();
                    lightsGO = _graphicsDescriptor.DipLightPivot.GetChild(0).gameObject;
                }
                catch (NullReferenceException nre)
                {
                    Debug.LogError(string.Format("graphic descriptor and light pivot set nullref exception: \n {0}", nre));
                }

                if (lightsGO.IsNull())
                {
                    Debug.LogError("No lights pivot found in vehicle");
                }
                else
                {
                    //For some reason lights are on when instantiated. Turning them off on creation
                    lightsGO.SetActive(false);
                }

                // Created for every vehicle, even one without lights. setLights and the brake
                // methods stop early while it is null, so they do nothing for pedestrians, balls
                // and bicycles.
                _block = new MaterialPropertyBlock();

                //setting the extents of the mesh for the char. These extents tell us how big the vehicle is -> collider
                var chasis = graphicsDescriptor.ChasisRenderer;
                if (chasis.IsNull())
                {
                    Debug.LogError("Vehicle mesh filter cannot be null");
                }

                // The chasis renderer's world-space half-size gives the vehicle's size.
                meshExtents = chasis.bounds.extents;
            }

            if (isBall)
            {
                // Calculate the radius we will be using to calculate angular speed
                setBallRadius();

                var physMaterialDesc = gameObject.GetComponentsInChildren<MaterialDescriptor>();

                foreach (var descriptor in physMaterialDesc)
                {
                    CreatorTemplates.Instantiate(descriptor.gameObject, Mode.Simulation);
                }

                //Sets the extents to same values as the Sphere object (These are the exact same extents as the ball on
                //the TrafficData.transform)
                meshExtents = new Vector3(0.106f, 0.106f, 0.106f);

            }

            if (isBicycle)
            {
                // The bicycle animator starts in its stopped state until move sets its playback
                // speed.
                animator = transform.GetComponentInChildren<Animator>();

                if (animator.IsNull())
                {
                    Debug.LogError("No animator found in bicicle");
                }
                else
                {
                    //Initializes the animator
                    animator.SetBool("StopWalking", true);
                }

                //Initial extents are the same as the pedestrian
                meshExtents = new Vector3(0.15f, 0.75f, 0.75f);
            }

        }

        /// <summary>
        /// A pedestrian's Speed parameter is zeroed and its animator disabled. A bicycle only has
        /// StopWalking set, so its animator stays enabled.
        /// </summary>
        public void stopAnimation()
        {
            if (isPedestrian)
            {
                animator.SetFloat("Speed", 0);
                animator.enabled = false;
            }

            if (isBicycle)
            {
                animator.SetBool("StopWalking", true);
            }
        }

        /// <summary>
        /// Position is applied first, then one per-kind update. All of them read _characterSpeed,
        /// so speed should be assigned before each call.
        /// </summary>
        public void move(Vector3 floorPosition, bool isBackwards)
        {
            transform.position = floorPosition; //position applied to game object


            switch (type)
            {
                case AssetType.vehicle when !isBicycle:
                    updateWheelsMovement(isBackwards);
                    break;
                // Dividing by the clip's ~3.96 m/s keeps the pedal rate matched to ground speed:
                // 7.9 m/s plays at about 2x, and 0 m/s freezes the clip.
                case AssetType.vehicle when isBicycle:
                    //The animation has a fx speed of ~4 m/s
                    animator.speed = _characterSpeed.magnitude / 3.958407f;
                    break;
                case AssetType.pedrestrian:
                    updatePedestrianAnimation();
                    break;
                case AssetType.ball:
                    updateBallRot();
                    break;
            }
        }

        private VehicleFactory.TrafficVehicleInfo.Id vehicleCharacterId()
        {
            // Takes the key of the first option with this prefab name and parses it as an Id.
            // Enum.Parse throws ArgumentException for a key that names no Id.
            var characterId = _charOptions.FirstOrDefault(opt => opt.Value.Item1 == prefabName).Key;

            return (VehicleFactory.TrafficVehicleInfo.Id) Enum.Parse(typeof(VehicleFactory.TrafficVehicleInfo.Id),
                characterId);
        }


        /// <summary>
        ///     Retrieves the wheel radius from the wheel pivots, averaging it when the wheels differ.
        /// </summary>
        public void setWheelRadius()
        {
            // Each wheel pivot's first child MeshRenderer supplies one radius, and the pivots
            // replace vehicleWheelTransforms.
            if (!isBicycle) //No wheels in this case.
            {
                bool hasGraphicsDescriptor = transform.GetComponent<JALTALORTrafficVehicleGraphicsDescriptor>().IsNotNull();
                bool wheelsHaveSameRadius = true;

                List<float> wheelRadius = new List<float>();
                float avgRadius;

                if (hasGraphicsDescriptor)
                {
                    List<VehicleTextureDescriptor.MyList> wheelTransforms =
                        transform.GetComponent<WheelsPivotDescriptor>().TransformPivots;

                    List<Transform> tempVehicleWheelTransforms = new List<Transform>();

                    foreach (var wheelPivot in wheelTransforms)
                    {
                        wheelRadius.Add(wheelPivot.TransformPivot.GetComponentInChildren<MeshRenderer>().bounds.extents
                            .y);
                        tempVehicleWheelTransforms.Add(wheelPivot.TransformPivot);
                    }

                    vehicleWheelTransforms = tempVehicleWheelTransforms.ToArray();
                    // Each radius is the y extent of its wheel mesh's bounds.
                    wheelRadius.ForEach((radius) =>
                    {
                        if (radius != wheelRadius[0])
                        {
                            wheelsHaveSameRadius = false;
                        }
                    });
                }

                // Equal radii keep the first value. Otherwise the mean is used: 0.30, 0.30, 0.35,
                // 0.35 gives 0.325.
                avgRadius = wheelsHaveSameRadius
                    ? wheelRadius[0]
                    : wheelRadius.Sum((radius) => radius) / wheelRadius.Count();

                _wheelRadius = avgRadius;
            }
        }

        /// <summary>
        /// Returns rad/s: 10 m/s on a 0.33 m wheel gives about 30.3 rad/s.
        /// </summary>
        public float getVehicleWheelAngularSpeed(float vehicleLinearSpeed, float wheelRadius)
        {
            return vehicleLinearSpeed / wheelRadius;
        }

        public void updateWheelsMovement(bool isBackwards)
        {
            //Rotate only the wheels at angular speed
            var spinAngle = Time.deltaTime * (_characterSpeed.magnitude / _wheelRadius) * Mathf.Rad2Deg;
            // Yaw change since the last call, in degrees; it drives the front-wheel steering
            // below.
            var rotDelta = this.eulerAngles.y - lastYRot;

            for (int i = 0; i < vehicleWheelTransforms.Length; i++)
            {
                // Speed magnitude is never negative, so reverse spin comes only from isBackwards.
                // Spin is applied to each pivot's first child about local X; at dt 0.02, 10 m/s
                // and r 0.33 that is about 34.7° per frame.
                int backwards = isBackwards ? -1 : 1;
                vehicleWheelTransforms[i].GetChild(0).transform.localRotation *=
                    Quaternion.Euler(spinAngle * backwards, 0, 0);

                //Rotate them Y if necessary

                if (vehicleWheelTransforms[i].gameObject.name.Contains("FL") ||
                    vehicleWheelTransforms[i].gameObject.name.Contains("FR"))
                {
                    // Front wheels (names containing FL or FR) are yawed ten times the body's
                    // turn, only while that stays under 60°, i.e. a turn under 6° per update. A
                    // wrap from 359° to 1° gives -358, which this bound also filters. Otherwise
                    // the wheels keep their last steering.
                    if (Mathf.Abs(rotDelta * 10) < 60)
                    {
                        vehicleWheelTransforms[i].rotation =
                            transform.rotation * Quaternion.Euler(0, rotDelta * 10, 0);
                    }
                }
            }

            // Stored after the loop so every wheel used the same delta.
            this.lastYRot = this.eulerAngles.y;
        }

        public void setLights(bool value)
        {
            if (_block == null)
            {
                Debug.LogError("MaterialPropertyBlock cannot be null");
                return;
            }

            // A vehicle with no light pivot has no light object; only its shader value is switched.
            if (lightsGO.IsNotNull())
            {
                lightsGO.SetActive(value);
            }

            if (value)
            {
                // Reading the renderer's block first keeps values set elsewhere, such as _Brakes,
                // because SetPropertyBlock replaces the whole block.
                _graphicsDescriptor.ChasisRenderer.GetPropertyBlock(_block);
                // 8 turns the lights on in the shader; the off branch writes 0.
                _block.SetFloat(posDipsShaderProperty, 8); // value from 0-10. Dipositive Lights
                _graphicsDescriptor.ChasisRenderer.SetPropertyBlock(_block);
            }
            else
            {
                _graphicsDescriptor.ChasisRenderer.GetPropertyBlock(_block);
                _block.SetFloat(posDipsShaderProperty, 0);
                _graphicsDescriptor.ChasisRenderer.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// Same read-modify-write as setLights, on _Brakes; it does nothing where no block was
        /// created.
        /// </summary>
        public void brakingLightsOn()
        {
            if (_block == null) return;
            _graphicsDescriptor.ChasisRenderer.GetPropertyBlock(_block);
            _block.SetFloat(brakesShaderProperty, 8);
            _graphicsDescriptor.ChasisRenderer.SetPropertyBlock(_block);
        }

        public void brakingLightsOff()
        {
            if (_block == null) return;
            _graphicsDescriptor.ChasisRenderer.GetPropertyBlock(_block);
            _block.SetFloat(brakesShaderProperty, 0);
            _graphicsDescriptor.ChasisRenderer.SetPropertyBlock(_block);
        }

        private void updatePedestrianAnimation()
        {
            // Speed is passed in km/h: 1.4 m/s becomes 5.04.
            animator.SetFloat("Speed", _characterSpeed.magnitude * 3.6f);

            if (prefabName == _settings.wheelChair.name)
            {
                // For the wheelchair, playback speed also takes that km/h value, so 1 m/s plays at
                // 3.6x.
                animator.speed = _characterSpeed.magnitude * 3.6f;
            }
        }

        private void updateBallRot()
        {
            //Rotate the ball at angular speed
            var spinAngle = Time.deltaTime*(_characterSpeed.magnitude / _ballRadius) * Mathf.Rad2Deg;
            
            // The roll uses the same degrees-per-frame formula as the wheels. It pivots the first
            // child about its own right axis through its mesh's world-space centre: at 5 m/s,
            // radius 0.106 and dt 0.02, that is about 54°.
            var body = this.transform.GetChild(0);
            var center = body.GetComponent<MeshRenderer>().bounds.center;
            
            //Rotate around its right axis like a wheel 
            body.RotateAround(center, body.right, spinAngle);
        }

        private void setBallRadius()
        {
            // The radius is read from the first MeshRenderer at or under the first child, because
            // the pivot transform has no usable bounds yet.
            var body = this.transform.GetChild(0).GetComponentInChildren<MeshRenderer>();
            // PivotTransform extents has no value yet
            _ballRadius = body.bounds.extents.y;
        }

        /// <summary>
        /// Empty body; all per-frame updates come through move.
        /// </summary>
        public void Tick()
        {
        }
    }
}
