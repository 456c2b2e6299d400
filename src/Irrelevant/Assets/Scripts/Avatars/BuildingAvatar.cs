/*
 * Builds and manages the scene objects for one building of a settlement from a prefab. The
 * constructor walks the prefab's direct children and sorts each one by its proxy description. A
 * child can become a banner, a particle effect with an optional sound, a bridge or moat crossing,
 * a nested building avatar picked at random, an entry in the environment or ambient placement
 * lists, or a plain instantiated copy. The constructor then adds the prefab's own mesh, or a copy
 * of its LOD hierarchy. Created scene objects start inactive; the Set…Visible methods later switch
 * groups on and off and pass each call down to the nested avatars, and Destroy releases what was
 * created.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using Neutronium;
using UnityEngine;
using Time = UnityEngine.Time;
#endregion

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// A component of a <see cref="SettlementAvatar"/>. It represents a single <see cref="SettlementBuilding"/>'s Avatar.
    /// </summary>
    internal class BuildingAvatar
    {
        /// <summary>
        /// Both placement lists stay null unless the prefab has environment or ambient proxies;
        /// they are built after the child loop, not as scene objects here.
        /// </summary>
        public List<AmbientManager.AmbientPlacement> AmbientItems;
        public List<EnvironmentSet.ItemPlacement> EnvironmentItems;
        /// <summary>
        /// Position of this avatar among its siblings; nested avatars receive it as parentID, which
        /// feeds their random seed.
        /// </summary>
        protected int Index;
        // Per scene objects
        protected List<GameObject> banners;
        /// <summary>
        /// particleSystems, particleSystemProxies and sounds are parallel lists: entry i of each
        /// refers to the same effect, and sounds[i] is null while that effect plays no sound.
        /// </summary>
        protected List<GameObject> particleSystems;
        protected List<ParticleProxy> particleSystemProxies;
        protected List<DynamicSoundSource> sounds;

        /// <summary>
        /// At most one bridge and one moat crossing per building, as CreateBridgeProxy asserts;
        /// both stay null when the settlement has no moat.
        /// </summary>
        protected GameObject bridge;
        protected GameObject crossing;
        /// <summary>
        /// Nested avatars created from general proxies; Destroy and every visibility setter forward
        /// to them.
        /// </summary>
        protected List<BuildingAvatar> generalProxies;
        /// <summary>
        /// Created eagerly because the constructor's helpers add to it directly; Destroy sets it to
        /// null.
        /// </summary>
        protected List<GameObject> subObjects = new List<GameObject>();

        /// <summary>
        /// Set from HasMoat in the constructor and combined with the visible flag in SetVisible.
        /// </summary>
        private bool crossingVisible;
        private bool bridgeVisible;
        /// <summary>
        /// minorPartsVisible is remembered so SetShowDestroyedEffects can reapply the last setting;
        /// destroyedEffectsVisible gates effects whose use is Destroyed.
        /// </summary>
        private bool minorPartsVisible;
        private bool destroyedEffectsVisible;
        private bool avatarVisible;
        private bool subObjectsVisible;
        /// <summary>
        /// Leaves every list except subObjects null, so the null checks in Destroy and the setters
        /// cover this case.
        /// </summary>
        protected BuildingAvatar()
        {
        }

        /// <summary>
        /// Creates a new (non-modelled) Child-Avatar for a settlement.
        /// </summary>
        public BuildingAvatar(GameObject prefab, Transform trans, SettlementAvatar sa, int index)
            : this(prefab, trans.position, trans.rotation, sa, index, sa.Settlement.UniqueID)
        {
        }
        /// <summary>
        /// parentPos and parentRot are relative to the settlement's WorldPos, which is added back
        /// for each child. parentID and index together seed the random choice of general proxy
        /// replacements.
        /// </summary>
        public BuildingAvatar(GameObject prefab, Vector3 parentPos, Quaternion parentRot, SettlementAvatar sa, int index, int parentID)
        {
            var set = sa.Settlement;
            var pName = prefab.name;
            List<ProxyRef> environmentProxies = null;
            List<ProxyRef> ambientProxies = null;

            var caps = set.VisualCapabilities;
            // The climate is used for material replacement and for the environment item list.
            var climate = SMap.Current.GetClimate(set.Square);
            // Created on the first general proxy with seed index + 97*parentID (index 2, parentID
            // 5 gives 487), so the same building picks the same replacements each time it is
            // built.
            FastRandom generalRand = null;
            Index = index;
            // A bridge or a moat crossing is only shown when the settlement has a moat.
            bridgeVisible = crossingVisible = sa.Settlement.HasMoat;
            // If the prefab has an LODGroup, no non-proxy (medium-level) objects need to be created (they are already included in the LODGroup hierarchy).
            var hasLOD = prefab.GetComponent<LODGroup>() != null;
            // Only direct children are examined; deeper descendants are not inspected here.
            foreach (Transform t in prefab.transform)
            {
                var tgo = t.gameObject;
                // The first child (Model_L_s) is the LOD with the most details. It has the same name as the parent, but the parent does not have a mesh. There are no other children at its depth, so it can be ignored.
                if (tgo.name == pName)
                {
                    continue;
                }

                // World position of the child: its local offset rotated by parentRot, plus
                // parentPos and the settlement's WorldPos. Example: local (1,0,0) under a 90° yaw
                // becomes (0,0,-1); with parentPos (2,0,0) and WorldPos (10,0,10) the result is
                // (12,0,9).
                var tfPos = parentRot * tgo.transform.localPosition + parentPos + set.WorldPos;
                var tfRot = parentRot*tgo.transform.localRotation;

                var pd = ProxyDescription.GetProxyDescription(tgo.name);
                // A child without a proxy description is an ordinary mesh part.
                if (pd == null)
                {
                    if (tgo.name.StartsWith("OE_Gate"))
                    {
                        // Ignored because a game gate proxy already takes care of it
                        continue;
                    }
                    if (!hasLOD)
                    {
                        // No LODGroup exists... process the object on its own
                        CreateSimpleObject(caps, climate, tgo, tfPos, tfRot);
                    }
                }
                else if (pd is BannerProxy)
                {
                    tfPos = CreateBannerProxy(set.Owner, tfPos, pd);
                }
                else if (pd is ParticleProxy)
                {
                    tfPos = CreateParticleProxy(tfPos, pd);
                }
                else if (pd is PositionProxy)
                {
                    tfPos = CreatePositionProxy(prefab, sa, tfPos, pd);
                }
                else if (pd is BridgeProxy)
                {
                    // Without a moat a bridge proxy is skipped entirely, so bridge and crossing
                    // remain null.
                    if (!set.HasMoat)
                    {
                        continue;
                    }
                    CreateBridgeProxy(caps, climate, tgo, ref tfPos, ref tfRot, pd);
                }
                else if (pd is EnvironmentProxy)
                {
                    // Environment and ambient proxies are only collected here; after the loop they
                    // are turned into placement lists with one shared random generator.
                    if (environmentProxies == null)
                    {
                        environmentProxies = new List<ProxyRef>();
                    }
                    environmentProxies.Add(new ProxyRef(pd, tgo));
                }
                else if (pd is AmbientProxy)
                {
                    if (ambientProxies == null)
                    {
                        ambientProxies = new List<ProxyRef>();
                    }
                    ambientProxies.Add(new ProxyRef(pd, tgo));
                }
                else if (pd is GeneralProxy)
                {
                    var genProxy = pd as GeneralProxy;
                    if (generalRand == null)
                    {
                        generalRand = new FastRandom(index + 97*parentID);
                    }
                    CreateGeneralProxy(sa, set, generalRand, ref tfPos, ref tfRot, genProxy);
                }
                else
                {
                    // Any other proxy type is reported as an error and nothing is created for it.
                    MyDebug.Error(pd.GetType() + " not allowed in prefab " + prefab.name);
                }
            }
            if (environmentProxies != null || ambientProxies != null)
            {
                var pos = parentPos + set.WorldPos;
                var rot = parentRot;
                // The seed is the sum pos.x + pos.y + index, truncated toward zero by the cast:
                // pos.x 12.7, pos.y 3.2 and index 1 give 16.9, so the seed is 16. Environment
                // items draw from rand before ambient items, so swapping the two calls changes the
                // results.
                var rand = new FastRandom((int)(pos.x + pos.y + index));
                if (environmentProxies != null)
                {
                    EnvironmentItems = SettlementAvatar.CreateEnvironmentItemList(environmentProxies, pos, rot, climate, rand);
                }
                if (ambientProxies != null)
                {
                    AmbientItems = SettlementAvatar.CreateAmbientItemList(ambientProxies, pos, rot, rand);
                }
            }
            // Runs after the child loop, so the proxy children it strips from an LOD copy have
            // already been created separately.
            CreateTopLevelObject(prefab, parentPos, parentRot, set.WorldPos, caps, climate);
        }

        /// <summary>
        /// Banners go back to the banner pool rather than being destroyed; nested avatars are
        /// destroyed recursively.
        /// </summary>
        public void Destroy()
        {
            if (subObjects != null)
            {
                foreach (var go in subObjects)
                {
                    go.Destroy();
                }
                subObjects = null;
            }
            if (banners != null)
            {
                foreach (var go in banners)
                {
                    Banners.ReleaseUnitOrMiniBanner(go);
                }
            }
            banners = null;
            if (particleSystems != null)
            {
                foreach (var go in particleSystems)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            particleSystems = null;
            if (sounds != null)
            {
                // Entries are set to null rather than removed, which keeps sounds index-aligned
                // with particleSystems.
                for (var i = 0; i < sounds.Count; i++)
                {
                    if (sounds[i] != null)
                    {
                        DynamicSoundSource.Remove(sounds[i]);
                        sounds[i] = null;
                    }
                }
            }
            if (bridge != null)
            {
                bridge.Destroy();
            }
            if (crossing != null)
            {
                crossing.Destroy();
            }
            bridge = null;
            crossing = null;
            if (generalProxies != null)
            {
                foreach (var bava in generalProxies)
                {
                    bava.Destroy();
                }
            }
        }
        /// <summary>
        /// Turns banners, particle effects and their sounds on or off, then does the same for
        /// nested avatars. The value is stored so that later calls can reapply it.
        /// </summary>
        internal void SetMinorPartsVisible(bool visible)
        {
            if (banners != null)
            {
                foreach (var banner in banners)
                {
                    banner.Activate(visible);
                }
            }
            if (particleSystems != null)
            {
                for (var i = 0; i < particleSystems.Count; i++)
                {
                    var psGo = particleSystems[i];
                    var activate = false;
                    // Default and any unlisted use follow visible. Destroyed effects also need
                    // destroyedEffectsVisible: with visible true and destroyedEffectsVisible
                    // false, such an effect stays off.
                    switch (particleSystemProxies[i].Use)
                    {
                        case ParticleProxy.EffectUse.Default:
                        default:
                            activate = visible;
                            break;
                        case ParticleProxy.EffectUse.Destroyed:
                            activate = visible && destroyedEffectsVisible;
                            break;
                    }
                    psGo.Activate(activate);
                    // A sound is created only when its effect turns on and none exists yet, and
                    // removed when it turns off, so repeated calls never stack sound sources.
                    if (!string.IsNullOrEmpty(particleSystemProxies[i].SoundName))
                    {
                        if (activate)
                        {
                            if (sounds[i] == null)
                            {
                                sounds[i] = DynamicSoundSource.Create(particleSystemProxies[i].SoundName, psGo.transform.position, true);
                            }
                        }
                        else
                        {
                            if (sounds[i] != null)
                            {
                                DynamicSoundSource.Remove(sounds[i]);
                                sounds[i] = null;
                            }
                        }
                    }
                }
            }
            if (generalProxies != null)
            {
                foreach (var bava in generalProxies)
                {
                    bava.SetMinorPartsVisible(visible);
                }
            }
            this.minorPartsVisible = visible;
        }

        /// <summary>
        /// The flag is stored before SetMinorPartsVisible runs, because that method reads it to
        /// decide on Destroyed effects.
        /// </summary>
        internal void SetShowDestroyedEffects(bool visible)
        {
            this.destroyedEffectsVisible = visible;
            if (generalProxies != null)
            {
                foreach (var bava in generalProxies)
                {
                    bava.SetShowDestroyedEffects(visible);
                }
            }
            SetMinorPartsVisible(minorPartsVisible);
        }
        /// <summary>
        /// Minor parts follow visible directly. The bridge and crossing are shown only when visible
        /// is true and the settlement had a moat at construction.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            this.avatarVisible = visible;
            SetMinorPartsVisible(visible);
            if (bridge != null)
            {
                ObjectHelper.SetActive(bridge, visible && this.bridgeVisible);
            }
            if (crossing != null)
            {
                ObjectHelper.SetActive(crossing, visible && this.crossingVisible);
            }
            SetSubObjectsVisible(visible);
            if (generalProxies != null)
            {
                foreach (var bava in generalProxies)
                {
                    bava.SetVisible(visible);
                }
            }
        }
        /// <summary>
        /// Covers the instantiated meshes and the top-level copy, recursing into nested avatars.
        /// </summary>
        internal void SetSubObjectsVisible(bool visible)
        {
            this.subObjectsVisible = visible;
            if (subObjects != null)
            {
                foreach (var subObject in subObjects)
                {
                    ObjectHelper.SetActive(subObject, visible);
                }
            }
            if (generalProxies != null)
            {
                foreach (var bava in generalProxies)
                {
                    bava.SetSubObjectsVisible(visible);
                }
            }
        }

        /// <summary>
        /// A prefab with an LODGroup is copied whole; otherwise its own mesh is rebuilt. A prefab
        /// with neither adds no top-level object.
        /// </summary>
        protected void CreateTopLevelObject(GameObject prefab, Vector3 parentPos, Quaternion parentRot, Vector3 worldPos, CapabilityList caps, ClimateType ct)
        {
            var hasLOD = prefab.GetComponent<LODGroup>() != null;
            if (hasLOD)
            {
                CreateObjectsWithLODGroup(prefab, parentPos, parentRot, worldPos, caps, ct);
                return;
            }

            if (prefab.GetComponent<MeshFilter>())
            {
                CreateBasicTopLevelObject(prefab, parentPos, parentRot, worldPos, caps, ct);
                return;
            }
        }

        /// <summary>
        /// Builds a fresh object that shares the prefab's mesh and materials instead of
        /// instantiating the prefab, so no prefab children are copied. Its position and rotation
        /// come from the parent values alone.
        /// </summary>
        protected void CreateBasicTopLevelObject(GameObject prefab, Vector3 parentPos, Quaternion parentRot, Vector3 worldPos, CapabilityList caps, ClimateType ct)
        {
            var go = new GameObject();
            subObjects.Add(go);
            var mFilter = go.AddComponent<MeshFilter>();
            mFilter.sharedMesh = prefab.GetComponent<MeshFilter>().sharedMesh;
            var mRenderer = go.AddComponent<MeshRenderer>();
            mRenderer.sharedMaterials = prefab.GetComponent<MeshRenderer>().sharedMaterials;
            SettlementAvatar.ReplaceMaterials(go, caps, ct);
            go.transform.position = parentPos + worldPos;
            go.transform.rotation = parentRot;
            go.Deactivate();
        }
        /// <summary>
        /// Instantiates the whole prefab so its LODGroup keeps working, then strips children that
        /// were already handled as proxies, along with gate children.
        /// </summary>
        protected void CreateObjectsWithLODGroup(GameObject prefab, Vector3 parentPos, Quaternion parentRot, Vector3 worldPos, CapabilityList caps, ClimateType ct)
        {
            var pName = prefab.name;
            var go = UnityEngine.Object.Instantiate(prefab) as GameObject;
            subObjects.Add(go);
            List<GameObject> toRemove = null;
            // Matches are collected first and detached after the loop, so the children of
            // go.transform are not changed while they are being enumerated.
            foreach (Transform t in go.transform)
            {
                var tgo = t.gameObject;
                // The first child (Model_L_s) is the LOD with the most details. It has the same name as the parent, but the parent does not have a mesh. There are no other children at its depth, so it can be ignored.
                if (tgo.name == pName)
                {
                    continue;
                }
                var pd = ProxyDescription.GetProxyDescription(tgo.name);
                if (pd != null || t.name.StartsWith("OE_Gate"))
                {
                    // Proxies already processed
                    if (toRemove == null)
                    {
                        toRemove = new List<GameObject>();
                    }
                    toRemove.Add(tgo);
                }
            }
            if (toRemove != null)
            {
                // Remove proxies in LOD0 on the copy of the object. They will be created individually as proxies, not in their level (Level 0).
                foreach (var tgo in toRemove)
                {
                    // When an object is destroyed immediately Unity does not delete its children properly. that's why it has to be unreferenced manually here.
                    tgo.transform.parent = null;
                    UnityEngine.Object.Destroy(tgo);
                }
            }
            SettlementAvatar.ReplaceMaterials(go, caps, ct);
            go.transform.position = parentPos + worldPos;
            go.transform.rotation = parentRot;
            ObjectHelper.SetActive(go, false);
        }

        /// <summary>
        /// The replacement prefab comes from the founder faction's architecture. WorldPos is
        /// subtracted because the nested constructor adds it back; for example, tfPos (12,0,9) with
        /// WorldPos (10,0,10) is passed as (2,0,-1). The nested avatar's index is the current
        /// count, and this avatar's Index becomes its parentID.
        /// </summary>
        protected void CreateGeneralProxy(SettlementAvatar sa, Settlement set, FastRandom generalRand, ref Vector3 tfPos, ref Quaternion tfRot, GeneralProxy gpDesc)
        {
            var proxy = gpDesc.GetRandomReplacement(generalRand, sa.Settlement.Founder.Faction.Architecture);
            if (generalProxies == null)
            {
                generalProxies = new List<BuildingAvatar>();
            }
            var newBAva = new BuildingAvatar(proxy, tfPos - set.WorldPos, tfRot, sa, generalProxies.Count, this.Index);
            generalProxies.Add(newBAva);
        }


        /// <summary>
        /// Instantiates the proxy child itself at its world transform. MoatCrossing decides whether
        /// it is stored as the crossing or as the bridge.
        /// </summary>
        protected void CreateBridgeProxy(CapabilityList caps, ClimateType ct, GameObject b, ref Vector3 tfPos, ref Quaternion tfRot, ProxyDescription pd)
        {
            var bridgeProxy = pd as BridgeProxy;
            var go = UnityEngine.Object.Instantiate(b, tfPos, tfRot) as GameObject;
            SettlementAvatar.ReplaceMaterials(go, caps, ct);
            if (bridgeProxy.MoatCrossing)
            {
                MyDebug.Assert(crossing == null, "Only one moat crossing allowed per building");
                crossing = go;
                ObjectHelper.SetActive(crossing, false);
            }
            else
            {
                MyDebug.Assert(bridge == null, "Only one moat crossing allowed per building");
                bridge = go;
                ObjectHelper.SetActive(bridge, false);
            }
        }
        /// <summary>
        /// The three parallel lists grow together: the effect, its description and a null sound
        /// slot that SetMinorPartsVisible fills on demand.
        /// </summary>
        protected Vector3 CreateParticleProxy(Vector3 tfPos, ProxyDescription pd)
        {
            var ppDesc = pd as ParticleProxy;
            if (particleSystems == null)
            {
                particleSystems = new List<GameObject>();
                particleSystemProxies = new List<ParticleProxy>();
            }
            var o = ppDesc.Create(tfPos);
            particleSystems.Add(o);
            particleSystemProxies.Add(ppDesc);
            o.Deactivate();
            if (sounds == null)
            {
                sounds = new List<DynamicSoundSource>();
            }
            sounds.Add(null);
            return tfPos;
        }
        /// <summary>
        /// The banner is created for the settlement's owner and kept until Destroy hands it back to
        /// the pool.
        /// </summary>
        protected Vector3 CreateBannerProxy(Player owner, Vector3 tfPos, ProxyDescription pd)
        {
            var bpDesc = pd as BannerProxy;
            var go = bpDesc.Create(owner, tfPos);
            if (banners == null)
            {
                banners = new List<GameObject>();
            }
            banners.Add(go);
            go.Deactivate();
            return tfPos;
        }
        /// <summary>
        /// Only GarrisonBanner acts, moving the settlement avatar's banner to this position; gate,
        /// firing and passable positions are accepted without action, and any other type logs a
        /// warning.
        /// </summary>
        private static Vector3 CreatePositionProxy(GameObject prefab, SettlementAvatar sa, Vector3 tfPos, ProxyDescription pd)
        {
            var posProxy = pd as PositionProxy;
            switch (posProxy.Type)
            {
                case PositionProxy.PositionType.GarrisonBanner:
                    sa.SetNewBannerPos(tfPos);
                    break;
                case PositionProxy.PositionType.GatePosition:
                    // Gates are already created
                    break;
                case PositionProxy.PositionType.FiringPosition:
                    break;
                case PositionProxy.PositionType.PassableArea:
                    break;
                default:
                    MyDebug.Warning("Resources", "Unsuitable position proxy " + posProxy.Type + " in Building Proxy " + prefab.name);
                    break;
            }
            return tfPos;
        }
        /// <summary>
        /// A plain child is instantiated at its world transform with materials replaced for the
        /// settlement's capabilities and climate, and tracked as a sub-object.
        /// </summary>
        protected void CreateSimpleObject(CapabilityList caps, ClimateType ct, GameObject b, Vector3 tfPos, Quaternion tfRot)
        {
            var go = UnityEngine.Object.Instantiate(b, tfPos, tfRot) as GameObject;
            SettlementAvatar.ReplaceMaterials(go, caps, ct);
            subObjects.Add(go);
            ObjectHelper.SetActive(go, false);

        }
    }
}
