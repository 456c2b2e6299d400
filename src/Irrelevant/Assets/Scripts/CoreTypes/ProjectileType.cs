/*
 * Defines projectile kinds read from the XML/ProjectileTypes resource and keeps them in the static
 * Types list. LoadData registers GetFromID for serialization and reads the file with
 * ReadTopLevelElement, which builds a type through the constructor for each Projectile element.
 * The constructor reads the ID, prefab and tech attributes, then hands each child element to a
 * reader that fills the firing, explosion, damage, building-damage, velocity or sequence fields.
 * After the read, LoadData numbers the distinct prefabs and resolves the default wall ammunition,
 * so both steps see the complete list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public class ProjectileType : SerializeByID
    {
        public string PrefabName;
        public string HitEffectPrefabName;
        public string ExplosionPrefabName;
        public string LaunchEffectPrefabName;
        public string HitBuildingEffectPrefabName;


        public int HitDamage;
        /// <summary>
        /// Defaults to int.MaxValue, so there is no hit-point cap unless a BuildingDamage element
        /// sets MaxHPCanDamage.
        /// </summary>
        public int MaxHPCanDamage = int.MaxValue;
        public int ExplosionDamage;
        public int BuildingDamage;
        public int FireDamage;

        public bool PoorVsArmor;
        public bool SoldierPiercing;
        /// <summary>
        /// Clamped to at most 2 in ReadDamage; values below zero are kept as read.
        /// </summary>
        public int APLevel;

        public float ExplosionRadius;
        public float MinRange;
        public float MaxRange;
        public float LaunchAngle;
        public float HalfFiringArcDegrees;
        public float AccuracyRange;
        public float AccuracyAngle;

        public float LaunchVelocity;
        public float MinLaunchAngle;
        public float MaxLaunchAngle;

        /// <summary>
        /// Count of distinct PrefabName values, with PrefabIndex numbering them from 0; both are
        /// set by CaclulatePrefabIndexes.
        /// </summary>
        public static int NumProjectilePrefabs;
        public int PrefabIndex;

        public string RequiredTechName;

        public string FireSequenceName;
        public int NumReloadLoops;
        public int NumShots;
        public float FireDelay;

        public string FiringSound;
        public string MissileSound;
        public string ReloadSound;
        public string HitSound;
        public string ExplosionSound;
        public string HitBuildingSound;
        public CapabilityType KillBonusCapability;

        /// <summary>
        /// Tangent of LaunchAngle, cached at construction.
        /// </summary>
        public float SinOverCosLaunchAngle;

        /// <summary>
        /// Prefixed to each effect prefab name read from XML (not to PrefabName), so the XML gives
        /// only the file name inside this folder.
        /// </summary>
        string defaultFolder = "Effects/Prefabs/High_Resolution/";

        private ProjectileType(IXMLNode xr)
        {
            // Error messages use ID as read so far, so an unexpected attribute placed before the
            // ID attribute is reported without an ID.
            foreach (var at in xr.Attributes)
            {
                switch (at.name)
                {
                    case "ID": ID = at.value; break;
                    case "Prefab": PrefabName = at.value; break;
                    case "RequiredTech": RequiredTechName = at.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(at,"ProjectileType "+ID); break;
                }
            }
            // Each child goes to the reader for its element name; their false result on an
            // unexpected attribute is not checked here, so construction continues.
            foreach (var xn in xr.Children)
            {
                switch (xn.value)
                {
                    case "Firing": ReadFiring(xn); break;
                    case "Explosion": ReadExplosion(xn); break;
                    case "Damage": ReadDamage(xn); break;
                    case "BuildingDamage": ReadBuildingDamage(xn); break;
                    case "FiringVelocity": ReadFiringVelocity(xn); break;
                    case "FiringSequence": ReadFiringSequence(xn); break;
                    default: XmlErrorHelper.UnexpectedElement(xn,"ProjectileType " + ID);break;
                }
            }
            // Computed after all children so it uses LaunchAngle from the Firing element, or 0
            // when there is none: for 45 degrees rad is about 0.785 and the ratio is 1, for 0
            // degrees it is 0.
            float rad = LaunchAngle * Mathf.Deg2Rad;
            SinOverCosLaunchAngle = Mathf.Sin(rad) / Mathf.Cos(rad);

        }

        public static List<ProjectileType> Types = new List<ProjectileType>();
        /// <summary>
        /// Linear search returning the first type with this ID, or null when none matches.
        /// </summary>
        public static ProjectileType GetFromID(string ID)
        {
            return Types.Find(x => x.ID == ID);
        }

        public static ProjectileType DefaultWallAmmo = null;

        public static void LoadData()
        {
            SetSerializtionData(typeof(ProjectileType), "ProjectileType", GetFromID);


            string filename = "XML/ProjectileTypes";
            // Types is only appended to, so loading twice duplicates every entry.
            bool ok = ResourceManager.ReadXmlFile(filename,ReadTopLevelElement);
            if (ok)
            {
                MyDebug.Info("Progress", "Loaded " + filename);;
            }
            // Runs even when the read failed, and must come after it so the indexes cover every
            // loaded type.
            CaclulatePrefabIndexes();

            // Resolved after loading so the lookup sees the whole list; a null result is logged
            // but left in place.
            DefaultWallAmmo = ProjectileType.GetFromID("Infantry Arrow");
			if (DefaultWallAmmo == null)
			{
				MyDebug.Error ("Resources", "Unable to find Infantry Arrow projectile type needed for default wall projectile");
			}
        }

        public override string ToString()
        {
            return ID;
        }

        static bool ReadTopLevelElement(IXMLNode node)
        {
            bool valid = false;
            // Only Projectile elements are accepted; any other name returns false without building
            // a type.
            switch (node.value)
            {
                case "Projectile":
                    {
                        var wt = new ProjectileType(node);
                        Types.Add(wt);
                        valid = true;
                        break;
                    }
            }
            return valid;
        }





        bool ReadFiring(IXMLNode xr)
        {
            foreach (var at in xr.Attributes)
            {
                switch (at.name)
                {
                    case "MinRange":		            MinRange = XmlHelper.ParseFloat(at.value); break;
                    case "MaxRange":		            MaxRange = XmlHelper.ParseFloat(at.value); break;
                    case "HalfFiringArcDegrees":	    HalfFiringArcDegrees = XmlHelper.ParseFloat(at.value); break;
                    case "AccuraryAngleDegrees":       AccuracyAngle = XmlHelper.ParseFloat(at.value); break;
                    // Stored as written, with no division by 100.
                    case "AccuracyRangePercent":        AccuracyRange = XmlHelper.ParseFloat(at.value); break;
                    case "LaunchAngleDegrees":	        LaunchAngle = XmlHelper.ParseFloat(at.value); break;
                    // Returning at the first unexpected attribute skips any attributes after it on
                    // this element.
                    default: XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/Firing"); return false;
                }
            }
            return true;
        }

        bool ReadFiringVelocity(IXMLNode xr)
        {
            foreach (var at in xr.Attributes)
            {
                switch (at.name)
                {
                    case "Velocity": LaunchVelocity = XmlHelper.ParseFloat(at.value); break;
                    case "MaxFiringAngle": MaxLaunchAngle = XmlHelper.ParseFloat(at.value); break;
                    case "MinFiringAngle": MinLaunchAngle = XmlHelper.ParseFloat(at.value); break;

                    default: XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/FiringVelocity"); return false;
                }
            }
            return true;
        }

        bool ReadFiringSequence(IXMLNode xr)
        {
            // Set before the attributes so a FiringSequence without Shots fires once; a type with
            // no FiringSequence element keeps 0.
            NumShots = 1;
            foreach (var at in xr.Attributes)
            {
                switch (at.name)
                {
                    case "Name": FireSequenceName = at.value; break;

                    case "FiringDelay": FireDelay = XmlHelper.ParseFloat(at.value); break;
                    // int.Parse throws a FormatException on non-numeric text, aborting
                    // construction of this type.
                    case "ReloadLoops": NumReloadLoops = int.Parse(at.value); break;
                    case "Shots": NumShots = int.Parse(at.value); break;
                    case "FireEffectPrefab": if (!string.IsNullOrEmpty(at.value))
                            LaunchEffectPrefabName = defaultFolder + at.value; break;
                    case "FiringSound": FiringSound = at.value; break;
                    case "MissileSound": MissileSound = at.value; break;
                    case "ReloadSound": ReloadSound = at.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/FiringSequence"); return false;
                }
            }
            return true;
        }

        bool ReadDamage(IXMLNode xr)
        {
            foreach (var at in xr.Attributes)
            {
                switch (at.name)
                {
                    case "HitEffectPrefab": if (!string.IsNullOrEmpty(at.value))
                            HitEffectPrefabName = defaultFolder + at.value; break;
                    case "Damage": HitDamage = int.Parse(at.value); break;
                    case "APLevel": APLevel = int.Parse(at.value);
                        // Only an upper clamp: for example 5 becomes 2 with a warning.
                        if (APLevel > 2)
                        {
                            MyDebug.Warning("XML","Armour Piercing Level out of range (Max = 2) Projectile "+ID);
                            APLevel = 2;
                        }
                        break;

                    case "PoorVsArmor": PoorVsArmor = bool.Parse(at.value); break;
                    case "SoldierPiercing": SoldierPiercing = bool.Parse(at.value); break;
                    case "Sound": HitSound = at.value; break;
                  case "KillBonusCapability":
                        {
                            // Looked up in CapabilityType.Types, so capability types must be
                            // loaded before projectiles, or every reference here is reported
                            // unknown and left null.
                            KillBonusCapability = CapabilityType.Types.Find(x => x.ID == at.value);
                            if (KillBonusCapability == null)
                                XmlErrorHelper.UnknownReference(at.value, "Capability","Projectile Type "+ID);
                            break;
                        }
                      
                    default: XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/Damage"); return false;
                }
            }
            return true;
        }

        bool ReadBuildingDamage(IXMLNode xr)
        {
            foreach (var at in xr.Attributes)
            {
                switch (at.name)
                {
                    case "HitEffectPrefab": if (!string.IsNullOrEmpty(at.value))
                            HitBuildingEffectPrefabName = defaultFolder + at.value; break;
                    case "Damage": BuildingDamage = int.Parse(at.value); break;
                    case "FireDamage": FireDamage = int.Parse(at.value); break;
                    case "Sound": HitBuildingSound = at.value; break;
                    case "MaxHPCanDamage": MaxHPCanDamage = int.Parse(at.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/BuildingDamage"); return false;
                }
            }
            return true;
        }



        bool ReadExplosion(IXMLNode xr)
        {
            foreach (var at in xr.Attributes)
            {
                switch (at.name)
                {
                    case "EffectPrefab": if (!string.IsNullOrEmpty(at.value))
                            ExplosionPrefabName = defaultFolder + at.value; break;
                    case "Damage": ExplosionDamage = int.Parse(at.value); break;
                    case "Radius": ExplosionRadius = XmlHelper.ParseFloat(at.value); break;

                    case "Sound": ExplosionSound = at.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(at, "Rules/ProjectileType/Explosion"); return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Gives each distinct PrefabName an index in order of first appearance: prefabs A, B, A
        /// become 0, 1, 0 and NumProjectilePrefabs becomes 2. IndexOf makes this quadratic in the
        /// number of types, and a null PrefabName counts as one more distinct name.
        /// </summary>
        static void CaclulatePrefabIndexes()
        {
            var namelist = new List<string>();
            foreach (var pt in ProjectileType.Types)
            {
                string name = pt.PrefabName;
                int index = namelist.IndexOf(name);
                if (index == -1)
                {
                    index = namelist.Count;
                    namelist.Add(name);
                }
                pt.PrefabIndex = index;
            }
            NumProjectilePrefabs = namelist.Count;
        }
    }
}
