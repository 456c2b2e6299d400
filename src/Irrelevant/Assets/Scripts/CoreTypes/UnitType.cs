/*
 * Loads unit type definitions from XML resources into a static registry, keyed by ID in Types and
 * by creation order in ListOfTypes, and derives further types from them. Each UnitType owns a list
 * of Elements, and each Element owns Actors whose models and anim sets supply sizes, LOD ranges,
 * move speeds and bone positions. Unit nodes are parsed directly. ArmorVariant and EraVariant
 * nodes copy an already loaded base type and then apply changes, so a base must be read before its
 * variants. Once every resource is read, OnAllDataLoaded resolves movement and dismounted
 * substitutes by name, and OnQualityLevelChanged recomputes LOD ranges when quality changes.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.CombatRules;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.MoraleRules;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.MovementRules;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreTypes {
	/// <summary>
	/// Instances are built only by the private constructors, reached through ReadTopLevelElement
	/// and the test and ambient factories. Each path adds the new type to both registries, with
	/// Index equal to the registry size at creation.
	/// </summary>
	public class UnitType : SerializeByID {
		// Main data
		public static readonly Dictionary<string, UnitType> Types = new Dictionary<string, UnitType>();
		/// <summary>
		/// Kept parallel to Types: every registration adds to both, so ListOfTypes[ut.Index] is ut.
		/// A variant whose base cannot be found is not added, and its index number is used by the
		/// next type instead.
		/// </summary>
		private static readonly List<UnitType> ListOfTypes = new List<UnitType>();
		/// <summary>
		/// Position of this type in ListOfTypes, fixed at construction from Types.Count;
		/// GetFromIndex depends on it.
		/// </summary>
		public readonly int Index;

		public string ScreenName { get; private set; }
		public string Description { get; private set; }
		public UnitCategory Category { get; private set; }

		// Appearance
		public string MainBannerName { get; set; }
		public string MiniBannerName { get; set; }
		public string MainBannerAttachmentBoneName { get; set; }
		public string SmallBannerAttachmentBoneName { get; set; }
		/// <summary>
		/// Resolved in SetGeneratedData from MainBannerAttachmentBoneName against the skeleton of
		/// the first actor of the first element. It is -1 when no bone name is given.
		/// </summary>
		public int MainBannerAttachmentBoneIdx;
		/// <summary>
		/// Indices of every bone in that skeleton whose name starts with
		/// SmallBannerAttachmentBoneName, in skeleton order. It stays null when no such name is
		/// given.
		/// </summary>
		public int[] SmallBannerAttachmentBoneIndices;

		// Card Representation
		public string CardName { get; private set; }
		public string SmallCardName { get; private set; }
		public UnitCardClass CardClass { get; private set; }
		public int CardArmor { get; private set; }

		// Requirements for recruitment
		public Requirements StaticRequirements { get; private set; }
		public Requirements Requirements { get; private set; }

		public SettlementRules.RecruitmentPool RecruitmentPool;
		/// <summary>
		/// After XML loading, the constructor scales this and UpkeepCost by 1.4 and rounds to a
		/// multiple of 5. Variants copy the already scaled value and are not scaled again.
		/// </summary>
		public int RecruitmentCost;
		public int UpkeepCost;
		public int PopulationCost;
		/// <summary>
		/// The defaults give an open range from 0 upwards. The Era attribute sets both ends to one
		/// value.
		/// </summary>
		public int MinEra = 0;
		public int MaxEra = int.MaxValue;
		public string UnitSetName;
		public string Tags;

		/// <summary>
		/// Sum of Element.Number over all elements, filled by SetGeneratedData.
		/// </summary>
		public int NumElements;

		// Formation
		public int MaxUnitsInStack { get; private set; }
		public int PreferredDepth { get; private set; }
		public float SpacingX { get; private set; }
		public float SpacingY { get; private set; }
		/// <summary>
		/// PaddingSide and PaddingRear start at -1 while reading. If the XML leaves them unset,
		/// ReadData derives them from the spacing values.
		/// </summary>
		public float PaddingSide { get; private set; }
		public float PaddingRear { get; private set; }
		public FormingStyle Forming { get; private set; }
		/// <summary>
		/// Derived in ReadData from the movement class's move points, not read from XML.
		/// </summary>
		public int PreferredFormationRow { get; private set; }

		public FormationStyle Formation { get; private set; }
		public MultiBlockTemplate FormationTemplate { get; private set; }

		// Movement characteristics
		public bool IsNaval { get; private set; }
		public MovementClass MoveClass { get; private set; }

		// Morale Characteristics
		public MoraleClass MoraleClass { get; private set; }

		// Special abilities
		public CapabilityList Capabilities { get; private set; }

		// Flags
		public bool NonCombat { get; private set; }
		public bool IsMilitia { get; private set; }
		/// <summary>
		/// True once FindSubstituteTypes has linked a movement substitute, so it is false for every
		/// type until OnAllDataLoaded runs.
		/// </summary>
		public bool IsStaticInBattle => (MovementUnitType != null);
		public bool HasMissiles { get; private set; }
		public bool HasLongOrVeryLongWeapons { get; private set; }
		public Element FirstShootingElement { get; private set; }

		// Mounted and vehicle-borne shooters may shoot while moving
		public bool CanMoveAndShoot { get; private set; }

		// Avoidance
		public bool CanShootBackwards { get; private set; }
		public bool CanEvade { get; private set; }
		/// <summary>
		/// Set by SetGeneratedData from Category: 2 for cavalry and chariots, int.MaxValue for
		/// naval, 1 otherwise.
		/// </summary>
		public int CargoSize;
		public int MaxEmbarkedUnitSize;
		public int MaxEmbarkedUnits;

		// Substitutions
		public UnitType MovementUnitType;
		/// <summary>
		/// Both substitutes are set only by FindSubstituteTypes. It checks element count, and for
		/// movement also move class, before linking. CopyBaseData copies the links from the base.
		/// </summary>
		public UnitType DismountedUnitType;

		public bool Test = false;
		private string translationTag;
		/// <summary>
		/// Names read from XML and held until FindSubstituteTypes can look them up once every type
		/// is registered.
		/// </summary>
		private string movenemtUnitTypeName;
		private string dismountedUnitTypeName;

		/// <summary>
		/// One element of a unit, built from an XML Element node or copied from another unit's
		/// element. It groups the actors that render together, caches per-role shortcuts to them,
		/// and carries its own combat classes and projectile data.
		/// </summary>
		public class Element {
			public readonly int
				Index;

			/// <summary>
			/// Defaults to 1. SetGeneratedData sums these across elements into NumElements, e.g.
			/// elements with Number 1 and 15 give 16.
			/// </summary>
			public readonly int
				Number = 1;

			public readonly UnitType
				UnitType;

			public readonly List<Actor>
				Actors = new List<Actor>();

			public readonly ElementRole
				Role;

			public readonly ElementType
				Type;


			/// <summary>
			/// Per-LOD distance, holding the largest value any actor's model gives for that level.
			/// Setting it to null makes SetLODDistances rebuild it from zero.
			/// </summary>
			public float[]
				LODDistances;

			public WeaponClass
				WeaponClass;

			public CombatSkillClass
				CombatSkillClass;

			public ArmorClass
				ArmorClass;

			public ShieldClass
				ShieldClass;

			public ProjectileInfo
				Projectile;

			/// <summary>
			/// True only when a projectile is present and the element Type is Cavalry or Vehicle.
			/// UnitType.CanMoveAndShoot is true if any element has it.
			/// </summary>
			public bool CanMoveAndShoot;

			public string DestructionSound;

			public Actor
				Soldier, // All elements must have one of these
				Mount, // Only Mounted troops other than chariots
				Machine, // Artillery only
				Vehicle, // Chariot or Elephant
				Driver; // Chariot, Elephant or Artillery

			/// <summary>
			/// Filled by StoreActorsForRoles and not null afterwards: each is an empty array when
			/// no actor qualifies.
			/// </summary>
			public Actor[]
				DraughtAnimals, // In the case of artillery
				AllCrew,
				FightingCrew; // Mounted archers on chariots or elephants

			public List<EffectAttachment>
				DamageAttachments; //effects at special projectile attachment points

			public List<EffectAttachment>
				MovementEffectAttachments; // movement effects at special movement attachment points

			private List<string>
				HiddenShootingPositionBoneNames;

			/// <summary>
			/// Built by SetBoneIndices from HiddenShootingPositionBoneNames. Names not found in the
			/// first actor's skeleton are reported and skipped, so this can be shorter than the
			/// name list.
			/// </summary>
			public List<int>
				HiddenShootingPositionBoneIndices;

			/// <summary>
			/// Five speeds indexed as walk, jog, run, charge and shielded walk, matching GetSpeed.
			/// </summary>
			private float[]
				moveSpeeds;

			/// <summary>
			/// Reads attributes first, then child nodes, then runs the derived steps in a fixed
			/// order. LOD distances and role lookup need Actors filled, and SetEffectOffests needs
			/// the bone indices that SetBoneIndices sets just before it.
			/// </summary>
			public Element(IXMLNode node, UnitType unitType, int index) {
				Index = index;
				UnitType = unitType;

				foreach (XMLAttribute a in node.Attributes) {
					switch (a.name) {
						case "Number":
							Number = int.Parse(a.value);
							break;
						case "Role":
							Role = (ElementRole) Enum.Parse(typeof(ElementRole), a.value);
							break;
						case "Type":
							Type = (ElementType) Enum.Parse(typeof(ElementType), a.value);
							break;
						case "DestructionSound":
							DestructionSound = a.value;
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(a, "UnitType Element " + unitType.ID);
							break;
					}
				}

				// Child nodes add actors, combat classes, projectile, size and effect attachments.
				// The element must end up with at least one Actor, because the following steps
				// index Actors[0].
				XmlHelper.ReadXmlElements(node, ReadElements);
				SetLODDistances();

				// Runs after CollisionSize has been read, so only dimensions still at zero get the
				// per-type defaults.
				GuessSize();
				StoreActorsForRoles();
				InitMoveSpeeds();
				SetBoneIndices();
				SetEffectOffests();

				CanMoveAndShoot = (Projectile != null && (Type == ElementType.Cavalry || Type == ElementType.Vehicle));
			}

			// Construct From Template
			public Element(Element template, UnitType unitType, int index) {
				// Copies everything except LODDistances and the per-role actor shortcuts, which
				// are rebuilt below. Sizes are copied, so GuessSize is not needed. Effect offsets
				// and bone indices come along inside the copied attachment objects and index
				// lists.
				Index = index;
				UnitType = unitType;
				Number = template.Number;
				Role = template.Role;
				Type = template.Type;
				Width = template.Width;
				Depth = template.Depth;
				Height = template.Height;

				WeaponClass = template.WeaponClass;
				CombatSkillClass = template.CombatSkillClass;
				ArmorClass = template.ArmorClass;
				ShieldClass = template.ShieldClass;
				Projectile = template.Projectile;
				CanMoveAndShoot = template.CanMoveAndShoot;
				DestructionSound = template.DestructionSound;

				// New lists keep changes to this element's lists from altering the template's, but
				// the EffectAttachment objects inside are the same instances as the template's.
				if (template.DamageAttachments != null) {
					DamageAttachments = new List<EffectAttachment>(template.DamageAttachments);
				}

				if (template.MovementEffectAttachments != null) {
					MovementEffectAttachments = new List<EffectAttachment>(template.MovementEffectAttachments);
				}

				if (template.HiddenShootingPositionBoneNames != null) {
					HiddenShootingPositionBoneNames = new List<string>(template.HiddenShootingPositionBoneNames);
				}

				if (template.HiddenShootingPositionBoneIndices != null) {
					HiddenShootingPositionBoneIndices = new List<int>(template.HiddenShootingPositionBoneIndices);
				}

				// Actors are re-created in order, with the first copied actor passed as root for
				// the rest, the same way ReadElements builds them from XML.
				for (int i = 0; i < template.Actors.Count; ++i) {
					Actor rootActor = (Actors.Count == 0) ? null : Actors[0];
					Actor a = new Actor(template.Actors[i], Actors.Count, rootActor);
					Actors.Add(a);
				}

				// LODDistances is still null here, so SetLODDistances starts from a fresh array.
				SetLODDistances();
				StoreActorsForRoles();
				InitMoveSpeeds();
			}

			public float Width { get; private set; }
			public float Depth { get; private set; }
			public float Height { get; private set; }

			/// <summary>
			/// For each LOD level, takes the largest distance among all actors' models; e.g. actors
			/// with distances {10, 30} and {15, 25} give {15, 30}. Because it only raises entries,
			/// callers set LODDistances to null first when a model changes. A model with a
			/// different LOD count trips the assertion, and only the shared levels are compared.
			/// </summary>
			public void SetLODDistances() {
				int numLods = Actors[0].Model.LODDistances.Length;

				// The array length comes from the first actor's model.
				if (LODDistances == null) {
					LODDistances = new float[numLods];
				}

				foreach (Actor a in Actors) {
					float[] models = a.Model.LODDistances;

					MyDebug.Assert(models.Length == numLods, "Soldiers", "Actors have different numbers of lods " + Actors[0].Model.ID + " " + a.Model.ID);

					for (int i = 0; i < numLods && i < models.Length; ++i) {
						if (models[i] > LODDistances[i]) {
							LODDistances[i] = models[i];
						}
					}
				}
			}

			/// <summary>
			/// Returns 0 for any action other than the five movement actions. It also returns 0 for
			/// an action whose animation had no root translation when InitMoveSpeeds ran.
			/// </summary>
			public float GetSpeed(AnimSet.AnimAction ac) {
				switch (ac) {
					case AnimSet.AnimAction.Walk:
						return moveSpeeds[0];
					case AnimSet.AnimAction.Jog:
						return moveSpeeds[1];
					case AnimSet.AnimAction.Run:
						return moveSpeeds[2];
					case AnimSet.AnimAction.Charge:
						return moveSpeeds[3];
					case AnimSet.AnimAction.WalkShielded:
						return moveSpeeds[4];
				}
				return 0.0f;
			} // GetSpeed

			/// <summary>
			/// Swaps the model of one actor and rebuilds LOD distances from scratch. An index past
			/// the end is reported and nothing changes. Role shortcuts, move speeds and bone
			/// indices are not recomputed here.
			/// </summary>
			internal void ChangeActorModel(int actorIndex, SoldierModel sm, string newAnimSetName) {
				if (actorIndex >= Actors.Count) {
					MyDebug.Error("Units", "Replacement actor index out of range " + UnitType.ID);
					return;
				}
				Actors[actorIndex].ReplaceModel(sm, newAnimSetName);
				LODDistances = null;
				SetLODDistances();
			}

			/// <summary>
			/// Callback for XmlHelper.ReadXmlElements; returns true for each child name it handles
			/// and false otherwise. Repeated DamageEffect, MovementEffect and
			/// HiddenShootingPosition nodes accumulate, while a later Projectile or CollisionSize
			/// replaces the earlier values.
			/// </summary>
			private bool ReadElements(IXMLNode node) {
				bool found = false;
				switch (node.value) {
					case "Actor":
						// The first actor read has no root. Every later actor gets the first one
						// as root, and its constructor uses it to resolve the target bone.
						Actor rootActor = (Actors.Count == 0) ? null : Actors[0];
						Actor a = new Actor(node, Actors.Count, rootActor);
						Actors.Add(a);
						found = true;
						break;
					case "Combat":
						ReadCombat(node);
						found = true;
						break;
					case "Projectile":
						ProjectileInfo pi = new ProjectileInfo(node);
						Projectile = pi;
						found = true;
						break;
					case "CollisionSize":
						ReadSize(node);
						found = true;
						break;
					case "DamageEffect":
						EffectAttachment ea = new EffectAttachment(node);
						if (DamageAttachments == null) {
							DamageAttachments = new List<EffectAttachment>();
						}
						DamageAttachments.Add(ea);
						found = true;
						break;
					case "MovementEffect":
						EffectAttachment me = new EffectAttachment(node);
						if (MovementEffectAttachments == null) {
							MovementEffectAttachments = new List<EffectAttachment>();
						}
						MovementEffectAttachments.Add(me);
						found = true;
						break;
					case "HiddenShootingPosition":
						string boneName = XmlHelper.GetAttributeValue(node, "BoneName");
						if (HiddenShootingPositionBoneNames == null) {
							HiddenShootingPositionBoneNames = new List<string>();
						}
						HiddenShootingPositionBoneNames.Add(boneName);
						found = true;
						break;
				}
				return found;
			}

			private void ReadSize(IXMLNode node) {
				foreach (XMLAttribute a in node.Attributes) {
					switch (a.name) {
						case "Length":
							Depth = XmlHelper.ParseFloat(a.value);
							break;
						case "Width":
							Width = XmlHelper.ParseFloat(a.value);
							break;
						case "Height":
							Height = XmlHelper.ParseFloat(a.value);
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(a, "UnitType/Element/Size " + UnitType.ID);
							break;
					}
				}
			}

			/// <summary>
			/// Shield defaults to the class named None when omitted. Weapon, Skill and Armor are
			/// required: if any is missing, an error is logged and none of the four classes is set,
			/// and CheckValidity reports that again later.
			/// </summary>
			private void ReadCombat(IXMLNode node) {
				string weaponClass = null;
				string skillClass = null;
				string armourClass = null;
				string shieldClass = "None";

				foreach (XMLAttribute a in node.Attributes) {
					switch (a.name) {
						case "Weapon":
							weaponClass = a.value;
							break;
						case "Skill":
							skillClass = a.value;
							break;
						case "Armor":
							armourClass = a.value;
							break;
						case "Shield":
							shieldClass = a.value;
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(a, "UnitType Element " + UnitType.ID);
							break;
					}
				}

				if (weaponClass == null || skillClass == null || armourClass == null) {
					MyDebug.Error("XML", "Element combat data incomplete " + UnitType.ID);
					return;
				}
				WeaponClass = CombatRules.GetWeaponClass(weaponClass);
				if (WeaponClass == null) {
					XmlErrorHelper.UnknownReference(weaponClass, "Weapon Class", UnitType.ID);
				}

				CombatSkillClass = CombatRules.GetCombatSkillClass(skillClass);
				if (CombatSkillClass == null) {
					XmlErrorHelper.UnknownReference(skillClass, "Combat Skill Class", UnitType.ID);
				}
				ArmorClass = CombatRules.GetArmorClass(armourClass);
				if (ArmorClass == null) {
					XmlErrorHelper.UnknownReference(armourClass, "Armor Class", UnitType.ID);
				}

				ShieldClass = CombatRules.GetShieldClass(shieldClass);
				if (ShieldClass == null) {
					XmlErrorHelper.UnknownReference(shieldClass, "Shield Class", UnitType.ID);
				}
			}

			/// <summary>
			/// Picks the first actor of each role for the single-actor shortcuts, collects draught
			/// animals and fighting crew, and defaults Soldier to the first actor. Actor order
			/// matters: a Rider or RiderShooter counts as crew only if a Driver or Vehicle actor
			/// came before it in Actors.
			/// </summary>
			private void StoreActorsForRoles() {
				List<Actor> draughtAnimals = null;
				List<Actor> crew = null;
				foreach (Actor a in Actors) {
					switch (a.Role) {
						case ActorRole.Draught:
							if (draughtAnimals == null) {
								draughtAnimals = new List<Actor>(4);
							}
							draughtAnimals.Add(a);
							break;
						case ActorRole.Driver:
							if (Driver == null) {
								Driver = a;
							}
							break;
						case ActorRole.Equipment:
							if (Machine == null) {
								Machine = a;
							}
							break;
						case ActorRole.Foot:
							if (Soldier == null) {
								Soldier = a;
							}
							break;
						case ActorRole.Mount:
							if (Mount == null) {
								Mount = a;
							}
							break;
						case ActorRole.Rider:
						case ActorRole.RiderShooter:
							if (Soldier == null) {
								Soldier = a;
							}
							// Example: actors Vehicle, Driver, Rider, Rider give a FightingCrew of
							// the two riders and an AllCrew of the driver plus the riders, three
							// actors in all.
							if (Driver != null || Vehicle != null) {
								if (crew == null) {
									crew = new List<Actor>();
								}
								crew.Add(a);
							}
							break;
						case ActorRole.Vehicle:
							if (Vehicle == null) {
								Vehicle = a;
							}
							break;
					}
				}

				DraughtAnimals = (draughtAnimals != null) ? draughtAnimals.ToArray() : new Actor[0];
				FightingCrew = (crew != null) ? crew.ToArray() : new Actor[0];
				if ((Driver != null) || crew != null) {
					List<Actor> allCrew = new List<Actor>();
					if (Driver != null) {
						allCrew.Add(Driver);
					}
					if (crew != null) {
						allCrew.AddRange(crew);
					}
					AllCrew = allCrew.ToArray();
				} else {
					AllCrew = new Actor[0];
				}
				// An element with no Foot, Rider or RiderShooter actor, such as a lone machine,
				// uses its first actor as Soldier.
				if (Soldier == null) {
					Soldier = Actors[0];
				}
			} // StoreActorsForRoles

			/// <summary>
			/// Fills only dimensions still zero after CollisionSize was read; e.g. a Cavalry
			/// element with just Width 1.5 ends up 1.5 wide, 4 deep and 3 high. Types not listed
			/// here, such as Infantry and Ship, use 1, 1 and 2.
			/// </summary>
			private void GuessSize() {
				if (Width == 0.0f) {
					switch (Type) {
						case ElementType.Vehicle:
							Width = 5.0f;
							break;
						case ElementType.Cavalry:
							Width = 2.0f;
							break;
						case ElementType.ArtilleryEngine:
							Width = 4.0f;
							break;
						default:
							Width = 1.0f;
							break;
					}
				}

				if (Depth == 0.0f) {
					switch (Type) {
						case ElementType.Vehicle:
							Depth = 7.0f;
							break;
						case ElementType.Cavalry:
							Depth = 4.0f;
							break;
						case ElementType.ArtilleryEngine:
							Depth = 4.0f;
							break;
						default:
							Depth = 1.0f;
							break;
					}
				}

				if (Height == 0.0f) {
					switch (Type) {
						case ElementType.Vehicle:
							Height = 3.0f;
							break;
						case ElementType.Cavalry:
							Height = 3.0f;
							break;
						case ElementType.ArtilleryEngine:
							Height = 6.0f;
							break;
						default:
							Height = 2.0f;
							break;
					}
				}
			}

			/// <summary>
			/// Resolves bone names for effect attachments and hidden shooting positions against the
			/// first actor's skeleton.
			/// </summary>
			private void SetBoneIndices() {
				CoreSkeleton skel = Actors[0].Model.Skeleton; // use first actor as proxy for all

				if (DamageAttachments != null) {
					foreach (EffectAttachment ea in DamageAttachments) {
						ea.SetBoneIndex(skel);
					}
				}

				if (MovementEffectAttachments != null) {
					foreach (EffectAttachment ea in MovementEffectAttachments) {
						ea.SetBoneIndex(skel);
					}
				}

				if (HiddenShootingPositionBoneNames != null) {
					// The list is recreated on each call, replacing any indices copied from a
					// template.
					HiddenShootingPositionBoneIndices = new List<int>(HiddenShootingPositionBoneNames.Count);
					foreach (string name in HiddenShootingPositionBoneNames) {
						int idx = skel.GetBoneIndex(name);
						if (idx == -1) {
							MyDebug.Error("Units", "Unknown bone " + name + " in " + skel.Name);
						} else {
							HiddenShootingPositionBoneIndices.Add(idx);
						}
					}
				}
			}

			/// <summary>
			/// Takes each movement speed from the forward (z) component of the root translation
			/// rate of the matching animation in the first actor's default anim set. The animation
			/// array is indexed by the AnimAction value. An absent animation, or one without root
			/// translation, leaves that speed at 0.
			/// </summary>
			private void InitMoveSpeeds() {
				moveSpeeds = new float[5];
				CoreAnimation[] anims = Actors[0].GetDefaultAnimSet().Animations;

				CoreAnimation walk = anims[(int) AnimSet.AnimAction.Walk];
				if (walk != null) {
					if (walk.HasRootLinearTranslation) {
						moveSpeeds[0] = walk.RootLinearTranslationRate.z;
					}
				}

				CoreAnimation jog = anims[(int) AnimSet.AnimAction.Jog];
				if (jog != null) {
					if (jog.HasRootLinearTranslation) {
						moveSpeeds[1] = jog.RootLinearTranslationRate.z;
					}
				}

				CoreAnimation run = anims[(int) AnimSet.AnimAction.Run];
				if (run != null) {
					if (run.HasRootLinearTranslation) {
						moveSpeeds[2] = run.RootLinearTranslationRate.z;
					}
				}

				CoreAnimation charge = anims[(int) AnimSet.AnimAction.Charge];
				if (charge != null) {
					if (charge.HasRootLinearTranslation) {
						moveSpeeds[3] = charge.RootLinearTranslationRate.z;
					}
				}

				CoreAnimation walk_shield = anims[(int) AnimSet.AnimAction.WalkShielded];
				if (walk_shield != null) {
					if (walk_shield.HasRootLinearTranslation) {
						moveSpeeds[4] = walk_shield.RootLinearTranslationRate.z;
					}
				}

				// Logs the five speeds to two decimals under the Units channel, e.g. "Speeds :
				// 1.20 2.50 4.00 6.00 1.00 ".
				string speeds = "Speeds : ";
				for (int i = 0; i < moveSpeeds.Length; ++i) {
					speeds += moveSpeeds[i].ToString("F2") + " ";
				}
				MyDebug.Info("Units", UnitType.ID + " " + Index + " " + speeds);
			} // InitMoveSpeeds

			/// <summary>
			/// Poses a temporary skeleton of the first actor's model in its idle pose at time zero.
			/// It stores each damage attachment's bone position and rotation in model space, so
			/// effects can be placed later without sampling the animation again. Attachments whose
			/// bone was not found keep their default offset.
			/// </summary>
			private void SetEffectOffests() {
				if (DamageAttachments == null || DamageAttachments.Count == 0) {
					return;
				}

				SoldierModel model = SoldierModel.FindFromIDExact(Actors[0].ModelName);
				CoreAnimation anim = Actors[0].GetDefaultAnimSet().IdlePose;

				Skeleton testSkeleton = new Skeleton(model.Skeleton, null);
				testSkeleton.SetSoleAnimation(anim, Skeleton.AnimMode.Once);
				testSkeleton.SetTime(0.0f);
				testSkeleton.UpdateAndApplyAnimations(0.0f);
				testSkeleton.SetAllModelSpaceTransforms();

				foreach (EffectAttachment ea in DamageAttachments) {
					if (ea.BoneIndex != -1) {
						ea.Offset = testSkeleton.ModelSpaceBoneTranslations[ea.BoneIndex];
						ea.Rotation = testSkeleton.ModelSpaceBoneRotations[ea.BoneIndex];
					}
				}
			} // SetEffectOffests

			public override string ToString() {
				return UnitType.ID + " Elements " + Index;
			}
		} // Element

		/// <summary>
		/// One model inside an element, with its role, its model, an optional fixed anim set, and
		/// the bones used to seat it on the element's first actor.
		/// </summary>
		public class Actor {
			public readonly int
				Index;

			public readonly ActorRole
				Role;

			public string
				ModelName;

			public SoldierModel
				Model;

			/// <summary>
			/// Both stay -1 for the first actor of an element. Later actors resolve AttachBoneIndex
			/// in their own skeleton and TargetBoneIndex in the root actor's skeleton.
			/// </summary>
			public readonly int
				AttachBoneIndex = -1,
				TargetBoneIndex = -1;

			/// <summary>
			/// When set, this set is used for every configuration. When null, the model chooses the
			/// anim set for each configuration.
			/// </summary>
			private AnimSet
				soleAnimSet;

			/// <summary>
			/// Records that an anim set was named explicitly, so ReplaceModel called without a new
			/// name keeps it.
			/// </summary>
			private bool
				overriddenAnimSet;

			/// <summary>
			/// Cached result of GetProjectileReleasePosition, valid once projectileReleaseValid is
			/// set.
			/// </summary>
			private Vector3
				projectileReleasePosition;

			private bool
				projectileReleaseValid;

			public Actor(IXMLNode node, int index, Actor rootActor) {
				string animSetName = null;
				// Default bone names, used when the node has no AttachBone or TargetBone
				// attribute.
				string attachBone = "bone_hips";
				string targetBone = "bone_H_MountPos_NS";

				Index = index;

				foreach (XMLAttribute a in node.Attributes) {
					switch (a.name) {
						case "Role":
							Role = (ActorRole) Enum.Parse(typeof(ActorRole), a.value);
							break;
						case "ModelName":
							ModelName = a.value;
							break;
						case "AnimSet":
							animSetName = a.value;
							break;
						case "AttachBone":
							attachBone = a.value;
							break;
						case "TargetBone":
							targetBone = a.value;
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(a, "UnitType Element Actor");
							break;
					}
				}

				Model = SoldierModel.GetModelForQuality(ModelName);
				if (Model == null) {
					XmlErrorHelper.UnknownReference(ModelName, "Soldier Model", "UnitType/Element/Actor " + Role);
				}

				// Without an AnimSet attribute, a model with one anim set pins it and a model with
				// several leaves the choice to GetAnimSet. With the attribute, the named set is
				// used, and for model IDs beginning with HR a facial-animation version replaces it
				// when one exists.
				if (animSetName == null) {
					soleAnimSet = Model.HasMultipleAnimSets ? null : Model.DefaultAnimSet;
				} else {
					soleAnimSet = AnimSet.GetSet(animSetName);
					if (Model.ID.StartsWith("HR")) {
						AnimSet soleAnimSetFacialAnims = AnimSet.GetSetWithFacialAnims(animSetName);
						if (soleAnimSetFacialAnims != null) {
							soleAnimSet = soleAnimSetFacialAnims;
						}
					}
					overriddenAnimSet = true;

					if (soleAnimSet == null) {
						XmlErrorHelper.UnknownReference(animSetName, "Anim Set", "UnitType/Element/Actor " + Role);
					}
				}

				if (rootActor != null) {
					AttachBoneIndex = Model.Skeleton.GetBoneIndex(attachBone);
					MyDebug.Assert(AttachBoneIndex != -1, "Soldiers", "Attach bone not found " + attachBone + " in " + Model.Skeleton.Name + " Model " + Model.ID);
					TargetBoneIndex = rootActor.Model.Skeleton.GetBoneIndex(targetBone);
					MyDebug.Assert(TargetBoneIndex != -1, "Soldiers", "Target bone not found " + targetBone + " in " + Model.Skeleton.Name + " Model " + Model.ID);
				}
			} // Constructor for XML

			/// <summary>
			/// Copies the template's fields, including its already resolved bone indices, so the
			/// rootActor argument is not used here.
			/// </summary>
			public Actor(Actor template, int index, Actor rootActor) {
				Index = index;
				Role = template.Role;
				ModelName = template.ModelName;
				Model = template.Model;
				soleAnimSet = template.soleAnimSet;
				overriddenAnimSet = template.overriddenAnimSet;
				AttachBoneIndex = template.AttachBoneIndex;
				TargetBoneIndex = template.TargetBoneIndex;

				// Load in case it has been pruned
				Model = SoldierModel.GetModelForQuality(ModelName);
			}

			/// <summary>
			/// Points the actor at a new model. With no new anim set name, an explicitly chosen set
			/// is kept; otherwise the sole set is recomputed from the new model. A new name is
			/// handled the same way as in the XML constructor.
			/// </summary>
			public void ReplaceModel(SoldierModel sm, string newAnimSetName) {
				ModelName = sm.ID;
				Model = sm;
				if (string.IsNullOrEmpty(newAnimSetName)) {
					if (!overriddenAnimSet) {
						soleAnimSet = sm.HasMultipleAnimSets ? null : sm.DefaultAnimSet;
					}
				} else {
					soleAnimSet = AnimSet.GetSet(newAnimSetName);
					if (Model.ID.StartsWith("HR")) {
						AnimSet soleAnimSetFacialAnims = AnimSet.GetSetWithFacialAnims(newAnimSetName);
						if (soleAnimSetFacialAnims != null) {
							soleAnimSet = soleAnimSetFacialAnims;
						}
					}
					overriddenAnimSet = true;

					if (soleAnimSet == null) {
						XmlErrorHelper.UnknownReference(newAnimSetName, "Anim Set", "UnitType/Element/Actor " + Role);
					}
				}
			}

			/// <summary>
			/// Returns the pinned anim set if there is one, otherwise asks the model for the set of
			/// the given configuration.
			/// </summary>
			public AnimSet GetAnimSet(SoldierModel.Configuration config) {
				if (soleAnimSet == null) {
					return Model.GetAnimSet(config);
				}
				return soleAnimSet;
			}

			/// <summary>
			/// Same as GetAnimSet, using the model's default configuration.
			/// </summary>
			public AnimSet GetDefaultAnimSet() {
				if (soleAnimSet == null) {
					return Model.GetAnimSet(Model.DefaultConfig);
				}
				return soleAnimSet;
			}

			/// <summary>
			/// Works out where this actor releases projectiles, computing it on the first call and
			/// caching it. An unattached actor uses its model's firing point directly. An attached
			/// shooter shifts the firing point by the offset between its own attach bone, posed in
			/// its Firing idle, and the target bone on the element's Mount, or on the Vehicle when
			/// there is no Mount, posed in that model's default idle.
			/// </summary>
			public Vector3 GetProjectileReleasePosition(Element element) {
				if (projectileReleaseValid) {
					return projectileReleasePosition;
				}

				if (AttachBoneIndex == -1) {
					projectileReleasePosition = Model.FiringPoint;
				} else if (TargetBoneIndex == -1) {
					projectileReleasePosition = Model.FiringPoint; // N.B. Target is root actor so this can never be the case for an individual actor
				} else {
					Vector3 unadjusted = Model.FiringPoint;
					AnimSet targetAnimSet = Model.GetAnimSet(SoldierModel.Configuration.Firing);
					Vector3 shooterAttachBoneTrans = SoldierModel.GetBonePositionFromAnim(Model, targetAnimSet.IdlePose, AttachBoneIndex, 0.0f);
					Actor targetActor = element.Mount;
					if (targetActor == null) {
						targetActor = element.Vehicle;
					}
					AnimSet sourceAnimSet = targetActor.Model.DefaultAnimSet;
					Vector3 targetPosition = SoldierModel.GetBonePositionFromAnim(targetActor.Model, sourceAnimSet.IdlePose, TargetBoneIndex, 0.0f);
					// e.g. firing point (0, 1.5, 0.3), shooter attach bone at (0, 1, 0) and mount
					// bone at (0, 2, 0) give (0, 2.5, 0.3).
					projectileReleasePosition = targetPosition + unadjusted - shooterAttachBoneTrans;
				}

				projectileReleaseValid = true;
				return projectileReleasePosition;
			} // Get projectile position
		} // Actor

		/// <summary>
		/// Projectile data for a shooting element: the bone the projectile attaches to, the ordered
		/// ammo choices, and a skill modifier stored as AttackBonus.
		/// </summary>
		public class ProjectileInfo {
			public readonly string AttachBoneName;
			public List<ProjectileType> AmmoChoices;
			public int AttackBonus;

			public ProjectileInfo(IXMLNode xr) {
				// Ten slots: Ammo fills slot 0 and AmmoN fills slot N for N from 2 to 9. The order
				// of AmmoChoices follows the slot numbers, not the attribute order.
				string[] ammo = new string[10];

				foreach (XMLAttribute a in xr.Attributes) {
					switch (a.name) {
						case "AttachBone":
							AttachBoneName = a.value;
							break;
						case "Ammo":
							ammo[0] = a.value;
							break;
						case "Ammo2":
							ammo[2] = a.value;
							break;
						case "Ammo3":
							ammo[3] = a.value;
							break;
						case "Ammo4":
							ammo[4] = a.value;
							break;
						case "Ammo5":
							ammo[5] = a.value;
							break;
						case "Ammo6":
							ammo[6] = a.value;
							break;
						case "Ammo7":
							ammo[7] = a.value;
							break;
						case "Ammo8":
							ammo[8] = a.value;
							break;
						case "Ammo9":
							ammo[9] = a.value;
							break;
						case "SkillModifier":
							AttackBonus = int.Parse(a.value);
							break;
						default:
							XmlErrorHelper.UnexpectedAttribute(a, "UnitType/Element/Projectile");
							break;
					}
				}

				// Unknown projectile IDs are reported and left out, so AmmoChoices may hold fewer
				// entries than were named.
				AmmoChoices = new List<ProjectileType>(10);
				for (int i = 0; i < 10; ++i) {
					if (ammo[i] != null) {
						ProjectileType pt = ProjectileType.GetFromID(ammo[i]);
						if (pt != null) {
							AmmoChoices.Add(pt);
						} else {
							XmlErrorHelper.UnknownReference(ammo[i], "Projectile Type", "UnitType ");
						}
					}
				}
			}
		} // ProjectileInfo

		/// <summary>
		/// A named effect bound to a bone. BoneIndex, Offset and Rotation are filled in later by
		/// the owning element.
		/// </summary>
		public class EffectAttachment {
			public string BoneName;
			public string EffectName;
			public int BoneIndex;
			public Vector3 Offset; // For sake of argument placed on the root ie the unit
			public Quaternion Rotation;

			public EffectAttachment(IXMLNode xr) {
				BoneName = XmlHelper.GetAttributeValue(xr, "BoneName");
				EffectName = XmlHelper.GetAttributeValue(xr, "EffectName");
				// Stays -1 until SetBoneIndex runs, and afterwards if the bone is not found.
				// SetEffectOffests uses -1 to skip the attachment.
				BoneIndex = -1;
			}

			public void SetBoneIndex(CoreSkeleton skel) {
				BoneIndex = skel.GetBoneIndex(BoneName);
				if (BoneIndex == -1) {
					MyDebug.Error("Units", "Bone " + BoneName + " not found in " + skel.Name);
				}
			}
		} // class EffectAttachment

		public enum ActorRole {
			Foot,
			Rider,
			RiderShooter,
			Driver,
			Mount,
			Vehicle,
			Draught,
			Equipment
		}

		public enum ElementRole {
			Default,
			Officer
		}

		public enum ElementType {
			Infantry,
			Cavalry,
			Vehicle,
			ArtilleryEngine,
			Ship, Centre, None
		}

		public enum FormationStyle {
			Block,
			MultiBlock
		}

		public enum FormingStyle {
			PoorlyFormed,
			Formed,
			WellFormed,
			Mob
		}

		public enum UnitCardClass {
			Levy,
			Regular,
			Tribal,
			Noble,
			Guard,
			Special,
			Mercenary,
			Leader,
			Num
		}

		public enum UnitCardType {
			FootMelee,
			FootMissile,
			Cavalry,
			Num
		}

		public enum UnitCategory {
			None,
			Infantry,
			Missile,
			Chariot,
			Cavalry,
			Artillery,
			Settler,
			Naval,
			Num
		}

		/// <summary>
		/// Reads the unit resources in a fixed order, so variants in a later file may refer to base
		/// types from an earlier one, but not the other way round. The test resource is read only
		/// when the player settings enable test items.
		/// </summary>
		public static void ReadData() {
			ReadDataFromResource("XML/UnitType");
			ReadDataFromResource("XML/UnitType Engines");
			ReadDataFromResource("XML/UnitType Naval");
			bool addTestItems = PlayerSettings.Instance.TestItemsInBuild;
			if (addTestItems) {
				ReadDataFromResource("XML/UnitType Test");
			}
		} // ReadData

		/// <summary>
		/// Returns whatever XmlHelper.ReadXmlResource reports, and logs the running total of types
		/// on success.
		/// </summary>
		public static bool ReadDataFromResource(string resourceName) {
			bool ok = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
			if (ok) {
				MyDebug.Info("Progress", "Loaded Unit Types " + resourceName + "\nTotal Types " + Types.Count);
			}
			return ok;
		} // ReadDataFromResource

		/// <summary>
		/// Rebuilds the LOD distances of every element of every type. Each array is cleared first
		/// because SetLODDistances only raises values.
		/// </summary>
		public static void OnQualityLevelChanged() {
			foreach (UnitType ut in Types.Values) {
				foreach (Element el in ut.Elements) {
					el.LODDistances = null;
					el.SetLODDistances();
				}
			}
		} // OnQualityLevelChanged

		/// <summary>
		/// Returns null for an unknown ID rather than throwing.
		/// </summary>
		public static UnitType GetFromID(string id) {
			UnitType result = null;
			Types.TryGetValue(id, out result);
			return result;
		}

		/// <summary>
		/// There is no bounds check, so idx must be the Index of a registered type.
		/// </summary>
		public static UnitType GetFromIndex(int idx) {
			return ListOfTypes[idx];
		}

		/// <summary>
		/// Builds a type from a soldier model under the ID prefix "AMB: " and registers it. The
		/// construction is the same as CreateTestUnit apart from the prefix. Registering an ID
		/// already present throws from Dictionary.Add.
		/// </summary>
		public static UnitType CreateAmbientPlaceholderUnit(SoldierModel sm) {
			string unitID = "AMB: " + sm.ID;
			UnitType ut = new UnitType(sm, unitID, Types.Count);
			Types.Add(ut.ID, ut);
			ListOfTypes.Add(ut);
			return ut;
		} // CreateAmbientPlaceholderUnit

		public readonly List<Element> Elements = new List<Element>();

		/// <summary>
		/// Gives how many of the target's elements one of this unit's elements counts for. When a
		/// chariot meets infantry, it is the crew size of the first element; otherwise it is 1.
		/// E.g. a chariot whose first element has a driver and two riders gives 3 against infantry.
		/// </summary>
		public int GetElementExchangeRate(UnitType targetUnitType) {
			if (Category != UnitCategory.Chariot) {
				return 1;
			}
			if (targetUnitType.Category != UnitCategory.Infantry) {
				return 1;
			}
			return Elements[0].AllCrew.Length;
		} // GetElementExchangeRate

		// Create a test unit for a testing soldier model
		public static UnitType CreateTestUnit(SoldierModel sm) {
			string unitID = "SM: " + sm.ID;
			UnitType ut = new UnitType(sm, unitID, Types.Count);
			Types.Add(ut.ID, ut);
			ListOfTypes.Add(ut);
			return ut;
		} // CreateTestUnit

		/// <summary>
		/// Must run after every resource has loaded: crew positions need the finished types, and
		/// substitutes are looked up by name across all registered types.
		/// </summary>
		public static void OnAllDataLoaded() {
			foreach (UnitType ut in Types.Values) {
				if (ut.FormationTemplate != null && ut.FormationTemplate.HasCrewPositions) {
					ut.FormationTemplate.SetCrewPositions(ut);
				}
			}
			FindSubstituteTypes();
		} // OnAllDataLoaded

		public bool Has(CapabilityType ct) {
			return Capabilities.Has(ct);
		} // Has

		public int Level(CapabilityType ct) {
			return Capabilities.Level(ct);
		} // Level

		public override string ToString() {
			return ID;
		}

		/// <summary>
		/// Builds a type from a Unit node: reads the data, derives generated values, sets
		/// translated or test text, scales costs and validates.
		/// </summary>
		private UnitType(IXMLNode xr, int index) {
			SerializeByID.SetSerializtionData(typeof(UnitType), "UnitType", GetFromID);
			Index = index;
			Requirements = new Requirements();
			StaticRequirements = new Requirements();
			Capabilities = new CapabilityList(2);
			Category = UnitCategory.None;

			// ReadData must finish before SetGeneratedData, which needs Elements, Category and the
			// recruitment pool.
			ReadData(xr);
			SetGeneratedData();

			// Test units show their ID as their name and skip translation.
			if (!Test) {
				GetTranslatedText();
			} else {
				ScreenName = ID;
				Description = "Test Unit";
			}

			// Multiplies by 1.4 with integer division, then rounds to the nearest multiple of 5 by
			// adding 2 before dividing by 5. E.g. cost 33 gives 462 / 10 = 46, then 5 * (48 / 5) =
			// 45. Upkeep 7 gives 9, then 5 * (11 / 5) = 10.
			int newupkeep = RecruitmentCost * 14 / 10;
			RecruitmentCost = 5 * ((newupkeep + 2) / 5);
			int newcost = UpkeepCost * 14 / 10;
			UpkeepCost = 5 * ((newcost + 2) / 5);

			CheckValidity();
		} // Constructor for XML

		// Constructor for ArmorVariant and EraVariant
		private UnitType(UnitType baseUnitType, string newID, int index) {
			// Used by both variant kinds: copies the base data, re-creates the elements and
			// validates. Callers apply the variant changes and run SetGeneratedData afterwards.
			// Costs are taken as already scaled, and the translated text comes from the base.
			SerializeByID.SetSerializtionData(typeof(UnitType), "UnitType", GetFromID);
			Index = index;
			ID = newID;
			CopyBaseData(baseUnitType);
			CopyElements(baseUnitType);

			CheckValidity();
		} // Constructor for variant elements of XML based unit type

		// Constructor from test soldier model
		private UnitType(SoldierModel sm, string newID, int index) {
			// Used for test and ambient types. CreateUnitFromSoldierModel copies a template type,
			// and the screen name and description are then overwritten here.
			SerializeByID.SetSerializtionData(typeof(UnitType), "UnitType", GetFromID);
			Index = index;
			CreateUnitFromSoldierModel(sm, newID);
			ScreenName = ID;
			Description = "Test Unit";

			CheckValidity();
		} // Constructor for test units

		/// <summary>
		/// Dispatches top-level nodes. Each new type takes Types.Count as its index, so a variant
		/// that returns null leaves no gap.
		/// </summary>
		private static bool ReadTopLevelElement(IXMLNode node) {
			bool found = false;
			switch (node.value) {
				case "Unit":
					UnitType ut = new UnitType(node, Types.Count);
					Types.Add(ut.ID, ut);
					ListOfTypes.Add(ut);
					found = true;
					break;
				case "ArmorVariant":
					UnitType newArmorUT = ReadArmorVariant(node, Types.Count);
					if (newArmorUT != null) {
						Types.Add(newArmorUT.ID, newArmorUT);
						ListOfTypes.Add(newArmorUT);
					}
					found = true;
					break;
				case "EraVariant":
					UnitType newEraUT = ReadEraVariant(node, Types.Count);
					if (newEraUT != null) {
						Types.Add(newEraUT.ID, newEraUT);
						ListOfTypes.Add(newEraUT);
					}
					found = true;
					break;
			}
			return found;
		} // ReadTopLevelElement

		/// <summary>
		/// PaddingSide and PaddingRear are set to -1 first so that unset values can be detected
		/// after the child nodes are read.
		/// </summary>
		private void ReadData(IXMLNode xr) {
			PaddingSide = -1.0f;
			PaddingRear = -1.0f;

			foreach (XMLAttribute a in xr.Attributes) {
				switch (a.name) {
					case "ID":
						ID = a.value;
						break;
					case "NameTag":
						translationTag = a.value;
						break;
					case "Test":
						Test = bool.Parse(a.value);
						break;
					case "Category":
						Category = (UnitCategory) Enum.Parse(typeof(UnitCategory), a.value);
						break;
					case "NonCombat":
						NonCombat = bool.Parse(a.value);
						break;
					case "Tags":
						Tags = a.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "Unit " + ID);
						break;
				}
			}

			XmlHelper.ReadXmlElements(xr, ReadUnitElements);
			// Defaults: side padding equals SpacingX, and rear padding spans the preferred depth,
			// e.g. SpacingY 1.5 and depth 4 give 6.
			if (PaddingSide == -1.0f) {
				PaddingSide = SpacingX;
			}
			if (PaddingRear == -1.0f) {
				PaddingRear = SpacingY * PreferredDepth;
			}

			// Implicit preferred row as done in original game
			if (MoveClass.MovePoints == 4) {
				// MoveClass is read here, so a Movement node with a known class is required.
				// Exactly 4 move points gives row 0, fewer gives row 2, and more gives row 1.
				PreferredFormationRow = 0;
			} else if (MoveClass.MovePoints < 4) {
				PreferredFormationRow = 2;
			} else {
				PreferredFormationRow = 1;
			}
		} // ReadData

		/// <summary>
		/// Children may come in any order. Attributes are read before children, so an Element is
		/// built with this type's ID already set.
		/// </summary>
		private bool ReadUnitElements(IXMLNode node) {
			bool found = false;
			switch (node.value) {
				case "Banners":
					ReadBanners(node);
					found = true;
					break;
				case "Card":
					ReadCard(node);
					found = true;
					break;
				case "Recruitment":
					ReadRecruitment(node);
					found = true;
					break;
				case "Requirements":
					Requirements.ReadXMLElement(node);
					found = true;
					break;
				case "StaticRequirements":
					StaticRequirements.ReadXMLElement(node);
					found = true;
					break;
				case "Capability":
					Capabilities.AddCapability(node, CapabilityType.SuitableFor.Unit);
					found = true;
					break;
				case "BlockFormation":
					ReadBlockFormation(node);
					found = true;
					break;
				case "MultiBlockFormation":
					ReadMultiBlockFormation(node);
					found = true;
					break;
				case "Element":
					// An element's index is its position in Elements, assigned before it is added.
					Element newElement = new Element(node, this, Elements.Count);
					Elements.Add(newElement);
					found = true;
					break;
				case "Movement":
					ReadMovement(node);
					found = true;
					break;
				case "Combat":
					ReadCombat(node);
					found = true;
					break;
			}
			return found;
		}

		/// <summary>
		/// An empty Pool value leaves the pool unset. An unknown pool logs a warning and leaves it
		/// null, which later makes IsMilitia false.
		/// </summary>
		private void ReadRecruitment(IXMLNode node) {
			foreach (XMLAttribute a in node.Attributes) {
				switch (a.name) {
					case "Pool":
						if (!string.IsNullOrEmpty(a.value)) {
							RecruitmentPool = SettlementRules.GetPoolFromID(a.value);
							if (RecruitmentPool == null) {
								MyDebug.Warning("Units", "Unknown recruitment pool " + a.value);
							}
						}
						break;
					case "Cost":
						RecruitmentCost = int.Parse(a.value);
						break;
					case "Upkeep":
						UpkeepCost = int.Parse(a.value);
						break;
					case "Population":
						PopulationCost = int.Parse(a.value);
						break;
					// Era sets both ends at once, while FirstEra and LastEra set one end each;
					// whichever attribute comes last wins.
					case "Era":
						MinEra = int.Parse(a.value);
						MaxEra = MinEra;
						break;
					case "FirstEra":
						MinEra = int.Parse(a.value);
						break;
					case "LastEra":
						MaxEra = int.Parse(a.value);
						break;
					case "UnitSet":
						UnitSetName = a.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "UnitType Recruitment " + ID);
						break;
				}
			}
		} // ReadRecruitment

		/// <summary>
		/// Reads the morale class and the dismounted substitute name. A missing or unknown morale
		/// class is reported, and MoraleClass stays unset.
		/// </summary>
		private void ReadCombat(IXMLNode node) {
			string moraleClassName = null;

			foreach (XMLAttribute a in node.Attributes) {
				switch (a.name) {
					case "Morale":
						moraleClassName = a.value;
						break;
					case "DismountedUnit":
						dismountedUnitTypeName = a.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "UnitType Combat " + ID);
						break;
				}
			}

			if (moraleClassName == null) {
				XmlErrorHelper.DataError(node, "No morale class for unit " + ID);
			} else {
				MoraleClass moraleClass = MoraleRules.GetMoraleClass(moraleClassName);
				if (moraleClass == null) {
					XmlErrorHelper.UnknownReference(moraleClassName, "Morale Class", ID);
				} else {
					MoraleClass = moraleClass;
				}
			}
		} // ReadCombat

		/// <summary>
		/// Reads the move class, the movement substitute name, and the embarking and stacking
		/// limits. A StackingLimit left at 0 is defaulted later by SetGeneratedData.
		/// </summary>
		private void ReadMovement(IXMLNode node) {
			string moveClassName = null;

			foreach (XMLAttribute a in node.Attributes) {
				switch (a.name) {
					case "Class":
						moveClassName = a.value;
						break;
					case "MovementUnit":
						movenemtUnitTypeName = a.value;
						break;
					case "MaxCargoSize":
						MaxEmbarkedUnitSize = int.Parse(a.value);
						break;
					case "MaxEmbarkedUnits":
						MaxEmbarkedUnits = int.Parse(a.value);
						break;
					case "StackingLimit":
						MaxUnitsInStack = int.Parse(a.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "UnitType Movement " + ID);
						break;
				}
			}

			if (moveClassName == null) {
				XmlErrorHelper.DataError(node, "No move class for unit " + ID);
			} else {
				MovementClass moveClass = MovementRules.GetMoveClass(moveClassName);
				if (moveClass == null) {
					XmlErrorHelper.UnknownReference(moveClassName, "Movement Class", ID);
				} else {
					MoveClass = moveClass;
				}
			}
		} // ReadMovement

		private void ReadBanners(IXMLNode node) {
			foreach (XMLAttribute a in node.Attributes) {
				switch (a.name) {
					case "Main":
						MainBannerName = a.value;
						break;
					case "Mini":
						MiniBannerName = a.value;
						break;
					case "MainAttachmentBone":
						MainBannerAttachmentBoneName = a.value;
						break;
					case "MiniAttachmentBone":
						SmallBannerAttachmentBoneName = a.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "UnitType Banners " + ID);
						break;
				}
			}
		} // ReadBanners

		/// <summary>
		/// Reads the card attributes and derives the small card name by inserting _Small before the
		/// last underscore. This requires CardName to be present and to contain an underscore.
		/// </summary>
		private void ReadCard(IXMLNode node) {
			foreach (XMLAttribute a in node.Attributes) {
				switch (a.name) {
					case "CardName":
						CardName = a.value;
						break;
					case "Class":
						CardClass = (UnitCardClass) Enum.Parse(typeof(UnitCardClass), a.value);
						break;
					case "Armor":
						CardArmor = int.Parse(a.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "UnitType Card " + ID);
						break;
				}
			}

			// e.g. Card_Spear becomes Card_Small_Spear.
			if (SmallCardName == null) {
				int sep = CardName.LastIndexOf("_");
				SmallCardName = CardName.Substring(0, sep) + "_Small" + CardName.Substring(sep);
			}
		} // ReadCard

		/// <summary>
		/// Marks the type as a single block and reads depth, spacing, padding and forming style.
		/// </summary>
		private void ReadBlockFormation(IXMLNode node) {
			Formation = FormationStyle.Block;
			foreach (XMLAttribute a in node.Attributes) {
				switch (a.name) {
					case "Depth":
						PreferredDepth = int.Parse(a.value);
						break;
					case "SpacingX":
						SpacingX = XmlHelper.ParseFloat(a.value);
						break;
					case "SpacingY":
						SpacingY = XmlHelper.ParseFloat(a.value);
						break;
					case "PaddingSide":
						PaddingSide = XmlHelper.ParseFloat(a.value);
						break;
					case "PaddingRear":
						PaddingRear = XmlHelper.ParseFloat(a.value);
						break;
					case "Forming":
						Forming = (FormingStyle) Enum.Parse(typeof(FormingStyle), a.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "UnitType BlockFormation " + ID);
						break;
				}
			}
		} // ReadBlockFormation

		/// <summary>
		/// Marks the type as multi-block; MultiBlockTemplate parses the block layout from the same
		/// node.
		/// </summary>
		private void ReadMultiBlockFormation(IXMLNode node) {
			Formation = FormationStyle.MultiBlock;
			foreach (XMLAttribute a in node.Attributes) {
				switch (a.name) {
					case "PaddingSide":
						PaddingSide = XmlHelper.ParseFloat(a.value);
						break;
					case "PaddingRear":
						PaddingRear = XmlHelper.ParseFloat(a.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "UnitType MultiBlockFormation " + ID);
						break;
				}
			}
			FormationTemplate = new MultiBlockTemplate(node);
		} // ReadMultiBlockFormation

		/// <summary>
		/// Copies an earlier type under a new ID and card armor, then applies the variant's child
		/// changes. An unknown base is reported and null is returned, so nothing is registered.
		/// </summary>
		private static UnitType ReadArmorVariant(IXMLNode xr, int index) {
			string id = null;
			string baseID = null;
			int armor = 0;

			foreach (XMLAttribute a in xr.Attributes) {
				switch (a.name) {
					case "ID":
						id = a.value;
						break;
					case "BasedOn":
						baseID = a.value;
						break;
					case "ArmorLevel":
						armor = int.Parse(a.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "ArmorVariant " + id);
						break;
				}
			}

			UnitType ut = GetFromID(baseID);
			if (ut == null) {
				XmlErrorHelper.UnknownReference(baseID, "UnitType", "ArmorVariant " + id);
				return null;
			}

			// Variant changes apply to the copy; the base keeps its own elements.
			UnitType newut = new UnitType(ut, id, index);
			newut.CardArmor = armor;
			XmlHelper.ReadXmlElements(xr, newut.ReadArmorVariantElements);

			newut.SetGeneratedData();

			return newut;
		} // ReadArmorVariant

		private bool ReadArmorVariantElements(IXMLNode node) {
			bool found = false;

			switch (node.value) {
				case "Requirements":
					// A full Requirements node replaces the inherited set with a fresh object.
					// ChangedRequirements and DropRequirements first copy the inherited set, so
					// the Requirements object shared with the base is not modified by these paths.
					Requirements = new Requirements();
					Requirements.ReadXMLElement(node);
					found = true;
					break;

				case "ChangedRequirements":
					Requirements = new Requirements(Requirements);
					Requirements newRequirements = new Requirements();
					newRequirements.ReadXMLElement(node);
					bool updated = Requirements.Change(newRequirements);
					if (!updated) {
						XmlErrorHelper.DataError(node, "Failed replacing requirements " + ID);
					}
					found = true;
					break;

				case "DropRequirements":
					Requirements = new Requirements(Requirements);
					Requirements req = new Requirements();
					req.ReadXMLElement(node);
					bool dropped = Requirements.Drop(req);
					if (!dropped) {
						XmlErrorHelper.DataError(node, "Failed dropping requirements " + ID);
					}
					found = true;
					break;

				case "ElementChange":
					ReadElementChange(node);
					found = true;
					break;
				case "ElementChanges":
					ReadElementChanges(node);
					found = true;
					break;
				case "SubstituteUnits":
					ReadSubstituteUnits(node);
					found = true;
					break;
			}
			// Runs after every child node, so a bad class change is reported as soon as it is
			// applied.
			CheckValidity();
			return found;
		} // ReadArmorVariantElements

		/// <summary>
		/// Changes one element's classes and one actor's model, with Index and Actor defaulting to
		/// 0. A class name that is not found is reported, and the element keeps its old class. The
		/// model lookup runs whether or not NewModel was given.
		/// </summary>
		private void ReadElementChange(IXMLNode xr) {
			int idx = 0;
			int actorIdx = 0;
			string armorClassName = null;
			string shieldClassName = null;
			string weaponClassName = null;
			string newModelName = null;
			string newAnimSetName = null;

			foreach (XMLAttribute a in xr.Attributes) {
				switch (a.name) {
					case "Index":
						idx = int.Parse(a.value);
						break;
					case "Armor":
						armorClassName = a.value;
						break;
					case "Shield":
						shieldClassName = a.value;
						break;
					case "Weapon":
						weaponClassName = a.value;
						break;
					case "Actor":
						actorIdx = int.Parse(a.value);
						break;
					case "NewModel":
						newModelName = a.value;
						break;
					case "AnimSet":
						newAnimSetName = a.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "ArmorVariant/ElementChange " + ID);
						break;
				}
			}

			// An Index past the end of Elements throws here.
			Element e = Elements[idx];

			if (armorClassName != null) {
				ArmorClass armorClass = CombatRules.GetArmorClass(armorClassName);
				if (armorClass == null) {
					XmlErrorHelper.UnknownReference(armorClassName, "Armor Type", ID);
				} else {
					e.ArmorClass = armorClass;
				}
			}
			if (shieldClassName != null) {
				ShieldClass shieldClass = CombatRules.GetShieldClass(shieldClassName);
				if (shieldClass == null) {
					XmlErrorHelper.UnknownReference(shieldClassName, "Shield Type", ID);
				} else {
					e.ShieldClass = shieldClass;
				}
			}
			if (weaponClassName != null) {
				WeaponClass weaponClass = CombatRules.GetWeaponClass(weaponClassName);
				if (weaponClass == null) {
					XmlErrorHelper.UnknownReference(weaponClassName, "Weapon Type", ID);
				} else {
					e.WeaponClass = weaponClass;
				}
			}

			SoldierModel newModel = SoldierModel.GetModelForQuality(newModelName);
			if (newModel == null) {
				XmlErrorHelper.UnknownReference(newModelName, "SoldierModel", "Element Exchange in " + ID);
			} else {
				e.ChangeActorModel(actorIdx, newModel, newAnimSetName);
			}
		} // ReadElementChange

		/// <summary>
		/// Like ReadElementChange, but it changes several actors through ActorChange children. The
		/// lookup result is assigned directly here, so an unknown class name leaves the element
		/// with null, which CheckValidity then reports.
		/// </summary>
		private void ReadElementChanges(IXMLNode xr) {
			int idx = 0;
			string armorClassName = null;
			string shieldClassName = null;
			string weaponClassName = null;
			foreach (XMLAttribute a in xr.Attributes) {
				switch (a.name) {
					case "Index":
						idx = int.Parse(a.value);
						break;
					case "Armor":
						armorClassName = a.value;
						break;
					case "Shield":
						shieldClassName = a.value;
						break;
					case "Weapon":
						weaponClassName = a.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "ArmorVariant/ElementChanges " + ID);
						break;
				}
			}

			Element e = Elements[idx];
			if (armorClassName != null) {
				e.ArmorClass = CombatRules.GetArmorClass(armorClassName);
				if (e.ArmorClass == null) {
					XmlErrorHelper.UnknownReference(armorClassName, "Armour Class", e.UnitType.ID);
				}
			}
			if (shieldClassName != null) {
				e.ShieldClass = CombatRules.GetShieldClass(shieldClassName);
				if (e.ShieldClass == null) {
					XmlErrorHelper.UnknownReference(shieldClassName, "Shield Type", e.UnitType.ID);
				}
			}
			if (weaponClassName != null) {
				e.WeaponClass = CombatRules.GetWeaponClass(weaponClassName);
				if (e.WeaponClass == null) {
					XmlErrorHelper.UnknownReference(weaponClassName, "Weapon Type", e.UnitType.ID);
				}
			}
			// Any child other than ActorChange is reported as unexpected.
			foreach (IXMLNode node in xr.Children) {
				if (node.value == "ActorChange") {
					int actorIdx = int.Parse(XmlHelper.GetAttributeValue(node, "Index"));
					string newModelName = XmlHelper.GetAttributeValue(node, "NewModel");
					string newAnimSetName = XmlHelper.GetAttributeValue(node, "AnimSet");
					SoldierModel newModel = SoldierModel.GetModelForQuality(newModelName);

					if (newModel == null) {
						XmlErrorHelper.UnknownReference(newModelName, "SoldierModel", "Element Exchange in " + ID);
					} else {
						e.ChangeActorModel(actorIdx, newModel, newAnimSetName);
					}
				} else {
					XmlErrorHelper.UnexpectedElement(node, "ElementChanges " + ID);
				}
			}
		} // ReadElementChanges

		/// <summary>
		/// Copies an earlier type for a range of eras, optionally with a new name, unit set, card
		/// and tags, then applies the child changes. An unknown base is reported and yields null.
		/// </summary>
		private static UnitType ReadEraVariant(IXMLNode xr, int index) {
			string id = null;
			string baseID = null;
			string translatedNameTag = null;
			string unitSet = null;
			string translatedCardTag = null;
			string tags = null;
			int minEra = 0;
			int maxEra = int.MaxValue;

			foreach (XMLAttribute a in xr.Attributes) {
				switch (a.name) {
					case "ID":
						id = a.value;
						break;
					case "BasedOn":
						baseID = a.value;
						break;
					case "FirstEra":
						minEra = int.Parse(a.value);
						break;
					case "LastEra":
						maxEra = int.Parse(a.value);
						break;
					case "Era":
						maxEra = int.Parse(a.value);
						minEra = maxEra;
						break;
					case "NameTag":
						translatedNameTag = a.value;
						break;
					case "UnitSet":
						unitSet = a.value;
						break;
					case "CardName":
						translatedCardTag = a.value;
						break;
					case "Tags":
						tags = a.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "EraVariant " + id);
						break;
				}
			}

			UnitType ut = GetFromID(baseID);
			if (ut == null) {
				XmlErrorHelper.UnknownReference(baseID, "UnitType", "EraVariant " + id);
				return null;
			}
			UnitType newut = new UnitType(ut, id, index);
			if (translatedNameTag != null) {
				newut.translationTag = translatedNameTag;
				// Retranslates only when a new tag is given; otherwise the screen name and
				// description stay those of the base.
				newut.GetTranslatedText();
			}
			// Era bounds are always overwritten, so an era variant with no era attributes gets
			// 0 with no upper limit rather than the base unit's range.
			newut.MinEra = minEra;
			newut.MaxEra = maxEra;
			if (unitSet != null) {
				newut.UnitSetName = unitSet;
			}
			if (translatedCardTag != null) {
				newut.CardName = translatedCardTag;
			}
			if (tags != null) {
				newut.Tags = tags;
			}
			// Child changes come after the attribute overrides, so requirement changes work on the
			// inherited requirements.
			XmlHelper.ReadXmlElements(xr, newut.ReadEraVariantElements);

			newut.SetGeneratedData();

			return newut;
		} // ReadEraVariant

		/// <summary>
		/// Accepts the same change nodes as armor variants, with the same copy-before-change
		/// handling of requirements.
		/// </summary>
		private bool ReadEraVariantElements(IXMLNode node) {
			bool found = false;
			switch (node.value) {
				case "ElementChange":
					ReadElementChange(node);
					found = true;
					break;
				case "ElementChanges":
					ReadElementChanges(node);
					found = true;
					break;
				case "SubstituteUnits":
					ReadSubstituteUnits(node);
					found = true;
					break;
				case "ChangedRequirements":
					Requirements = new Requirements(Requirements);
					Requirements newRequirements = new Requirements();
					newRequirements.ReadXMLElement(node);
					bool updated = Requirements.Change(newRequirements);
					if (!updated) {
						XmlErrorHelper.DataError(node, "Failed replacing requirements " + ID);
					}
					found = true;
					break;

				case "Requirements":
					Requirements = new Requirements();
					Requirements.ReadXMLElement(node);
					found = true;
					break;
				case "DropRequirements":
					Requirements = new Requirements(Requirements);
					Requirements req = new Requirements();
					req.ReadXMLElement(node);
					bool dropped = Requirements.Drop(req);
					if (!dropped) {
						XmlErrorHelper.DataError(node, "Failed dropping requirements " + ID);
					}
					found = true;
					break;
			}
			CheckValidity();
			return found;
		} // ReadEraVariantElements

		/// <summary>
		/// Overrides the substitute names inherited from the base; FindSubstituteTypes resolves
		/// them later.
		/// </summary>
		private void ReadSubstituteUnits(IXMLNode xr) {
			foreach (XMLAttribute a in xr.Attributes) {
				switch (a.name) {
					case "DismountedUnit":
						dismountedUnitTypeName = a.value;
						break;
					case "MovementUnit":
						movenemtUnitTypeName = a.value;
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(a, "SubstituteUnits " + ID);
						break;
				}
			}
		} // ReadSubstituteUnits

		/// <summary>
		/// Looks up the name under the translation tag, and the description under the tag with "
		/// Desc" appended.
		/// </summary>
		private void GetTranslatedText() {
			ScreenName = TextManager.Translate(translationTag);
			Description = TextManager.Translate(translationTag + " Desc");
		} // GetTranslatedText()


		/// <summary>
		/// Test and ambient types copy a template type, then replace one actor of the first element
		/// with the given model.
		/// </summary>
		private void CreateUnitFromSoldierModel(SoldierModel sm, string newID) {
			// Copy from a template unit
			UnitType template = GetTemplateUnit(sm);
			ID = newID;
			CopyBaseData(template);
			translationTag = null;
			Test = true;
			CopyElements(template);

			// Single element. Replace the single actor with the test soldier model.
			int idx = sm.TestReplacementActorIndex;
			// TestReplacementActorIndex selects which actor of the element shows the model.
			Elements[0].ChangeActorModel(idx, sm, null);

			SetGeneratedData();
		} // CreateUnitFromSoldierModel


		/// <summary>
		/// Copies unit-level data from another type. Requirements, move and morale classes and the
		/// formation template are shared with the template as references. Capabilities and small
		/// banner indices get their own copies.
		/// </summary>
		private void CopyBaseData(UnitType template) {
			ScreenName = template.ScreenName;
			Description = template.Description;
			Category = template.Category;

			translationTag = template.translationTag;
			Test = template.Test;
			MaxUnitsInStack = template.MaxUnitsInStack;
			PreferredDepth = template.PreferredDepth;
			SpacingX = template.SpacingX;
			SpacingY = template.SpacingY;
			PaddingRear = template.PaddingRear;
			PaddingSide = template.PaddingSide;
			Forming = template.Forming;
			Formation = template.Formation;
			PreferredFormationRow = template.PreferredFormationRow;
			FormationTemplate = template.FormationTemplate;
			MainBannerName = template.MainBannerName;
			MiniBannerName = template.MiniBannerName;
			MainBannerAttachmentBoneName = template.MainBannerAttachmentBoneName;
			SmallBannerAttachmentBoneName = template.SmallBannerAttachmentBoneName;
			MainBannerAttachmentBoneIdx = template.MainBannerAttachmentBoneIdx;
			if (template.SmallBannerAttachmentBoneIndices != null) {
				SmallBannerAttachmentBoneIndices = new int[template.SmallBannerAttachmentBoneIndices.Length];
				Array.Copy(template.SmallBannerAttachmentBoneIndices, SmallBannerAttachmentBoneIndices, SmallBannerAttachmentBoneIndices.Length);
			}
			CardName = template.CardName;
			SmallCardName = template.SmallCardName;
			CardClass = template.CardClass;
			CardArmor = template.CardArmor;
			RecruitmentPool = template.RecruitmentPool;
			RecruitmentCost = template.RecruitmentCost;
			UpkeepCost = template.UpkeepCost;
			PopulationCost = template.PopulationCost;
			MinEra = template.MinEra;
			MaxEra = template.MaxEra;
			UnitSetName = template.UnitSetName;
			Tags = template.Tags;

			MoveClass = template.MoveClass;
			MoraleClass = template.MoraleClass;

			NonCombat = template.NonCombat;
			IsMilitia = template.IsMilitia;
			HasMissiles = template.HasMissiles;
			HasLongOrVeryLongWeapons = template.HasLongOrVeryLongWeapons;
			IsNaval = template.IsNaval;

			// Shared until a variant's requirement change makes its own copy.
			StaticRequirements = template.StaticRequirements;
			Requirements = template.Requirements;

			Capabilities = new CapabilityList(template.Capabilities.Count);
			foreach (Capability cap in template.Capabilities) {
				Capabilities.Add(new Capability(cap.Ability, cap.Level));
			}

			// Substitute links are copied directly, but FindSubstituteTypes re-resolves them later
			// from the copied names.
			MovementUnitType = template.MovementUnitType;
			DismountedUnitType = template.DismountedUnitType;
			movenemtUnitTypeName = template.movenemtUnitTypeName;
			dismountedUnitTypeName = template.dismountedUnitTypeName;

			CargoSize = template.CargoSize;
			MaxEmbarkedUnitSize = template.MaxEmbarkedUnitSize;
			MaxEmbarkedUnits = template.MaxEmbarkedUnits;
		} // CopyBaseData


		/// <summary>
		/// Clears existing elements and copies each template element, keeping its position as its
		/// index.
		/// </summary>
		private void CopyElements(UnitType template) {
			Elements.Clear();
			for (int i = 0; i < template.Elements.Count; ++i) {
				Elements.Add(new Element(template.Elements[i], this, i));
			}
		} // CopyElements

		/// <summary>
		/// Derives values that need all elements in place. It is called after XML reading and after
		/// each variant's changes.
		/// </summary>
		private void SetGeneratedData() {
			// Generated - only once all elements are present
			NumElements = 0;
			foreach (Element el in Elements) {
				NumElements += el.Number;
			}

			// Militia status follows the recruitment pool's peasant flag.
			if (RecruitmentPool == null) {
				IsMilitia = false;
			} else {
				IsMilitia = RecruitmentPool.IsPeasant;
			}

			// FirstShootingElement is the first element with a projectile, e.g. the second element
			// when only that one shoots. HasMissiles is true whenever such an element exists.
			FirstShootingElement = Elements.Find(x => x.Projectile != null);
			HasMissiles = (FirstShootingElement != null);
			CanMoveAndShoot = Elements.Exists(x => x.CanMoveAndShoot);

			// Only cavalry or chariots with missiles can evade, and the same units can shoot
			// backwards.
			CanEvade = ((Category == UnitCategory.Cavalry || Category == UnitCategory.Chariot) && HasMissiles);
			CanShootBackwards = CanEvade;
			// Every element must have a WeaponClass with a terrain class, since this check
			// dereferences both.
			HasLongOrVeryLongWeapons = Elements.Exists(x => (x.WeaponClass.TerrainCombatClass.ID == "VeryLongWeapons" || x.WeaponClass.TerrainCombatClass.ID == "LongWeapons"));

			// Naval status depends only on the first element, which must exist.
			IsNaval = (Elements[0].Type == ElementType.Ship);

			// A stack limit from XML wins; otherwise the limit is 4 for naval units and 8 for the
			// rest.
			if (MaxUnitsInStack == 0) {
				MaxUnitsInStack = IsNaval ? 4 : 8;
			}

			if (Category == UnitCategory.Cavalry || Category == UnitCategory.Chariot) {
				CargoSize = 2;
			} else if (Category == UnitCategory.Naval) {
				CargoSize = int.MaxValue;
			} else {
				CargoSize = 1;
			}

			// Banners
			if (MainBannerAttachmentBoneName != null) {
				MainBannerAttachmentBoneIdx = Elements[0].Actors[0].Model.Skeleton.GetBoneIndex(MainBannerAttachmentBoneName);
			} else {
				MainBannerAttachmentBoneIdx = -1;
			}
			// Collects every bone whose name starts with the small banner name, in the skeleton's
			// bone order; e.g. a prefix matching three bones gives three indices.
			if (SmallBannerAttachmentBoneName != null) {
				CoreSkeleton skel = Elements[0].Actors[0].Model.Skeleton;
				List<string> matchingBones = new List<string>();
				foreach (string bone in skel.BoneNames) {
					if (bone.StartsWith(SmallBannerAttachmentBoneName)) {
						matchingBones.Add(bone);
					}
				}
				SmallBannerAttachmentBoneIndices = new int[matchingBones.Count];
				for (int i = 0; i < SmallBannerAttachmentBoneIndices.Length; ++i) {
					SmallBannerAttachmentBoneIndices[i] = skel.GetBoneIndex(matchingBones[i]);
				}
			}
		} // SetGeneratedData


		/// <summary>
		/// Uses the model's named template type when it exists, otherwise the first type flagged
		/// Test in dictionary enumeration order. It returns null when neither exists.
		/// </summary>
		private UnitType GetTemplateUnit(SoldierModel sm) {
			UnitType template = null;

			if (sm.TestUnitTemplateName != null) {
				template = GetFromID(sm.TestUnitTemplateName);
				if (template != null) {
					return template;
				}
			}
			// Pick the first test unit
			foreach (UnitType ut in Types.Values) {
				if (ut.Test) {
					template = ut;
					break;
				}
			}
			return template;
		} // GetTemplateUnit

		/// <summary>
		/// Logs, without stopping, any element missing one of the four combat classes.
		/// </summary>
		private void CheckValidity() {
			if (Elements.Exists(x => x.WeaponClass == null)) {
				MyDebug.Error("Resources", "Unit type missing weapon class " + ID);
			}
			if (Elements.Exists(x => x.ArmorClass == null)) {
				MyDebug.Error("Resources", "Unit type missing armour class " + ID);
			}
			if (Elements.Exists(x => x.ShieldClass == null)) {
				MyDebug.Error("Resources", "Unit type missing shield class " + ID);
			}
			if (Elements.Exists(x => x.CombatSkillClass == null)) {
				MyDebug.Error("Resources", "Unit type missing combat skill class " + ID);
			}
		} // CheckValidity

		/// <summary>
		/// Links substitute types by name once all types are registered. A dismounted substitute
		/// must have at least as many elements as this type. A movement substitute must also share
		/// the same MoveClass object. Failures are logged and the link stays unset.
		/// </summary>
		private static void FindSubstituteTypes() {
			foreach (UnitType ut in Types.Values) {
				if (ut.dismountedUnitTypeName != null) {
					UnitType dismountedType = GetFromID(ut.dismountedUnitTypeName);
					if (dismountedType != null) {
						// e.g. a three-element unit cannot use a two-element substitute.
						if (dismountedType.Elements.Count < ut.Elements.Count) {
							MyDebug.Error("Resources", "Substitute unit " + dismountedType.ID + " has less element types than unit " + ut.ID);
						} else {
							ut.DismountedUnitType = dismountedType;
						}
					} else {
						MyDebug.Error("Resources", "Dismounted unit type  " + ut.dismountedUnitTypeName + " not found for unit " + ut.ID);
					}
				}
				if (ut.movenemtUnitTypeName != null) {
					UnitType movementType = GetFromID(ut.movenemtUnitTypeName);
					if (movementType != null) {
						if (movementType.Elements.Count < ut.Elements.Count) {
							MyDebug.Error("Resources", "Substitute unit " + movementType.ID + " has less element types than unit " + ut.ID);
						} else if (movementType.MoveClass != ut.MoveClass) {
							MyDebug.Error("Resources", "Movement unit " + movementType.ID + " has different move class to unit " + ut.ID);
						} else {
							ut.MovementUnitType = movementType;
						}
					} else {
						MyDebug.Error("Resources", "Movement unit type  " + ut.movenemtUnitTypeName + " not found for unit " + ut.ID);
					}
				}
			}
		} // FindSubstituteTypes
	}
}
