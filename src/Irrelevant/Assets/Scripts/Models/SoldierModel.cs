/*
 * Loads soldier and ship model definitions from XML resources into a static registry keyed by ID,
 * then turns each model's part prefabs into pre-built variation meshes with per-LOD GameObjects
 * and materials. ReadTopLevelElement dispatches each top-level element: Model, MultiModel and
 * BaseModel entries are built straight from their XML, while a Variant first copies a registered
 * base model (and optionally the equipment of a second one) and then applies its own XML on top,
 * so bases must be read before their variants. Each constructor reads data, resolves LOD distances
 * against per-quality tables, looks up the rig skeleton and computes the per-configuration
 * hidden-part vectors that materials later receive. Prefab assets sit in a shared cache with a
 * per-prefab count of models still needing them, and each model releases its share once its meshes
 * are built.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.UnityUtils;
using Neutronium;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Models {
	/// <summary>
	/// Describes one renderable unit model: which part meshes and prefabs it is built from, its LOD
	/// distances, rig and animation sets, and which parts are hidden in each Configuration.
	/// Instances are only made by the private constructors during XML loading and are looked up
	/// through Models.
	/// </summary>
	public class SoldierModel {
		
		//	METHODS	--------------------------------------------------------------
		
		/// <summary>
		/// Constructor used for base models
		/// </summary>
		private SoldierModel(IXMLNode xr, int index, bool baseModel = false) {
			// Index takes the registry size at the moment this model is built, reflecting its
			// place in load order.
			Index = index;
			isBaseModel = baseModel;
			// ReadData must come before SetLODDistances and the skeleton lookup, since it supplies
			// NumLODLevels, any per-quality distance sets and RigName.
			ReadData(xr);
			SetLODDistances();
            Skeleton = CoreSkeleton.GetSkeleton(RigName);
            if (Skeleton == null) {
                XmlErrorHelper.UnknownReference(RigName, "Rig", ID);
            }
			// Runs last because it depends on hasPart, which ReadData fills through
			// OverridePartSpecs, and on the Config overrides read from XML.
			CreateConfigurations();
		}
		
		/// <summary>
		/// Constructor used to give models variants
		/// </summary>
		private SoldierModel(IXMLNode xr, int index, SoldierModel template, SoldierModel equipmentTemplate) {
			Index = index;
			isBaseModel = false;
			// The template is copied first and the variant's own XML read afterwards, so any
			// attribute or element in the variant replaces the copied value, and its Part elements
			// replace template parts by type.
			CopyDataFromTemplate(template);
			if(equipmentTemplate != null) {
				// Applied between the base copy and the variant's XML: it swaps the equipment-type
				// parts and takes the equipment template's rig, animation and configuration data,
				// which the variant's own XML can still override.
				CopyEquipmentFromTemplate(equipmentTemplate);
			}
			ReadData(xr);
			SetLODDistances();
            Skeleton = CoreSkeleton.GetSkeleton(RigName);
            if (Skeleton == null) {
                XmlErrorHelper.UnknownReference(RigName, "Rig", ID);
            }
			CreateConfigurations();
		}
		
		/// <summary>
		/// The default hidden-part lists must exist before any instance runs CreateConfigurations,
		/// and the static constructor runs before the first model is built.
		/// </summary>
		static SoldierModel() {
			CreateDefaultConfigs();
		}
		
		/// <summary>
		/// Finds the PartSpec for a mesh name from an imported prefab. Names containing 'lod' in
		/// any case lose their last underscore suffix, and only LOD 0 meshes are accepted:
		/// 'Helmet_LOD0' matches as 'Helmet' while 'Helmet_LOD1' returns null. Specs are tried in
		/// list order and the first hit wins; a wildcard spec matches by prefix, others need the
		/// whole name.
		/// </summary>
		public SoldierModel.PartSpec GetMatchedPartSpec(string s) {
            string ss = s;
            int idx = s.LastIndexOf('_');
            if (idx != -1 && s.ToLower().Contains("lod")) {
                ss = s.Substring(0, idx);
                string lodDigit = s.Substring(idx + 1);
                if (!lodDigit.Contains("0"))
                    return null;
            }
			
			foreach(SoldierModel.PartSpec p in PartSpecs) {
				if(p.WildCard) {
                    if (ss.StartsWith(p.MeshName))
						return p;
				}
				else if (ss == p.MeshName)
					return p;
			}
			return null;
		}
		
		public void CreateVariationMeshes() {
			CreateVariationMeshes( 10 );
		}
		
		/// <summary>
		/// Builds the variation meshes on first use with 10 variations. An LOD beyond the built
		/// levels is clamped to the last one, and the variation wraps: with 10 variations,
		/// variation 13 returns index 3.
		/// </summary>
		public GameObject GetVariation(int lod, int variation) {
			if (variations == null)
			{
				CreateVariationMeshes( 10 );
			}
			if (lod >= variations.Length)
			{
				lod = variations.Length - 1;
			}
			GameObject[] lodVariation = variations[lod];
			int idx = variation % lodVariation.Length;
			return lodVariation[ idx ];
		}

		/// <summary>
		/// Each clone gets its own material copied from DefaultMaterial, set up with the colour
		/// pair for colIndex, its loop index as _Variation and the hidden-part vector of config.
		/// With 10 variations and numToCreate 12, objects 10 and 11 reuse meshes 0 and 1 while
		/// their _Variation values stay 10 and 11.
		/// </summary>
		public GameObject[] CreateObjectsFromVariations(int numToCreate, int colIndex, SoldierModel.Configuration config) {
			Color col = SymbolSet.GetPrimaryColor(colIndex);
			Color col2 = SymbolSet.GetSecondaryColor(colIndex);

			if (variations == null)
			{
				CreateVariationMeshes( 10 );
			}
			GameObject[] objs = new GameObject[numToCreate];
			for (int i = 0; i < numToCreate; i++) {
				// Only LOD 0 meshes are cloned, the index wrapping by the number of variations.
				GameObject go = UnityEngine.Object.Instantiate( variations[0][ i % variations[0].Length ] ) as GameObject;
                go.name = ID + " Inst" + i;
				objs[i] = go;
				ObjectHelper.Activate(go);
				
				MeshRenderer mr = go.GetComponent<MeshRenderer>();
				if (mr != null)
				{
					// A new Material per clone keeps the per-object variation and colours out of
					// the shared DefaultMaterial.
					Material m = new Material( DefaultMaterial );
					SetMaterialParameters( m, col, col2, i, config );   
					mr.sharedMaterial = m;                      
				}
			}
			
			return objs;
		}
		
		/// <summary>
		/// Resets m from DefaultMaterial and then writes the per-object values. _PlayerColor2 is
		/// only set when UseSecondaryColor is on, which CreateVariationMeshes sets for bump-mapped
		/// skin materials. _HiddenParts carries up to four PartType indices to hide, with NoPart
		/// (255) in unused slots.
		/// </summary>
		public void SetMaterialParameters( Material m, Color c, Color c2, int variation, SoldierModel.Configuration config ) {
			Material oldMat = DefaultMaterial;
			m.CopyPropertiesFromMaterial( DefaultMaterial );
			m.SetFloat( "_Scale", Scale );
			// The shader is reassigned from DefaultMaterial after the property copy, so m ends up
			// on the skinning shader even if it started on another.
			m.shader = oldMat.shader;
			m.SetFloat( "_Variation", variation);
			m.SetColor( "_PlayerColor", c);
			if (UseSecondaryColor)
				m.SetColor( "_PlayerColor2", c2);
			Vector4 hp = actualConfigurations[(int) config];
			m.SetVector( "_HiddenParts", hp);
		}

        /// <summary>
        /// Configurations hiding the same parts share a material setup, so a change between them
        /// needs no update; Climbing and CloseMelee have identical default lists and, without
        /// overrides, produce equal vectors.
        /// </summary>
        internal bool ConfigChangeRequiresMaterialUpdate(Configuration oldConfig, Configuration newConfig)
        {
            return actualConfigurations[(int)oldConfig] != actualConfigurations[(int)newConfig];
        }

		/// <summary>
		/// called when quality options have been changed
		/// </summary>
		public static void OnQualityLevelChanged() {
			SetDefaultLODLevelForQuality();
			foreach(SoldierModel m in Models.Values) {
				m.SetLODDistances();
			}
		}
		
		/// <summary>
		/// perConfigAnimSets is only created when a Config element named an AnimSet, on this model
		/// or on a template it copied from; the assertion flags models where that never happened.
		/// </summary>
		public AnimSet GetAnimSet(Configuration config) {
			MyDebug.Assert( perConfigAnimSets != null, "Soldiers", "Soldier Model has no per config anim sets " + ID + " wants " + config);
			return perConfigAnimSets[(int) config];
		}
		
		/// <summary>
		/// Maps a sprite animation to the configuration whose parts should show: dying and fighting
		/// use Melee, shooting uses Firing, and every other value falls back to the model's
		/// DefaultConfig.
		/// </summary>
		internal Configuration GetConfigForSpriteAction( AnimSet.SpriteAnim spriteAnim ) {
			switch (spriteAnim)
			{
			case AnimSet.SpriteAnim.Die:
			case AnimSet.SpriteAnim.Fight:
				return Configuration.Melee;
			case AnimSet.SpriteAnim.Shoot:
				return Configuration.Firing;
			default:	//climb
				return DefaultConfig;
			}
		}
		
		public static SoldierModel FindFromIDExact(string id) {
			SoldierModel sm = null;
			Models.TryGetValue(id, out sm);
			return sm;
		}
		
		/// <summary>
		/// Tries the entry registered under 'HR ' followed by the given ID first, then the plain
		/// ID; returns null if neither is registered.
		/// </summary>
		public static SoldierModel GetModelForQuality(string id) {
			string baseId = "HR " + id;
			SoldierModel sm = FindFromIDExact( baseId );
			if (sm != null)
				return sm;
			
			return FindFromIDExact( id );
		}
		
		/// <summary>
		/// Load order matters: a Variant can only find base models read earlier, in the same file
		/// or an earlier one, and an ID already registered by an earlier file is reported as a
		/// duplicate and the later entry dropped. The test file is read only when the player
		/// settings enable test items.
		/// </summary>
		public static void ReadData() {
			ReadDataFromResource( "XML/SoldierModel" );
			ReadDataFromResource( "XML/SoldierModel Hires" );
			ReadDataFromResource( "XML/ShipModel" );
			bool testData = PlayerSettings.Instance.TestItemsInBuild;
			if (testData)
			{
				ReadDataFromResource( "XML/SoldierModel Test" );
			}
		}
		
		/// <summary>
		/// Each top-level element is handed to ReadTopLevelElement; the returned flag is whatever
		/// ResourceManager.ReadXmlFile reports for the file.
		/// </summary>
		public static bool ReadDataFromResource(string resourceName) {
			bool success = ResourceManager.ReadXmlFile(resourceName, ReadTopLevelElement);
			if (success)
				MyDebug.Info("Progress", "Loaded " + resourceName);
			return success;
		}
		
		/// <summary>
		/// Needs unit types and animation sets to be loaded already, as it walks UnitType.Types and
		/// poses each firing model's animations.
		/// </summary>
		public static void CalculateModelData() {
			CalculateFiringPositionsForAllEngines();
		}
		
		#region Animation
		
		/// <summary>
		/// Looks the bone name up in the model's rig skeleton and delegates to the index overload.
		/// </summary>
		public static Vector3 GetBonePositionFromAnim( SoldierModel model, CoreAnimation anim, string boneName, float animTime = 0 ) {
			int boneIndex = System.Array.IndexOf(model.Skeleton.BoneNames, boneName);
			if  (boneIndex == -1) 
				MyDebug.Error("Soldiers","Unknown bone in GetBonePositionFromAnim in " + model.ID + " " + boneName);
			return GetBonePositionFromAnim(model, anim, boneIndex, animTime);
		}

		/// <summary>
		/// Builds a throwaway skeleton instance on the model's rig, plays only anim from animTime,
		/// evaluates it without advancing time and returns the bone's translation in model space,
		/// not world space.
		/// </summary>
		public static Vector3 GetBonePositionFromAnim( SoldierModel model, CoreAnimation anim, int boneIndex, float animTime = 0 ) {
			Skeleton skel = new Skeleton(model.Skeleton, null);
			skel.SetSoleAnimation( anim, Animation.Skeleton.AnimMode.Once );
			skel.SetTime(animTime);
			skel.UpdateAndApplyAnimations(0);
			skel.SetAllModelSpaceTransforms();
			Vector3 pos = skel.ModelSpaceBoneTranslations[boneIndex];
			return pos;
		}
		
		/// <summary>
		/// Same posing steps as GetBonePositionFromAnim, returning the bone's model-space rotation
		/// instead.
		/// </summary>
		public static Quaternion GetBoneRotationFromAnim( SoldierModel model, CoreAnimation anim, int boneIndex, float animTime = 0 ) {
			Skeleton skel = new Skeleton(model.Skeleton, null);
			skel.SetSoleAnimation( anim, Animation.Skeleton.AnimMode.Once );
			skel.SetTime(animTime);
			skel.UpdateAndApplyAnimations(0);
			skel.SetAllModelSpaceTransforms();
			Quaternion rot = skel.ModelSpaceBoneRotations[boneIndex];
			return rot;
		}

		#endregion

		#region Read Data

		/// <summary>
		/// Dispatches one top-level XML element. Model, MultiModel and BaseModel are built the same
		/// way from their own data, BaseModel only marking the instance as a base. Returns false
		/// for unrecognised elements and for a Variant whose Base is not yet registered; a Variant
		/// whose EquippedAs is unknown is still built, just without an equipment template.
		/// </summary>
		static bool ReadTopLevelElement(IXMLNode node) {
			bool success = false;
			switch (node.value)
			{
			case "Model":
				// Duplicates are detected only after construction, and the first model with a
				// given ID is the one kept.
				SoldierModel sm = new SoldierModel(node, Models.Count);
				if (Models.ContainsKey(sm.ID))
				{
					XmlErrorHelper.DuplicateEntry( sm.ID, "Soldier Model");
				}
				else
				{
					Models.Add( sm.ID, sm );
				}
				success = true;
				break;
            case "MultiModel":
                SoldierModel smulti = new SoldierModel(node, Models.Count);
                if (Models.ContainsKey(smulti.ID))
                {
                    XmlErrorHelper.DuplicateEntry(smulti.ID, "Soldier Multi Model");
                }
                else
                {
                    Models.Add(smulti.ID, smulti);
                }
                success = true;
                break;
			case "Variant":
				// Base and EquippedAs are read here rather than in the instance ReadData, which
				// skips them.
				string baseModelID = XmlHelper.GetAttributeValue( node, "Base" );
				string equipTemplateName = XmlHelper.GetAttributeValue( node, "EquippedAs" );
				SoldierModel io = FindFromIDExact(baseModelID);
				if (io != null)
				{
					SoldierModel eqSm = null;
					if (!string.IsNullOrEmpty( equipTemplateName ))
					{
						eqSm = FindFromIDExact(equipTemplateName);
						if (eqSm == null)
						{
							XmlErrorHelper.UnknownReference(equipTemplateName, "Soldier Model", "equipped as " );
						}
					}
					// eqSm may be null here, in which case only the base model is copied.
					SoldierModel sm2 = new SoldierModel( node, Models.Count, io, eqSm );
					if (Models.ContainsKey(sm2.ID))
					{
						XmlErrorHelper.DuplicateEntry( sm2.ID, "Soldier Model Variant");
					}
					else
					{
						Models.Add( sm2.ID, sm2 );
					}
					success = true;
				}
				else
				{
					MyDebug.Error( "Resources", "Unable to find base model " + baseModelID + " for soldier model " + XmlHelper.GetAttributeValue( node, "ID" ) );
				}
				break;
			case "BaseModel":
				SoldierModel smBase = new SoldierModel(node, Models.Count, true);
				if (Models.ContainsKey(smBase.ID))
				{
					XmlErrorHelper.DuplicateEntry( smBase.ID, "Soldier Base Model");
				}
				else
				{
					Models.Add( smBase.ID, smBase );
				}
				success = true;
				break;
			case "DefaultLODDistances":
				// Default tables are static and shared by all models, so they must come before the
				// models that rely on them in load order.
				ReadDefaultLODDistances(node);
				success = true;
				break;
			}
			return success;
		}
		
		/// <summary>
		/// Reads attributes before child elements, so ID, LODLevels and Scale are known when
		/// children are parsed; LODDistances children size their arrays from NumLODLevels. Part
		/// elements are gathered and applied together at the end so a variant's parts replace its
		/// template's by type.
		/// </summary>
		void ReadData(IXMLNode xr) {
			
			List<PartSpec> pspecs = new List<PartSpec>();
			
			foreach(XMLAttribute xa in xr.Attributes) {
				switch (xa.name)
				{
				case "ID":
					ID = xa.value;
					break;
				case "Base":
					break;	//handled before we get here
				case "EquippedAs":
					break;	//handled before we get here
				case "Prefab":
					string pf = xa.value;
					// A Prefab attribute is shorthand for a PartPrefab element that uses texture
					// slot 0.
					PartPrefabNames.Add(pf);
					PartPrefabTextureIndices.Add(0);
					NeedPrefab(pf);
					break;
				case "LODLevels":
					// Must appear on the element itself, since the LOD arrays built later depend
					// on it; int.Parse throws on a non-integer.
					NumLODLevels = int.Parse( xa.value );
					break;
				case "Scale":
					Scale = XmlHelper.ParseFloat(xa.value);
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(xa, "SolderModel " + ID);
					break;
				}
			}
			
			foreach(IXMLNode xl in xr.Children) {
				if (xl.type != XMLNodeType.Element)
					continue;
				
				switch (xl.value)
				{
				case "PartPrefab":
					ReadPartPrefab(xl);
					break;
				case "Animation":
					ReadAnimation(xl);
					break;
				case "Part":
					PartSpec pspec = new PartSpec(xl);
					pspecs.Add(pspec);
					break;
				case "Config":
					ReadConfigOverride(xl);
					break;
				case "LODDistances":
					ReadLODDistances(xl);
					break;
				case "Test":
					ReadTest(xl);
					break;
				default:
					XmlErrorHelper.UnexpectedElement(xl, "SoldierModel " + ID);
					break;
				}
			}
			// Without Part elements a variant keeps every part copied from its templates.
			if (pspecs.Count != 0)
				OverridePartSpecs(pspecs);
		}
		
		/// <summary>
		/// Essentially we create a new PartSpec list here. Saves us having to share a list of part specs amaongst
		/// soldiers that have variant configurations
		/// </summary>
		/// <param name='newPartSpecs'>
		/// New part specs.
		/// </param>
		void OverridePartSpecs(List<PartSpec> newPartSpecs) {
			// Removal runs for every incoming type before anything is added, so several new specs
			// of the same type are all kept. A spec whose MeshName attribute is empty removes its
			// type without adding a replacement, e.g. a Part with Type Shield and an empty
			// MeshName strips the shield inherited from a template.
			if (PartSpecs.Count > 0)
			{
				//remove old part specs of this type
                PartSpec ps;
				foreach (PartSpec p in newPartSpecs) {
					ps = p;
					PartSpecs.RemoveAll((x) => x.Type == ps.Type);
					hasPart[(int) ps.Type] = false;
				}
			}

			foreach (PartSpec p in newPartSpecs) {
				if  (p.MeshName == string.Empty)	//used to cull default body parts out of other variations
					continue;
				
				PartSpecs.Add(p);
				hasPart[(int) p.Type] = true;
			}
		}
		
		/// <summary>
		/// Adds one prefab with its texture slot; the two lists stay index-aligned, which
		/// CopyTexturesFromParts and AddBoneWeightsInUV2 rely on. A TexIdx of MAX_PART_TEXTURES (4)
		/// or more is reported and replaced by 0.
		/// </summary>
		void ReadPartPrefab(IXMLNode el) {
			
			string fName = null;
			int texIdx = 0;
			foreach (XMLAttribute xa in el.Attributes) {
				switch (xa.name)
				{
				case "Prefab":
					fName = xa.value;
					break;
				case "TexIdx":
					texIdx = int.Parse(xa.value);
					if (texIdx >= MAX_PART_TEXTURES) {
						XmlErrorHelper.DataError(el, "Texture index xout of range in SoldierModel " + ID + " Max is " +(MAX_PART_TEXTURES-1));
						texIdx = 0;
					}
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(xa, "SoldierModel PartPrefab");
					break;
				}
			}
			
			PartPrefabNames.Add(fName);
			PartPrefabTextureIndices.Add(texIdx);
			NeedPrefab(fName);
		}
		
		/// <summary>
		/// Counts one more model needing the prefab, so ReleasePrefabResourceReferences keeps it
		/// cached until every model using it has made its variations.
		/// </summary>
		static void NeedPrefab(string pf) {
			int num = 0;
			numNeedingPrefab.TryGetValue(pf, out num);
			numNeedingPrefab[pf] = num + 1;
		}
		
		/// <summary>
		/// Stores the Unit and Actor attributes; Actor must parse as an integer.
		/// </summary>
		void ReadTest(IXMLNode el) {
			foreach (XMLAttribute xa in el.Attributes) {
				switch (xa.name)
				{
				case "Unit":
					TestUnitTemplateName = xa.value;
					break;
				case "Actor":
					TestReplacementActorIndex = int.Parse( xa.value );
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(xa, "SoldierModel Test");
					break;
				}
			}
		}
		
		/// <summary>
		/// Each LODDistances element adds one per-quality distance set, defaulting to the Fastest
		/// quality when no Quality attribute is given, and the active distances are re-picked right
		/// away. The array is sized by NumLODLevels, and distances go through int.Parse, so they
		/// must be whole numbers.
		/// </summary>
		void ReadLODDistances(IXMLNode el) {
			QualityManager.QualityLevel level = QualityManager.QualityLevel.Fastest;
			float[] LODDs = new float[NumLODLevels];
			
			foreach (XMLAttribute xa in el.Attributes) {
				switch (xa.name)
				{
				case "L0":
					LODDs[0] = int.Parse( xa.value );
					break;
				case "L1":
					if (NumLODLevels == 0) {
						XmlErrorHelper.DataError(el, "More LOD distances than LOD levels");
						break;
					}
					LODDs[1] = int.Parse( xa.value );
					break;
				case "L2":
					if (NumLODLevels == 2) {
						XmlErrorHelper.DataError(el, "More LOD distances than LOD levels");
						break;
					}					
					LODDs[2] = int.Parse( xa.value );
					break;
				case "L3":
					if (NumLODLevels == 3) {
						XmlErrorHelper.DataError(el, "More LOD distances than LOD levels");
						break;
					}					
					LODDs[3] = int.Parse( xa.value );
					break;
				case "NumLODS":
					int numLodsCheck = int.Parse( xa.value );
					if  (numLodsCheck != NumLODLevels) {
						XmlErrorHelper.DataError(el, "NumLODS does not match previous number given");
					}
					break;
				case "Quality":
					level = (QualityManager.QualityLevel)Enum.Parse(typeof(QualityManager.QualityLevel), xa.value);
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute( xa, "SoldierModel LODDistances" );
					break;
				}
			}
			if (lodDistanceSets == null)
			{
				lodDistanceSets = new List<Pair<QualityManager.QualityLevel, float[]>>();
			}
			lodDistanceSets.Add(new Pair<QualityManager.QualityLevel, float[]>( level, LODDs ));
			SetLODDistances();
		}
		
		/// <summary>
		/// With no per-quality sets the model copies the shared defaults for its LOD count; with
		/// one set that array is used whatever the quality; with several, QualityManager picks one
		/// from their listed levels. The chosen set's array is assigned by reference, not copied.
		/// </summary>
		void SetLODDistances() {
			// Allocated only once so that SetLODDistancesFromDefaults has an array of NumLODLevels
			// to fill.
			if  (LODDistances == null)
				LODDistances = new float[NumLODLevels];
			
			if (lodDistanceSets == null || lodDistanceSets.Count == 0) {
				SetLODDistancesFromDefaults();
				return;
			}
			
			if  (lodDistanceSets.Count == 1) {
				LODDistances = lodDistanceSets[0].second;
				return;
			}
			
			List<QualityManager.QualityLevel> levels = new List<QualityManager.QualityLevel>(lodDistanceSets.Count);
			for (int i = 0; i < lodDistanceSets.Count; i++) {
				levels.Add(lodDistanceSets[i].first);
			}
			
			int idx = QualityManager.GetQualityIndexToUse(levels);
			LODDistances = lodDistanceSets[idx].second;
		}
		
		/// <summary>
		/// The rig named here is turned into Skeleton by the constructor after all data is read;
		/// AnimSetName is resolved later by DefaultAnimSet.
		/// </summary>
		void ReadAnimation(IXMLNode el) {
			foreach (XMLAttribute xa in el.Attributes) {
				switch (xa.name)
				{
				case "Rig":
					RigName = xa.value;
					break;

				case "AnimSet":
					AnimSetName = xa.value;
					break;

				default:
					XmlErrorHelper.UnexpectedAttribute(xa, "SoldierModel Animation");
					break;
				}
			}
		}
		
		/// <summary>
		/// Builds a five-byte override: byte 0 is the Configuration, bytes 1 to 4 are hidden
		/// PartType values with NoPart in unset slots, and Type defaults to Melee. It is stored
		/// only if some HiddenPart is given, so a Config with just Type and AnimSet changes the
		/// animation set but not the hidden parts. Type=Firing HiddenPart1=Shield gives {2, 5, 255,
		/// 255, 255}.
		/// </summary>
		void ReadConfigOverride(IXMLNode el) {
			byte[] conf = new byte[] { NoPart, NoPart, NoPart, NoPart, NoPart };	//defaults
			bool success = false;
			string animSetName = null;
            SoldierModel.Configuration cf = Configuration.Melee;
            foreach (XMLAttribute xa in el.Attributes)
            {
                switch (xa.name)
                {
                case "Type":
                    cf = (SoldierModel.Configuration)Enum.Parse(typeof(SoldierModel.Configuration), xa.value);
                    conf[0] = (byte)cf;
                    break;
                case "HiddenPart1":
                    SoldierModel.PartType hiddenPart1 = (PartType)Enum.Parse(typeof(SoldierModel.PartType), xa.value);
                    conf[1] = (byte)hiddenPart1;
                    success = true;
                    break;
                case "HiddenPart2":
                    SoldierModel.PartType hiddenPart2 = (PartType)Enum.Parse(typeof(SoldierModel.PartType), xa.value);
                    conf[2] = (byte)hiddenPart2;
                    success = true;
                    break;
                case "HiddenPart3":
                    SoldierModel.PartType hiddenPart3 = (PartType)Enum.Parse(typeof(SoldierModel.PartType), xa.value);
                    conf[3] = (byte)hiddenPart3;
                    success = true;
                    break;
                case "HiddenPart4":
                    SoldierModel.PartType hiddenPart4 = (PartType)Enum.Parse(typeof(SoldierModel.PartType), xa.value);
                    conf[4] = (byte)hiddenPart4;
                    success = true;
                    break;
                case "AnimSet":
                    animSetName = xa.value;
                    break;
                default:
                    XmlErrorHelper.UnexpectedAttribute(xa, "SoldierModel Config");
                    break;
                }
            }

			if (!string.IsNullOrEmpty(animSetName)) {
				AnimSet anim = AnimSet.GetSet(animSetName);
				if (anim == null) {
					XmlErrorHelper.UnknownReference(animSetName, "Anim Set", "Soldier Model " + ID);
				}
                else
                {
                    // Created on demand with every configuration pointing at the default set, so
                    // configurations without their own AnimSet keep the default.
                    if (perConfigAnimSets == null)
                    {
                        perConfigAnimSets = new AnimSet[(int)SoldierModel.Configuration.Num];
                        //assign the default to all
                        for (int i = 0; i < perConfigAnimSets.Length; i++)
                        {
                            perConfigAnimSets[i] = DefaultAnimSet;
                        }
                    }

                    perConfigAnimSets[(int)cf] = anim;
                    HasMultipleAnimSets = true;
                }
			}

			if (success) {
				// Overrides accumulate; CreateConfigurations uses the last one for each
				// configuration.
				configOverrides.Add(conf);
			}
		}
		
		/// <summary>
		/// Stores one default distance table, keyed by Quality (Fastest if absent) and placed in
		/// slot NumLODS - 1 (NumLODS is 1 if absent). For NumLODS=3 the table goes to slot 2; it
		/// always has MaxLODLevels (4) entries, unread ones staying 0. A repeat of the same quality
		/// and count replaces the earlier table.
		/// </summary>
		static void ReadDefaultLODDistances(IXMLNode el) {
			float[] LODDs = new float[MaxLODLevels];
			int numLods = 1;
			QualityManager.QualityLevel quality = QualityManager.QualityLevel.Fastest;
			foreach (XMLAttribute xa in el.Attributes) {
				switch (xa.name)
				{
				case "L0":
					LODDs[0] = int.Parse( xa.value );
					break;
				case "L1":
					LODDs[1] = int.Parse( xa.value );
					break;
				case "L2":
					LODDs[2] = int.Parse( xa.value );
					break;
				case "L3":
					LODDs[3] = int.Parse( xa.value );
					break;
				case "Quality":
					quality = (QualityManager.QualityLevel)Enum.Parse(typeof(QualityManager.QualityLevel), xa.value);
					break;
				case "NumLODS":
					numLods = int.Parse( xa.value );
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute( xa, "SoldierModel DefaultLODDistances" );
					break;
				}
			}
			Pair<QualityManager.QualityLevel, float[][]> setForQuality = defaultLODDistanceSets.Find(x => x.first == quality);
			if (setForQuality == null)
			{
				float[][] nalodd = new float[MaxLODLevels][];
				setForQuality = new Pair<QualityManager.QualityLevel, float[][]>( quality, nalodd );
				defaultLODDistanceSets.Add( setForQuality );
			}
			setForQuality.second[numLods-1] = LODDs;
			
			SetDefaultLODLevelForQuality();
		}
		#endregion
		#region Variants & copying
		
		/// <summary>
		/// Copies everything a variant inherits. Lists and arrays are duplicated so later changes
		/// to the variant leave the template alone, but PartSpec objects themselves are shared, and
		/// OverridePartSpecs only removes and adds entries. Prefab needs are registered again for
		/// the template's prefabs so the release counts include this variant.
		/// </summary>
		void CopyDataFromTemplate(SoldierModel template) {
			PartSpecs.AddRange(template.PartSpecs);
			PartPrefabNames.AddRange(template.PartPrefabNames);
			template.PartPrefabNames.ForEach(NeedPrefab);
			PartPrefabTextureIndices.AddRange(template.PartPrefabTextureIndices);
			DefaultMaterial = template.DefaultMaterial;
			Scale = template.Scale;
			if (template.LODDistances != null)
			{
				LODDistances = new float[template.LODDistances.Length];
				Array.Copy(template.LODDistances, LODDistances, template.LODDistances.Length);
			}
			NumLODLevels = template.NumLODLevels;
			AnimSetName = template.AnimSetName;
			HasMultipleAnimSets = template.HasMultipleAnimSets;
			RigName = template.RigName;
			Skeleton = template.Skeleton;
			DefaultConfig = template.DefaultConfig;
			TestUnitTemplateName = template.TestUnitTemplateName;
			TestReplacementActorIndex = template.TestReplacementActorIndex;
			if (template.actualConfigurations != null)
			{
				actualConfigurations = new Vector4[template.actualConfigurations.Length];
				System.Array.Copy(template.actualConfigurations, actualConfigurations, template.actualConfigurations.Length);
			}
			Array.Copy(template.hasPart, hasPart, hasPart.Length);
			for (int i=0;i<template.configOverrides.Count;i++) {
				int len = template.configOverrides[i].Length;
				byte[] bs = new byte[len];
				Array.Copy(template.configOverrides[i], bs, len);
				configOverrides.Add(bs);
			}
			animSet = null;	//to make sure we are using our own one
			if (template.perConfigAnimSets != null)
			{
				perConfigAnimSets = new AnimSet[template.perConfigAnimSets.Length];
				Array.Copy(template.perConfigAnimSets, perConfigAnimSets, template.perConfigAnimSets.Length);
			}
			UseSecondaryColor = template.UseSecondaryColor;
			if (template.lodDistanceSets != null)
			{
				lodDistanceSets = new List<Pair<QualityManager.QualityLevel, float[]>>();
				foreach (Pair<QualityManager.QualityLevel, float[]> lodDistSet in template.lodDistanceSets)
				{
					int len = lodDistSet.second.Length;
					float[] lodDists = new float[len];
					System.Array.Copy(lodDistSet.second, lodDists, len);
					Pair<QualityManager.QualityLevel, float[]> newLodDistSet = new Pair<QualityManager.QualityLevel, float[]>(lodDistSet.first, lodDists);
					lodDistanceSets.Add(newLodDistSet);
				}
			}
			isBaseModel = false;
		}
		
		/// <summary>
		/// Replaces every equipment-type part (see PartSpec.EquipmentToCopy) with the equipment
		/// template's, keeping the other parts from the base. Its Config overrides are appended
		/// after the base template's, so for a configuration both define, CreateConfigurations
		/// takes the equipment template's version unless the variant's own XML adds a later one.
		/// </summary>
		void CopyEquipmentFromTemplate(SoldierModel template) {
			PartSpecs.RemoveAll((x) => PartSpec.EquipmentToCopy(x.Type));
            foreach (PartSpec ps in template.PartSpecs)
            {
                if (PartSpec.EquipmentToCopy(ps.Type))
                {
                    PartSpecs.Add(ps);
                }
            }

			AnimSetName = template.AnimSetName;
			HasMultipleAnimSets = template.HasMultipleAnimSets;
			RigName = template.RigName;
			Skeleton = template.Skeleton;
			DefaultConfig = template.DefaultConfig;
			if (template.actualConfigurations != null)
			{
				actualConfigurations = new Vector4[template.actualConfigurations.Length];
				System.Array.Copy(template.actualConfigurations, actualConfigurations, template.actualConfigurations.Length);
			}
			Array.Copy(template.hasPart, hasPart, hasPart.Length);
			for (int i=0;i<template.configOverrides.Count;i++) {
				int len = template.configOverrides[i].Length;
				byte[] bs = new byte[len];
				Array.Copy(template.configOverrides[i], bs, len);
				configOverrides.Add(bs);
			}
			animSet = null;	//to make sure we are using our own one
            if (template.perConfigAnimSets != null)
			{
				perConfigAnimSets = new AnimSet[template.perConfigAnimSets.Length];
				Array.Copy(template.perConfigAnimSets, perConfigAnimSets, template.perConfigAnimSets.Length);
			}
		}
		#endregion
		#region Default LOD Levels
		/// <summary>
		/// Picks the default distance tables for the current quality: with none read
		/// DefaultLODDistances is left as it is, a single quality is used whatever the setting, and
		/// several are resolved by QualityManager.
		/// </summary>
		static void SetDefaultLODLevelForQuality() {
			if (defaultLODDistanceSets.Count == 0)
				return;
	
			if  (defaultLODDistanceSets.Count == 1) {
				DefaultLODDistances = defaultLODDistanceSets[0].second;
				return;
			}
			List<QualityManager.QualityLevel> levels = new List<QualityManager.QualityLevel>(defaultLODDistanceSets.Count);
			for (int i = 0; i < defaultLODDistanceSets.Count; i++) {
				levels.Add(defaultLODDistanceSets[i].first);
			}
			
			int idx = QualityManager.GetQualityIndexToUse(levels);
			DefaultLODDistances = defaultLODDistanceSets[idx].second;
		}

		/// <summary>
		/// Copies the first NumLODLevels values from the default table for that LOD count;
		/// NumLODLevels 3 uses DefaultLODDistances[2] and copies its entries 0 to 2. A
		/// DefaultLODDistances element with the matching NumLODS must therefore be read before such
		/// a model.
		/// </summary>
		void SetLODDistancesFromDefaults() {
			float[] sourceLODDistances =  DefaultLODDistances[NumLODLevels - 1];
			switch (NumLODLevels)
			{
			case 1:
				LODDistances[0] = sourceLODDistances[0];
				break;
			case 2:
				LODDistances[0] = sourceLODDistances[0];
				LODDistances[1] = sourceLODDistances[1];
				break;
			case 3:
				LODDistances[0] = sourceLODDistances[0];
				LODDistances[1] = sourceLODDistances[1];
				LODDistances[2] = sourceLODDistances[2];
				break;
			case 4:
				LODDistances[0] = sourceLODDistances[0];
				LODDistances[1] = sourceLODDistances[1];
				LODDistances[2] = sourceLODDistances[2];
				LODDistances[3] = sourceLODDistances[3];
				break;
			default:
				MyDebug.Error("Soldiers", "Unsupported number of lod levels " + NumLODLevels);
				break;
			}
		}
		#endregion
		#region Weights
		
		/// <summary>
		/// Packs the two strongest bone weights into uv2 and moves the part and texture indices into the colors array
		/// </summary>
		public void AddBoneWeightsInUV2(Mesh m) {
			int numVerts = m.vertexCount;
			Vector2[] uv2a = new Vector2[numVerts];
			BoneWeight[] weights = m.boneWeights;
			for (int i = 0; i < numVerts; i++) {
				int bone1 = weights[i].boneIndex0;
				float weight1 = weights[i].weight0;
				int bone2 = weights[i].boneIndex1;
				float weight2 = weights[i].weight1;
				// Keeps the two largest of the four weights: when weight2 beats the current first,
				// the old first drops to second only if it was larger than the second, and weight3
				// is then tested the same way.
				if (weights[i].weight2 > weight1)
				{
					if (weight1 > weight2) {
						weight2 = weight1;
						bone2 = bone1;
					}
					bone1 = weights[i].boneIndex2;
					weight1 = weights[i].weight2;
				}
				else if (weights[i].weight2 > weight2)
				{
					bone2 = weights[i].boneIndex2;
					weight2 = weights[i].weight2;
				}
				if (weights[i].weight3 > weight1)
				{
					if (weight1 > weight2) {
						weight2 = weight1;
						bone2 = bone1;
					}
					bone1 = weights[i].boneIndex3;
					weight1 = weights[i].weight3;
				}
				else if (weights[i].weight3 > weight2)
				{
					bone2 = weights[i].boneIndex3;
					weight2 = weights[i].weight3;
				}
				// The pair is renormalised to sum to 1, so the second weight follows from the
				// first.
				float wmag = weight1 + weight2;
				weight1 /= wmag;
				weight2 /= wmag;
				
				int bonei = bone1;
				// Bone index in the integer part, half the normalised first weight in the
				// fraction: bone 3 with weight 0.75 gives 3.375. Halving keeps the fraction below
				// 1 even when weight1 is 1, so flooring still reads back the bone.
				float bonef = (float)bonei + weight1 * 0.5f;
				int bonei2 = bone2;

				// The second bone index goes into y; the next loop adds the fractional variation
				// offset to it.
				uv2a[i] = new Vector4(bonef, bonei2);
			}
			
			//In uv2, map x and y are indices into the colors currently
			Vector2[] uv2 = m.uv2;
			Vector2[] newUv2 = new Vector2[numVerts];
			Color32[] newCols = new Color32[numVerts];
			for (int i=0;i<numVerts;i++) {
				Vector2 uvi = uv2[i];
				// The decoding matches PartSpec.GetShaderPartInfo: y is part type plus
				// PartType.Num times prefab index, x is NumTexVars plus VarWidth. With 16 part
				// types, y 37 splits into type 5 (Shield) and prefab 2, and x 3.25 into 3 texture
				// variations with offset 0.25.
				int colidx = Mathf.FloorToInt( uvi.y );
				int texidx = colidx % (int)PartType.Num;
				int whichpart = colidx / (int)PartType.Num;
				int texRef = PartPrefabTextureIndices[whichpart];

				int varref = Mathf.FloorToInt( uvi.x );
				float varOffset = uvi.x - varref;

				Vector2 newUv = uv2a[i];
				newUv.y = newUv.y + varOffset;
				newUv2[i] = newUv;
				
				// The colour channels carry the part type, the texture variation count and the
				// prefab's texture slot; alpha is 0.
				newCols[i] = new Color32( (byte) texidx, (byte) varref, (byte) texRef, 0 );
			}
			m.uv2 = newUv2;
			m.colors32 = newCols;
		}
		#endregion
		#region Mesh & Variation Creation
		/// <summary>
		/// Builds the variation objects once; a later call returns at once, only logging when the
		/// requested count differs. It instantiates the part prefabs, clones a skinning material
		/// from the first renderer whose first material uses the 'Soldier' shader, picks a shader,
		/// builds the meshes, destroys the temporary instances and releases this model's prefab
		/// needs.
		/// </summary>
		void CreateVariationMeshes(int numVariations) {
			if (variations != null) {
				if (variations[0].Length != numVariations) {
					MyDebug.Error("Units", "Requested " + numVariations + " " + ID + " model variations, but " + variations.Length + " already created");
					MyDebug.Error("Requested " + numVariations + " " + ID + " model variations, but " + variations.Length + " already created");
				}
				return;
			}
			
			GameObject[] prefabObjs = CreatePrefabsForParts();
			CoreSkeleton skeleton = Skeleton;
			
			SkinnedMeshRenderer[] smr = prefabObjs[0].GetComponentsInChildren<SkinnedMeshRenderer>();
            Shader origShader = Shader.Find("Soldier");
            Material[] mats = null;
			for (int i=0;i<smr.Length;i++) {
                mats = smr[i].sharedMaterials;
				if (mats.Length != 0 && mats[0].shader == origShader)
					break;
			}
            Material skinningMat = new Material(mats[0]);
			skinningMat.SetFloat( "_Scale", Scale );

            string skinShaderName = string.Empty;
            // A bump-mapped material turns on the secondary colour and gets Skinned32 MultiPart
            // for rigs of more than 20 bones, otherwise Hemi when it has _SkyColor and Bump
            // Specular if not; without a bump map a 16-bone rig gets Skinned16 and any other rig
            // Skinned20.
            if (skinningMat.HasProperty("_BumpMap"))
            {
                UseSecondaryColor = true;
                if (Skeleton.Bones.Length > 20)
                {
                    skinShaderName = "Soldiers/Soldier Skinned32 MultiPart";
                }
                else if  (skinningMat.HasProperty("_SkyColor")) {
                    skinShaderName = "Soldiers/Soldier Skinned20 Hemi";
                }
                else {
                    skinShaderName = "Soldiers/Soldier Skinned20 Bump Specular";
                }
            }
            else if (Skeleton.Bones.Length == 16)
            {
                skinShaderName = "Soldiers/Soldier Skinned16";
            }
            else
            {
                skinShaderName = "Soldiers/Soldier Skinned20";
            }
            Shader skinShader = Shader.Find(skinShaderName);
            if (skinShader == null)
            {
                MyDebug.Error("Resources", "Unable to find shader " + skinShaderName);
                // On a missing shader nothing is built and variations stays null.
                return;
            }
            skinningMat.shader = skinShader;
			DefaultMaterial = skinningMat;

			//create mesh from prefabbped meshes & skeleton
			Mesh[][] meshes = VariationMeshBuilder.MakeMeshSet(this, prefabObjs, numVariations, skeleton.BoneNames, false);
			Debugging.MyDebug.Info("Soldiers", ID + " Num Variations " + meshes.Length);
			// With one prefab the cloned material already holds its textures; with several, each
			// texture slot is filled from the parts that use it.
			if (prefabObjs.Length > 1) {
				CopyTexturesFromParts(prefabObjs, skinningMat);
			}
			
			// Each variation object draws its mesh through a plain MeshRenderer sharing
			// skinningMat; bone data moves into uv2 and colours and the mesh's boneWeights are
			// cleared. Objects start inactive and serve as sources for Instantiate.
			variations = new GameObject[NumLODLevels][];
			for (int j=0;j<NumLODLevels;j++) {
				variations[j] = new GameObject[meshes.Length];
				
				for (int k=0;k<meshes.Length;k++) {
					string name = ID + " Variation " + k + " LOD " + j;
					GameObject vo = new GameObject(name);
					MeshRenderer mr = vo.AddComponent<MeshRenderer>();
					mr.sharedMaterial = skinningMat;
					mr.castShadows = true;
					mr.receiveShadows = true;
					Mesh m = meshes[k][j];
					AddBoneWeightsInUV2(m);
					m.boneWeights = null;
					MeshFilter mf = vo.AddComponent<MeshFilter>();
					mf.sharedMesh = m;
					ObjectHelper.Deactivate(vo);
					variations[j][k] = vo;
				}
			}
			foreach (GameObject prefabObj in prefabObjs) {
				ObjectHelper.DestroyWithChildren(prefabObj);
			}
			
			// Runs after the prefab instances are made, since it may drop cached prefabs that no
			// other model still needs.
			ReleasePrefabResourceReferences();
		}
		
		/// <summary>
		/// Copies the textures from the individual parts into the skin shader
		/// </summary>
		///<param name="prefabs">prefabs the textures are coming from</param>
		///<param name="skinningMat">skinning mat</param>
		void CopyTexturesFromParts(GameObject[] prefabs, Material skinningMat) {			
			// Fills each texture slot once, from the first prefab in list order that uses it, with
			// prefabs[i] matching PartPrefabNames[i]. Slot 0 gets the base texture names, slots 1
			// to 3 the numbered ones, and slot 3 takes no player-colour mask.
			bool[] done = new bool[MAX_PART_TEXTURES];
			for (int i=0;i<PartPrefabNames.Count;i++) {
				int texIdx = PartPrefabTextureIndices[i];
				if (done[texIdx])
					continue;
				done[texIdx] = true;
				
				SkinnedMeshRenderer o = prefabs[i].GetComponentInChildren<SkinnedMeshRenderer>();
				Material mat = o.sharedMaterial;
				Texture tex = mat.GetTexture("_MainTex");
				Texture bmp = mat.GetTexture("_BumpMap");
                Texture pmm = mat.GetTexture("_PlayerColMask");
                float spec = mat.GetFloat("_Specular");
				if (texIdx == 0)
				{
					skinningMat.SetTexture("_MainTex", tex);
					skinningMat.SetTexture("_BumpMap", bmp);
                    skinningMat.SetTexture("_PlayerColMask", pmm);
                    skinningMat.SetFloat("_Specular", spec);
				}
				else if (texIdx == 1)
				{
					skinningMat.SetTexture("_Diffuse1", tex);
					skinningMat.SetTexture("_BumpMap1", bmp);
                    skinningMat.SetTexture("_PlayerColMask1", pmm);
                    skinningMat.SetFloat("_Specular1", spec);
				}
				else if (texIdx == 2)
				{
					skinningMat.SetTexture("_Diffuse2", tex);
					skinningMat.SetTexture("_BumpMap2", bmp);
                    skinningMat.SetTexture("_PlayerColMask2", pmm);
                    skinningMat.SetFloat("_Specular2", spec);
				}
				else
				{
					skinningMat.SetTexture("_Diffuse3", tex);
					skinningMat.SetTexture("_BumpMap3", bmp);
					skinningMat.SetFloat("_Specular3", spec);
				}
			}
		}
		
		/// <summary>
		/// Returns one instance per prefab name at the same index; a prefab that fails to load
		/// leaves a null entry, keeping indices aligned.
		/// </summary>
		GameObject[] CreatePrefabsForParts() {
            GameObject[] prefabObjs = new GameObject[PartPrefabNames.Count];
			
			for (int i=0;i<PartPrefabNames.Count;i++) {
                GameObject prefab = GetOrCreatePrefabResource(PartPrefabNames[i]);
				if (prefab != null) {
                    prefabObjs[i] = UnityEngine.Object.Instantiate(prefab) as GameObject;
                }
			}
			
			return prefabObjs;
		}
		
		/// <summary>
		/// Loaded prefabs are cached in the shared dictionary so models using the same prefab load
		/// it once; failed loads are not cached, so a later request tries again.
		/// </summary>
		GameObject GetOrCreatePrefabResource(string prefabName) {
			GameObject prefab = null;
			if  (!prefabResources.TryGetValue( prefabName, out prefab )) {
				prefab = Resources.Load(prefabName) as GameObject;
				if (prefab == null) {
					MyDebug.Error("Resources","Unable to load prefab " + prefabName);
					return null;
				}
				prefabResources.Add(prefabName, prefab);
			}
			return prefab;
		}
		
		/// <summary>
		/// Remove our reference to each prefab. If number of references is met, remove our
		/// own reference so that Resources can clean these up when needed
		/// </summary>
		void ReleasePrefabResourceReferences() {
			// Two models listing the same prefab raise its count to 2; the first to build its
			// variations leaves 1 and the prefab cached, the second brings it to 0 and the cache
			// entry is dropped.
			foreach (string s in PartPrefabNames) {
				int num = 0;
				if (numNeedingPrefab.TryGetValue(s, out num)) {
					num--;
					numNeedingPrefab[s] = num;
					MyDebug.Assert(num >= 0, "Models", "Negative number of prefab requirements");
					if  (num == 0) {
						GameObject go = null;
						if (prefabResources.TryGetValue(s, out go)) {
							prefabResources.Remove(s);
						}
					}
				}
			}
		}
		#endregion
		#region Prepare Configurations
		/// <summary>
		/// For each configuration builds a Vector4 of up to four PartType indices to hide, from an
		/// override or else from the default list limited to parts this model has, taken in
		/// PartType order and padded with NoPart. A model with only Shield, MissileWeapon and
		/// MeleeWeapon parts hides Shield (5) and MeleeWeapon (7) in Firing, giving (5, 7, 255,
		/// 255). Models with a missile weapon default to Firing, others to Melee.
		/// </summary>
		void CreateConfigurations() {
			const int numConfigs = (int) SoldierModel.Configuration.Num;
			actualConfigurations = new Vector4[numConfigs];
			
			for (int i = 0; i < numConfigs; i++) {
				// An explicit Config override replaces the default hidden parts for that
				// configuration. The last one wins: a variant reads its own overrides after those it
				// copies from its templates, so its own are taken.
				byte[] oConf = configOverrides.FindLast(x => x[0] == i);
				if (oConf != null) {
					Vector4 v = new Vector4(oConf[1], oConf[2], oConf[3], oConf[4]);
					actualConfigurations[i] = v;
					continue;
				}
				
				int[] c = new int[] { NoPart, NoPart, NoPart, NoPart };	//default
				int cont = 0;
				
				for (int j = 0; j < (int)SoldierModel.PartType.Num; j++)
				{
					//skip ones we dont have
					if  (!hasPart[j])
						continue;

					//find in list
					if (defaultHiddenParts[i].Exists(x => (int)x == j)) {
						c[cont++] = j;
						// The vector has room for four parts; further matches are dropped.
						if (cont >= 4)
							break;
					}
				}
				actualConfigurations[i] = new Vector4(c[0], c[1], c[2], c[3]);
			}
			if (hasPart[(int) SoldierModel.PartType.MissileWeapon])
				DefaultConfig = SoldierModel.Configuration.Firing;
			else
				DefaultConfig = SoldierModel.Configuration.Melee;
		}
		
		/// <summary>
		/// One list per Configuration naming the parts hidden by default; each of the eight
		/// configurations below Num gets one, which CreateConfigurations indexes directly.
		/// </summary>
		static void CreateDefaultConfigs() {
			defaultHiddenParts = new List<PartType>[(int) Configuration.Num];

			//Melee config hides missile weapon
			defaultHiddenParts[(int) Configuration.Melee] = new List<PartType>() { PartType.MissileWeapon, PartType.CloseMeleeWeapon,PartType.Tool, PartType.Ammo, PartType.SlungMeleeWeapon, PartType.SlungShield };
			defaultHiddenParts[(int) Configuration.CloseMelee] = new List<PartType>() { PartType.MissileWeapon, PartType.MeleeWeapon, PartType.Tool, PartType.Ammo, PartType.SlungShield };
			defaultHiddenParts[(int) Configuration.EmptyHanded] = new List<PartType>() { PartType.MissileWeapon, PartType.CloseMeleeWeapon, PartType.MeleeWeapon, PartType.Tool, PartType.Ammo, PartType.Shield };
			defaultHiddenParts[(int) Configuration.Climbing] = new List<PartType>() { PartType.MissileWeapon, PartType.MeleeWeapon, PartType.Tool, PartType.Ammo, PartType.SlungShield };
			defaultHiddenParts[(int) Configuration.Working] = new List<PartType>() { PartType.MissileWeapon, PartType.CloseMeleeWeapon, PartType.MeleeWeapon, PartType.Ammo, PartType.Shield };
			defaultHiddenParts[(int) Configuration.Firing] = new List<PartType>() { PartType.MeleeWeapon, PartType.CloseMeleeWeapon, PartType.Tool, PartType.Ammo, PartType.SlungMissileWeapon, PartType.Shield };
			defaultHiddenParts[(int) Configuration.Reloading] = new List<PartType>() { PartType.CloseMeleeWeapon, PartType.MeleeWeapon, PartType.Ammo, PartType.Shield, PartType.SlungMissileWeapon };
			defaultHiddenParts[(int) Configuration.LoadingAmmo] = new List<PartType>() { PartType.MissileWeapon, PartType.CloseMeleeWeapon, PartType.MeleeWeapon, PartType.Tool, PartType.Shield };
		}

		#endregion
		#region Calculation
		/// <summary>
		/// For each missile-armed unit type, each element with a projectile has its actor's model
		/// posed in the Attack_Ready animation, or Attack when that is null, and the projectile's
		/// attach bone position stored as the model's FiringPoint. A model shared by several
		/// elements keeps the point from the last one processed.
		/// </summary>
		static void CalculateFiringPositionsForAllEngines() {
			List<String> seenIDs = new List<String>();
			foreach (KeyValuePair<string, CoreTypes.UnitType> utp in UnitType.Types) {
				CoreTypes.UnitType ut = utp.Value;
				if (!ut.HasMissiles)
					continue;

				foreach (CoreTypes.UnitType.Element el in ut.Elements) {
					if (el.Projectile == null)
						continue;
					
					CoreTypes.UnitType.Actor a = el.Soldier;
					// Elements without a soldier actor use their machine.
					if (a == null)
						a = el.Machine;

                    if (seenIDs.Contains(a.Model.ID))
                        continue;

					SoldierModel m = FindFromIDExact(a.Model.ID);
					CoreAnimation ca = m.DefaultAnimSet.Animations[(int)AnimSet.PrimaryAnim.Attack_Ready];
					if (ca == null)
						ca = m.DefaultAnimSet.Animations[(int)AnimSet.PrimaryAnim.Attack];	//artillery

					//make a skeleton and get the pos of el.Projectile.AttachBone
					string attachPoint = el.Projectile.AttachBoneName;
					Vector3 pos = GetFiringPositionFromAnim(m, ca, attachPoint);
					m.FiringPoint = pos;
				}
			}
		}

		/// <summary>
		/// Poses the rig at the time GetTriggerTime(1) reports when the animation has trigger
		/// times, otherwise at its end, and returns the attach bone's model-space translation.
		/// </summary>
		static Vector3 GetFiringPositionFromAnim( SoldierModel firingModel, CoreAnimation fireAnim, string attachBoneName ) {
			Skeleton skel = new Skeleton(firingModel.Skeleton, null);
			skel.SetSoleAnimation( fireAnim, Animation.Skeleton.AnimMode.Once );
			float lineT = fireAnim.NumTriggerTimes >= 1 ? fireAnim.GetTriggerTime(1) : fireAnim.Duration;
			skel.SetTime(lineT);
			skel.UpdateAndApplyAnimations(0);
			skel.SetAllModelSpaceTransforms();
			
			int attachI = System.Array.IndexOf(skel.CoreSkeleton.BoneNames, attachBoneName);
			if  (attachI == -1) 
				MyDebug.Error("Soldiers","Unknown attachment bone for projectile in " + firingModel.ID + " " + attachBoneName);
			Vector3 pos = skel.ModelSpaceBoneTranslations[attachI];
			return pos;
		}
		#endregion
		#region Spec

		/// <summary>
		/// Ties mesh names from part prefabs to a PartType and to the texture-variation data passed
		/// to the shader.
		/// </summary>
		public class PartSpec {
			/// <summary>
			/// A body part with an empty mesh name and a single texture variation.
			/// </summary>
			public PartSpec() {
				Type = PartType.Body;
				MeshName = string.Empty;
				NumTexVars = 1;
			}
			
			/// <summary>
			/// A MeshName ending in '*' becomes a prefix match: 'Sword*' stores 'Sword' and matches
			/// 'Sword_long'. Without a MeshName attribute the field stays null, unlike the empty
			/// string set by the parameterless constructor.
			/// </summary>
			public PartSpec (IXMLNode xr) {
				foreach (XMLAttribute xa in xr.Attributes) {
					switch( xa.name) {
					case "Type":
						Type = (PartType)Enum.Parse(typeof(PartType), xa.value);
						break;
					case "MeshName":
						if (xa.value.EndsWith("*")) {
							WildCard = true;
							MeshName = xa.value.Substring(0, xa.value.Length - 1);
						}
						else {
							MeshName = xa.value;
						}
						break;
					case "NumTexVars":
						NumTexVars = int.Parse(xa.value);
						break;
					case "VarWidth":
						VarWidth = XmlHelper.ParseFloat(xa.value);
						break;
					case "VarOffset":
						XmlErrorHelper.DataError(xr, "VarOffset no longer supported");
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(xa, "SoldierModel Part");
						break;
					}
				}
			}
			
			/// <summary>
			/// x holds the texture variation count plus VarWidth, y the part type offset by
			/// PartType.Num per prefab. Shield (5) in prefab 2 with 3 variations and width 0.25
			/// gives (3.25, 37), which AddBoneWeightsInUV2 splits back apart; VarWidth must stay
			/// below 1 for that split to recover both values.
			/// </summary>
			public Vector2 GetShaderPartInfo(int prefabPartIndex) {
				float v1 = NumTexVars + VarWidth;
				float v2 = (int)Type + (int)PartType.Num * prefabPartIndex;
				return new Vector2(v1, v2);
			}

			/// <summary>
			/// These types are replaced wholesale from an EquippedAs template; Head, Helmet, Body,
			/// Arms, Legs and MissileWeapon stay with the base.
			/// </summary>
			public static bool EquipmentToCopy(SoldierModel.PartType pt) {
                return pt == PartType.Ammo ||
                        pt == PartType.CloseMeleeWeapon ||
                        pt == PartType.Equipment1 ||
                        pt == PartType.Equipment2 ||
                        pt == PartType.MeleeWeapon ||
                        pt == PartType.Shield ||
                        pt == PartType.SlungMeleeWeapon ||
                        pt == PartType.SlungMissileWeapon ||
                        pt == PartType.SlungShield ||
                        pt == PartType.Tool;
			}
			
			public PartType Type;
			public string MeshName;
			public bool WildCard;
			public int NumTexVars;
			public float VarWidth;
		}
		#endregion
		#region Properties

		public string ID { get; private set; }
		/// <summary>
		/// Readonly, so the list object itself is never swapped; variants fill their own list from
		/// the template's entries.
		/// </summary>
		public readonly List<PartSpec> PartSpecs = new List<PartSpec>();
		/// <summary>
		/// Index-aligned with PartPrefabTextureIndices: entry i is a prefab name and entry i there
		/// is its texture slot, 0 to 3.
		/// </summary>
		public List<string> PartPrefabNames = new List<string>();
		public List<int> PartPrefabTextureIndices = new List<int>();
		/// <summary>
		/// Distances for each LOD level under the current quality, set by SetLODDistances.
		/// </summary>
		public float[] LODDistances { get; private set; }
		public int NumLODLevels { get; private set; }
		public string AnimSetName { get; private set; }
		/// <summary>
		/// Resolved from AnimSetName on first read and cached; copying from a template clears the
		/// cache so a variant resolves its own name.
		/// </summary>
		public AnimSet DefaultAnimSet {
			get {
				if (animSet == null) {
					animSet = AnimSet.GetSet(AnimSetName);
				}
				return animSet;
			}
		}
		
		public CoreAnimation[] AnimationsForSprites {
			get {
				return DefaultAnimSet.SpriteAnimations;
			}
		}
		
		
		public string RigName { get; private set; }
		public CoreSkeleton Skeleton { get; private set; }
		public Configuration DefaultConfig { get; private set; }
		/// <summary>
		/// Registry count when this model was constructed.
		/// </summary>
		public readonly int Index;
		/// <summary>
		/// Set to the cloned skinning material by CreateVariationMeshes or copied from a template;
		/// each object made by CreateObjectsFromVariations gets a copy of it.
		/// </summary>
		public Material DefaultMaterial;
		public float Scale = 1;
		
		/// <summary>
		/// Model-space position of the projectile attach bone, set by CalculateModelData.
		/// </summary>
		public UnityEngine.Vector3 FiringPoint { get; private set; }
		
		public string TestUnitTemplateName {get; private set;}
		public int TestReplacementActorIndex { get; private set; }
		
		public bool HasMultipleAnimSets = false;
		
		#endregion
		
		#region Static Fields
		
		/// <summary>
		/// Every loaded model keyed by its ID; the first model registered under an ID is kept.
		/// </summary>
		public static readonly Dictionary<string, SoldierModel> Models = new Dictionary<string, SoldierModel>();
		#endregion
		#region Instance Fields
		
		/// <summary>
		/// Indexed [lod][variation]; null until CreateVariationMeshes completes.
		/// </summary>
		GameObject[][] variations;
		/// <summary>
		/// Hidden-part vector per Configuration, as sent to the _HiddenParts shader property.
		/// </summary>
		Vector4[] actualConfigurations;
		
		AnimSet animSet;
		/// <summary>
		/// Per-Configuration anim sets, null unless some Config element named an AnimSet.
		/// </summary>
		AnimSet[] perConfigAnimSets;
		bool UseSecondaryColor = false;
		/// <summary>
		/// Which PartType values this model has, indexed by PartType; limits the default hidden
		/// parts in CreateConfigurations.
		/// </summary>
		bool[] hasPart = new bool[(int) PartType.Num];
		/// <summary>
		/// Five-byte entries from Config elements: the configuration, then four hidden PartType
		/// values or NoPart.
		/// </summary>
		List<byte[]> configOverrides = new List<byte[]>();
		#endregion
		
		#region Constants
		const int MAX_PART_TEXTURES = 4;
		/// <summary>
		/// Marks an empty slot in a hidden-part vector or override, and fits in a byte.
		/// </summary>
		const int NoPart = 255;
		const int MaxLODLevels = 4;
		#endregion
		
		#region Static Data
		static List<PartType>[] defaultHiddenParts;
		/// <summary>
		/// Indexed by LOD count minus one: slot n-1 holds the default distances for models with n
		/// LOD levels under the current quality.
		/// </summary>
		static float[][] DefaultLODDistances = new float[MaxLODLevels][];
		
		static Dictionary<string, GameObject> prefabResources = new Dictionary<string, GameObject>();
		/// <summary>
		/// Per prefab, how many models still need it before its cache entry in prefabResources can
		/// be dropped.
		/// </summary>
		static Dictionary<string, int> numNeedingPrefab = new Dictionary<string, int>();
		/// <summary>
		/// Default distance tables per quality, each an array of MaxLODLevels tables indexed by LOD
		/// count minus one.
		/// </summary>
		static List<Pair<QualityManager.QualityLevel, float[][]>> defaultLODDistanceSets = new List<Pair<QualityManager.QualityLevel,float[][]>>();
		#endregion
		#region Instance Data
		
		/// <summary>
		/// Per-quality distance sets from this model's LODDistances elements, null when it has
		/// none.
		/// </summary>
		List<Pair<QualityManager.QualityLevel, float[]>> lodDistanceSets;
		#endregion
		#region TEMP
		
		bool isBaseModel;
		#endregion
		#region Enums

		/// <summary>
		/// Values index hasPart and defaultHiddenParts and are packed into shader data, so Num (16)
		/// is also the stride used to pack prefab indices.
		/// </summary>
		public enum PartType {
			Head = 0,
			Helmet,
			Body,
			Arms,
			Legs,
			Shield,
			MissileWeapon,
			MeleeWeapon,
			CloseMeleeWeapon,
			Tool,
			Ammo,
			SlungShield,
			SlungMissileWeapon,
			SlungMeleeWeapon,
			Equipment1,
			Equipment2,
			
			Num
		}
		
		/// <summary>
		/// Values index actualConfigurations, perConfigAnimSets and defaultHiddenParts and are
		/// stored as byte 0 of each Config override.
		/// </summary>
		public enum Configuration
		{
			Melee = 0,
			CloseMelee,
			Firing,
			Reloading,
			EmptyHanded,
			Climbing,
			Working,
			LoadingAmmo,
			Num
		}
		#endregion
	}
}
