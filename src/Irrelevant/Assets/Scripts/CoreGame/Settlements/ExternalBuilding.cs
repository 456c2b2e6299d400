/*
 * Works out where a facility's external building stands in the world and which way it faces, and
 * manages its visual avatar. The constructor copies owner and settlement from the facility, then
 * picks a position by the building type's placement mode. The modes are a dot from the terrain's
 * placement map, a shore point found by stepping out from the square, or the square centre. Height
 * comes either from the heightmap or from a fixed value. The avatar's prefab depends on facility
 * type and faction architecture, so Facility.UpgradeToType resets placement and rebuilds the
 * avatar.
 */
using System;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.EnvironmentInfo;
using UnityEngine;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Settlements {
    public class ExternalBuilding {

        /// <summary>
        /// Square is the input for every later placement; ResetPositionAndFacing recomputes
        /// WorldPos and Facing from it.
        /// </summary>
        public SPos Square;
        public Vector3 WorldPos;
        public float Facing;
        public Facility Facility;
        public Player Owner;
        public Settlement Settlement;

        /// <summary>
        /// Marked NonSerialized, so serializers that honour the attribute skip it; only
        /// CreateAvatar, ReleaseAvatar and HasAvatar touch it.
        /// </summary>
        [NonSerialized]
        private ExtBuildingAvatar Avatar;

        public ExternalBuilding(Facility f, SPos hex, float facing) {
            Facility = f;
            // Owner and Settlement are copied once here and nothing in this class updates them
            // later.
            Owner = f.Settlement.Owner;
            Settlement = f.Settlement;
            Square = hex;
            SetPositionAndFacing(f, hex, facing);
        }

        private ExternalBuilding() {
        }

        public void CreateAvatar() {
            // Creates only when none exists, so repeated calls do not stack avatars; a new type
            // needs ReleaseAvatar first, as Facility.UpgradeToType does.
            if (Avatar == null) {
                var prefab = Facility.Type.GetPrefab(Settlement.Founder.Faction.Architecture);
                Avatar = ExtBuildingAvatar.Create(prefab, this);
            }
        }

        public void ReleaseAvatar() {
            if (Avatar != null) {
                Avatar.Destroy();
                Avatar = null;
            }
        }

        public void ResetPositionAndFacing() {
            // Facing 0 drops any facing given to the constructor, so for shore buildings only the
            // computed shore rotation remains.
            SetPositionAndFacing(Facility, Square, 0);
        }

        public Quaternion Rotation {
            get {
                var angle = GameUtils.FacingToAngle(Facing);
                return Quaternion.AngleAxis(angle, Vector3.up);
            }
        }

        public bool HasAvatar => Avatar != null;

        private void SetPositionAndFacing(Facility f, SPos hex, float facing) {
            var pos = Vector3.zero;
            var ft = f.Type;
            if (ft.Placement == BuildingType.PlacementType.PlacementDot) {
                pos = GetDotPlacement(hex, ft);
            } else if (ft.Placement == BuildingType.PlacementType.Shore) {
                float rot;
                pos = GetShorePlacement(hex, f.Settlement, ft, out rot);
                // Shore placement adds its computed rotation on top of the requested facing rather
                // than replacing it.
                facing += GameUtils.AngleToFacing(rot);
            } else {
                pos = SMap.SquareCenterToWorld(hex);
            }

            // float.MaxValue in PlacementHeight means follow the terrain at the final x,z; any
            // other value is an absolute y and overrides the height the dot placement set.
            if (ft.PlacementHeight == float.MaxValue) {
                pos.y = HeightMapManager.GetHeightAtPoint(pos.x, pos.z);
            } else {
                pos.y = ft.PlacementHeight;
            }

            WorldPos = pos;
            Facing = facing;
        }

        private Vector3 GetShorePlacement(SPos hex, Settlement settlement, BuildingType bt, out float rotationDegrees) {
            rotationDegrees = 0;
            var setHex = settlement.Square;
            var map = SMap.Current;
            var toWaterHex = new SPos(0, 0);
            var minD = Int32.MaxValue;
            // Keeps the non-water neighbour nearest the settlement's square, the first one winning
            // ties because of the strict less-than; if every neighbour is water, minD stays at
            // Int32.MaxValue.
            foreach (var nhex in hex.Neighbours(map.Width, map.Height)) {
                var nTerrain = map.GetTerrain(nhex);
                if (nTerrain.IsWater) {
                    continue;
                }

                var d = nhex.Distance(setHex);
                if (d < minD) {
                    minD = d;
                    toWaterHex = nhex;
                }
            }

            if (minD == Int32.MaxValue) {
                MyDebug.Error("Settlements", "No valid position for shore based building");
                return SMap.SquareCenterToWorld(hex);
            }

            var settlementCenter = SMap.SquareCenterToWorld(hex);
            var dirToWater = SMap.SquareCenterToWorld(toWaterHex);
            var diff = dirToWater - settlementCenter;
            diff.Normalize();
            // Walks from the square centre one world unit at a time along diff until terrain is at
            // or above sea level, then steps back PlacementParameter units toward the square.
            settlementCenter += diff;
            while (HeightMapManager.GetHeightAtPoint(settlementCenter.x, settlementCenter.z) < HeightMapManager.SeaLevel) {
                settlementCenter += diff;
            }
            settlementCenter -= diff * bt.PlacementParameter;

            // Turns the atan2 angle into one measured from +z toward +x: diff along +x gives 90,
            // diff along +z gives 0.
            var rot = Mathf.Atan2(diff.z, diff.x) * Mathf.Rad2Deg;
            rot = 90 - rot;
            rotationDegrees = rot;
            return settlementCenter;
        }

        private Vector3 GetDotPlacement(SPos hex, BuildingType ft) {
            var pos = SMap.SquareToWorld(hex);
            pos.y = 0;
            Vector2[] dots = null;
            var terr = SMap.Current.GetTerrain(hex);
            // A terrain without a placement map name leaves dots null, which takes the logged
            // fallback to the square centre.
            if (!string.IsNullOrEmpty(terr.ExternalPlacementMapName)) {
                dots = EnvironmentPosManager.GetPlacementDotsForHeightmapSquare(terr.ExternalPlacementMapName, ft.PlacementColor, pos, terr.HeightmapIndex);
            }

            if (dots == null || dots.Length == 0) {
                MyDebug.Error("Settlements", "Dot placement for ext building " + ft.ID + " but no map or no dot");
                return SMap.SquareCenterToWorld(hex);
            }

            // Only the first matching dot is used, so several same-type buildings on one square
            // would share it.
            var dot = dots[0];
            var worldPos = HeightMapManager.GetWorldPosForTerrainUV(terr.HeightmapIndex, dot.x, dot.y);
            worldPos.y = HeightMapManager.GetHeightAtPoint(worldPos.x, worldPos.z);
            return worldPos;
        }
    }
}
