/*
 * Loads animation data from XML into static registries and turns each named set into per-action
 * animation tables. ReadDataFromResource passes each top-level element to ReadTopLevelElement.
 * That method builds ActionSet objects, which say which actions a character supports and which
 * pose each starts from, and AnimSet objects, which supply the animations for those actions. Both
 * constructors look up earlier definitions by name, so an action set or a base anim set must
 * appear in the data before anything that refers to it. After reading, LoadData makes a second
 * pass that copies durations, root motion and trigger times from each set's MatchTiming partner.
 */
using System.Collections.Generic;
using System;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Animation {
	/// <summary>
	/// One named set of animations for a character: a primary animation and optional variants for
	/// each AnimAction, the ActionSet it must satisfy, and the sprite and idle entries derived from
	/// them.
	/// </summary>
	public class AnimSet {
		/// <summary>
		/// Each value doubles as an index into arrays sized by Num. Data names are matched against
		/// member names after spaces are stripped, so "Turn Left 90" selects TurnLeft90. Renaming
		/// or reordering members changes what existing data and arrays mean.
		/// </summary>
		public enum AnimAction {
			Idle=0,
			Taunt,			// 1
			Signal,			// 2
			Guard,			// 3	Combat Stance
			Walk,			// 4
			WalkShielded,	// 5
			Jog,			// 6
			Run,			// 7
			Charge,			// 8
			TurnLeft90,		// 9
			TurnRight90,	// 10
			Turn180,		// 11
			Shuffle,		// 12
			StepBack,		// 13
			KnockBack,		// 14
			AttackCenter,	// 15
			AttackLeft,		// 16
			AttackRight,	// 17
			ChopCenter,		// 18
			ChopLeft,		// 19
			ChopRight,		// 20
			AttackDownLeft,	// 21
			AttackDownRight,// 22
			WeaponDrill,	// 23
			ChargeAttack,	// 24
			BlockHigh,		// 25
			Block,			// 26
			BlockLeft,		// 27
			BlockRight,		// 28
			DieForward,		// 29
			DieBack,		// 30
			DieLeft,		// 31
			DieRight,		// 32
			Fire,			// 33
			FireLeft,		// 34
			FireRight,		// 35
			Reload,			// 36
			ReloadLeft,		// 37
			ReloadRight,	// 38
			ReloadLoop,		// 39
			ReloadEnd,		// 40
			WaitReload,		// 41
			Pick,			// 42
			Dig,			// 43
			Carry, 			// 44
			LeadAnimal, 	// 45
			Push,			// 46
			ChopTree,		// 47
			Farm,			// 48
			PlantSeed,		// 49
			ChopWood,		// 50
			WalkBack,		// 51
			RowForwards,	// 52
			RowBackwards,	// 53
			Aim,			// 54
			AimLevel,		// 55
			FireLevel,		// 56
			// num
			Num,
		}

		/// <summary>
		/// Indices into Animations of the poses used to find a model's firing point.
		/// </summary>
		public enum PrimaryAnim { Attack = AnimAction.AttackCenter, Attack_Ready = AnimAction.Fire }

		// Simplified animation set for choosing sprites
		public enum SpriteAnim {
			AtEase,
			Ready,
			Die,
			Walk,
			Run,
			Fight,
			Shoot,
			/// <summary>
			/// Count of sprite states, seven, used to size SpriteAnimations.
			/// </summary>
			NumAnims
		}
		
		/// <summary>
		/// Taken from the Name attribute and used as the key in animSets; it stays null if the
		/// attribute is absent.
		/// </summary>
		public readonly string ID;
		/// <summary>
		/// Shared reference to a registered ActionSet, set only when the ActionSet attribute names
		/// one already read; CopyAndCheckTiming compares it by reference.
		/// </summary>
		public readonly ActionSet Actions;
		/// <summary>
		/// Indexed by SpriteAnim and filled by SetSpriteAnims; an entry stays null when the set has
		/// no animation for that state or for its fallbacks.
		/// </summary>
		public CoreAnimation[] SpriteAnimations;
		public CoreAnimation IdlePose;

		/// <summary>
		/// Only the name is stored here. It is resolved in CopyAndCheckAllTimings once all sets are
		/// read, so the target may appear later in the data.
		/// </summary>
		public string MatchTimingToSet;

		/// <summary>
		/// The actions an anim set is required to provide, with the pose each action starts from;
		/// it may extend an action set read earlier.
		/// </summary>
		public class ActionSet {
			public readonly string ID;
			/// <summary>
			/// True for each AnimAction the set declares, indexed by action value.
			/// </summary>
			public readonly bool[] Actions = new bool[(int)AnimAction.Num];
			/// <summary>
			/// Stays None unless a StartFrom attribute or an extended set supplies a pose.
			/// </summary>
			public readonly BasePose[] DefaultBasePoses = new BasePose[(int)AnimAction.Num];

			public enum BasePose {
				None,
				Idle,
				Guard
			}

			/// <summary>
			/// Attributes are handled in document order, so if Extends comes before Name, any
			/// lookup error is reported with a null ID.
			/// </summary>
			public ActionSet(IXMLNode xr) {
				foreach(XMLAttribute at in xr.Attributes) {
					switch(at.name) {
					case "Name":
						ID = at.value;
						break;
					case "Extends":
						// Runs before any child element is read, so every DefaultBasePoses entry
						// is still None here and the base's poses are taken as they are. A
						// StartFrom on a child read later then overrides them.
						CopyFromBase(at.value);
						break;
					default:
						XmlErrorHelper.UnexpectedAttribute(at, "ActionSet "+ID);
						break;
					}
				}

				foreach(IXMLNode child in xr.Children) {
					if(child.type != XMLNodeType.Element) {
						continue;
					}

					switch(child.value) {
					case "Action":
						// Find returns the first match. The name is compared again to tell a real
						// match from what Find gives when no attribute matches, so an Action
						// without Name is skipped silently.
						XMLAttribute nameA = child.Attributes.Find(x => x.name=="Name");
						if(nameA.name == "Name") {
							string actionName = nameA.value.Replace(" ", string.Empty);
							// Enum.Parse throws for a name that is not an AnimAction member, which
							// aborts construction of this set.
							AnimSet.AnimAction ac = (AnimAction)Enum.Parse(typeof(AnimAction), actionName);
							Actions[(int)ac] = true;
							XMLAttribute baseA = child.Attributes.Find(x => x.name=="StartFrom");
							if(baseA.name == "StartFrom") {
								BasePose bp = (BasePose)Enum.Parse(typeof(BasePose), baseA.value);
								DefaultBasePoses[(int)ac] = bp;
							}
						}
						break;
					default:
						XmlErrorHelper.UnexpectedElement(child, "Action Set "+ID);
						break;
					}
				}

				// Builds a " : "-separated list of the enabled action names for the info log, e.g.
				// "Idle : Walk : ".
				string actions = string.Empty;
				for(int i = 0; i < Actions.Length; ++i) {
					if(Actions[i]) {
						actions += ((AnimAction)i).ToString() + " : ";
					}
				}
				MyDebug.Info("Animation", "Action Set " + ID + "\n" + actions);
			}

			/// <summary>
			/// Merges a set read earlier into this one. Each action the base enables is enabled
			/// here, and its base pose is copied only where this set still has None.
			/// </summary>
			private void CopyFromBase(string baseName) {
				// List.Find returns the first set with that ID, so a base must be read earlier,
				// and with duplicate IDs the earliest wins.
				ActionSet baseSet = ActionSets.Find(x => x.ID == baseName);
				if(baseSet == null) {
					XmlErrorHelper.UnknownReference(baseName, "Action Set", ID);
					return;
				}

				for(int i = 0; i < baseSet.Actions.Length; ++i) {
					if(baseSet.Actions[i]) {
						Actions[i] = true;
						if(DefaultBasePoses[i] == BasePose.None) {
							DefaultBasePoses[i] = baseSet.DefaultBasePoses[i];
						}
					}
				}
			}
		}

		/// <summary>
		/// The first animation read or inherited for each action; null means the set cannot do that
		/// action, as CanDo reports.
		/// </summary>
		public CoreAnimation[] Animations = new CoreAnimation[(int)AnimAction.Num];
		/// <summary>
		/// Null until a second animation is read for the same action; the list then holds every
		/// variant, including the one in Animations. For example, two Walk anims give Animations[4]
		/// = first and AnimationChoices[4] = [first, second].
		/// </summary>
		public List<CoreAnimation>[] AnimationChoices = new List<CoreAnimation>[(int)AnimAction.Num];
		
		/// <summary>
		/// The order below matters. The set's own animations are read first, and the base only
		/// fills slots still empty. The completeness check then sees the merged result, and start
		/// poses and sprite entries are derived last from the final tables.
		/// </summary>
		public AnimSet(IXMLNode node) {
			string baseSet = null;
			foreach(XMLAttribute at in node.Attributes) {
				switch(at.name) {
				case "Name":
					ID = at.value;
					break;
				case "Base":
					baseSet = at.value;
					break;
				// Later steps in this constructor read Actions.Actions and
				// Actions.DefaultBasePoses, so the node is expected to name an action set that was
				// read earlier.
				case "ActionSet":
					ActionSet act = ActionSets.Find(x => x.ID == at.value );
					if(act != null) {
						Actions = act;
					} else {
						XmlErrorHelper.UnknownReference(at.value, "Action Set", ID);
					}
					break;
				case "MatchTiming":
					MatchTimingToSet = at.value;					
					break;
				default:
					XmlErrorHelper.UnexpectedAttribute(at, "AnimSet "+ID);
					break;
				}
			}

			foreach(IXMLNode child in node.Children) {
				if(child.type != XMLNodeType.Element) {
					continue;
				}

				switch(child.value) {
				case "Anim":
					ReadAnim(child);
					break;
				default:
					XmlErrorHelper.UnexpectedElement(child, "Anim Set " + ID);
					break;
				}
			}

			// The base must already be in animSets, which only holds sets whose construction has
			// finished, so a base has to come before this set in the data.
			if(baseSet != null) { AddAnimsFromBase(baseSet); }
			// Reports, without stopping, each action the ActionSet enables that neither this set
			// nor its base supplies.
			for(int i = 0; i < (int)AnimAction.Num; ++i) {
				if(Actions.Actions[i] && Animations[i] == null) {
					MyDebug.Error("Animation",
						"Anim set " + ID + " missing anim for " + (AnimAction)i);
				}
			}
			
			SetDefaultStartAnims();
			IdlePose = Animations[(int)AnimAction.Idle];
			SetSpriteAnims();
		}

		/// <summary>
		/// Collapses the full action table to one animation per SpriteAnim, falling back where the
		/// preferred action is missing: Die uses DieForward, else DieLeft; Run uses Run, else Jog,
		/// else Walk.
		/// </summary>
		private void SetSpriteAnims() {
			CoreAnimation[] spriteAnim = new CoreAnimation[(int)SpriteAnim.NumAnims];

			// At ease
			spriteAnim[(int)SpriteAnim.AtEase] = Animations[(int)AnimAction.Idle];
			// Death
			spriteAnim[(int)SpriteAnim.Die] = Animations[(int)AnimAction.DieForward];

			if(spriteAnim[(int)SpriteAnim.Die] == null) {
				spriteAnim[(int)SpriteAnim.Die] = Animations[(int)AnimAction.DieLeft];
			}
			// Combat
			spriteAnim[(int)SpriteAnim.Fight] = Animations[(int)AnimAction.AttackCenter];
			// Ready
			spriteAnim[(int)SpriteAnim.Ready] = Animations[(int)AnimAction.Guard];


			// Walk
			spriteAnim[(int)SpriteAnim.Walk] = Animations[(int)AnimAction.Walk];
			// Run
			spriteAnim[(int)SpriteAnim.Run] = Animations[(int)AnimAction.Run];
			// Shoot
			spriteAnim[(int)SpriteAnim.Shoot] = Animations[(int)AnimAction.Fire];

			// Make Run anim from Jog or Walk if it doesn't exist.
			if(spriteAnim[(int)SpriteAnim.Run] == null && spriteAnim[(int)SpriteAnim.Walk] != null) {
				// Only reached when Walk exists. A set with Walk and Jog but no Run gets Jog as
				// its Run sprite, and a set with neither Run nor Walk keeps Run null.
				spriteAnim[(int)SpriteAnim.Run] = Animations[(int)AnimAction.Jog];
				if(spriteAnim[(int)SpriteAnim.Run] == null) {
					spriteAnim[(int)SpriteAnim.Run] = Animations[(int)AnimAction.Walk];
				}
			}

			SpriteAnimations = spriteAnim;
		}

		// Dicts to use when reading anims
		static public readonly Dictionary<string, AnimSet> animSets = new Dictionary<string, AnimSet>();
		/// <summary>
		/// Registry of action sets in read order; the AnimSet and ActionSet constructors search it
		/// by ID, and no duplicate-ID check is made.
		/// </summary>
		static private readonly List<ActionSet> ActionSets = new List<ActionSet>();

		/// <summary>
		/// Runs once before the type is first used, so the sprite table exists before any lookup
		/// through GetDefaultSpriteAnimForAction.
		/// </summary>
		static AnimSet() {
			CreateActionToSpriteActionTable();
		}

		/// <summary>
		/// Reading must finish before timings are matched, because MatchTiming may name a set
		/// defined later in the data.
		/// </summary>
		public static void LoadData() {
			ReadDataFromResource( "XML/AnimationSet" );
			CopyAndCheckAllTimings();
		}

		public static bool ReadDataFromResource(string resourceName)  {
			return ResourceManager.ReadXmlFile(resourceName, ReadTopLevelElement);
		}
			

		/// <summary>
		/// Callback for each top-level XML element; it returns false for element names other than
		/// ActionSet and AnimSet.
		/// </summary>
		private static bool ReadTopLevelElement(IXMLNode node) {
			bool readSomething = false;
			switch(node.value) {
			case "ActionSet": {
					ActionSet actionSet = new ActionSet(node);
					ActionSets.Add(actionSet);						
					readSomething = true;
					break;
				}
			case "AnimSet": {
					AnimSet animSet = new AnimSet(node);
					// The set is fully constructed before the duplicate test. A duplicate is built
					// and then discarded, while the first set with that ID stays registered.
					if(animSets.ContainsKey(animSet.ID)) {
						MyDebug.Error("Animation", "Duplicate animation set name "+animSet.ID);
					} else {
						animSets.Add(animSet.ID, animSet);
					}
					readSomething = true;
					break;
				}
			}

			return readSomething;
		}

		/// <summary>
		/// Reads one Anim element. Action selects the slot and Name looks up the animation in
		/// AnimationManager. Optional TriggerTime1 to TriggerTime4 and Sound attributes are written
		/// onto that animation object.
		/// </summary>
		private void ReadAnim(IXMLNode el) {
			XMLAttribute actionAt = el.Attributes.Find(x => x.name == "Action");
			if(actionAt.name == "Action") {
				string actionName = actionAt.value;
				actionName = actionName.Replace(" ", string.Empty);

				// Spaces are stripped first, as in ActionSet, and an unknown action name makes
				// Enum.Parse throw.
				AnimAction ac = (AnimAction)(int)Enum.Parse(typeof(AnimAction), actionName);
				int index = (int)ac;
			
				XMLAttribute nameAt = el.Attributes.Find(x => x.name == "Name");
				CoreAnimation anim = AnimationManager.GetAnimFromID(nameAt.value);

				// An unknown animation name is reported and the element is ignored, leaving the
				// slot unchanged.
				if(anim == null) {
					XmlErrorHelper.UnknownReference(nameAt.value, "Animation", ID);
					return;
				}

				if(Animations[index] == null) {
					Animations[index] = anim;
				} else {
					// The list is created lazily and seeded with the existing primary, so it
					// always lists every variant; Animations[index] keeps the first one.
					if(AnimationChoices[index] == null) {
						AnimationChoices[index] = new List<CoreAnimation>();
						AnimationChoices[index].Add(Animations[index]);
					}
					AnimationChoices[index].Add(anim);
				}

				// Trigger indices are 1-based. Each attribute that is present is parsed as a float
				// and stored on the animation; absent ones leave it untouched.
				XMLAttribute trigger1At = el.Attributes.Find(x => x.name == "TriggerTime1");
				if(trigger1At.name == "TriggerTime1") {
					anim.SetTriggerTime(1, XmlHelper.ParseFloat(trigger1At.value));
				}
				XMLAttribute trigger2At = el.Attributes.Find(x => x.name == "TriggerTime2");
				if(trigger2At.name == "TriggerTime2") {
					anim.SetTriggerTime(2, XmlHelper.ParseFloat(trigger2At.value));
				}
				XMLAttribute trigger3At = el.Attributes.Find(x => x.name == "TriggerTime3");
				if(trigger3At.name == "TriggerTime3") {
					anim.SetTriggerTime(3, XmlHelper.ParseFloat(trigger3At.value));
				}
				XMLAttribute trigger4At = el.Attributes.Find(x => x.name == "TriggerTime4");
				if(trigger4At.name == "TriggerTime4") {
					anim.SetTriggerTime(4, XmlHelper.ParseFloat(trigger4At.value));
				}

				XMLAttribute soundAt = el.Attributes.Find(x => x.name == "Sound");
				if(soundAt.name == "Sound") {
					anim.SoundSet = soundAt.value;
				}
			}
		}
		/// <summary>
		/// Gives every animation for every action its start pose, covering all variants when a
		/// choice list exists rather than only the primary.
		/// </summary>
		void SetDefaultStartAnims() {
			for(int i = 0; i < (int)AnimAction.Num; ++i) {
				if(AnimationChoices[i] == null) {
					if(Animations[i] != null) {
						SetDefaultStartAnim(Animations[i], (AnimAction)i);
					}
				} else {
					foreach(CoreAnimation anim in AnimationChoices[i]) {
						SetDefaultStartAnim(anim, (AnimAction)i);
					}
				}
			}
		}

		/// <summary>
		/// Reads the action's DefaultBasePoses entry from the ActionSet. For Idle or Guard it adds
		/// this set's own Idle or Guard animation as a start pose; None does nothing, and a missing
		/// pose animation is only logged.
		/// </summary>
		void SetDefaultStartAnim(CoreAnimation anim, AnimAction ac) {
			int aci = (int)ac;
			CoreAnimation pose = null;

			if(Actions.DefaultBasePoses[aci] != ActionSet.BasePose.None) {
				switch(Actions.DefaultBasePoses[aci]) {
				case ActionSet.BasePose.Idle: {
						CoreAnimation idle = Animations[(int)AnimAction.Idle];
						if(idle == null) {
							MyDebug.Error("Animation", "Idle not set for base pose "+anim.Name);
						} else {
							pose = idle;
						}
					} break;
				case ActionSet.BasePose.Guard: {
						CoreAnimation guard = Animations[(int)AnimAction.Guard];
						if(guard == null) {
							MyDebug.Error("Animation", "Guard not set for base pose "+anim.Name);
						} else {
							pose = guard;
						}
					} break;
				default:
					MyDebug.Warning("Animation", "Unhandled BasePose "+Actions.DefaultBasePoses[aci]);
					break;
				}

				if(pose != null) {
					anim.AddStartPose(pose);
					MyDebug.Info("Animation", anim.Name+ " Start pose = "+pose.Name);
				}
			}
		}

		/// <summary>
		/// Fills only the slots this set left empty. A slot the set defines itself keeps its own
		/// primary and choices, and the base's variants are ignored for it.
		/// </summary>
		void AddAnimsFromBase(string baseName) {
			AnimSet baseAnimSet = null;
			if(animSets.TryGetValue(baseName, out baseAnimSet)) {
				for(int i = 0; i < (int)AnimAction.Num; ++i) {
					if(Animations[i] == null) {
						Animations[i] = baseAnimSet.Animations[i];
						if(baseAnimSet.AnimationChoices[i] != null) {
							// Copies the list so that variants added to this set later do not
							// change the base's list.
							AnimationChoices[i] = new List<CoreAnimation>(baseAnimSet.AnimationChoices[i]);
						}
					}
				}
			} else {
				XmlErrorHelper.UnknownReference(baseName, "AnimSet", ID);
			}
		}

		/// <summary>
		/// Table lookup built by CreateActionToSpriteActionTable. It is independent of any set, so
		/// the chosen entry may still be null in a given set's SpriteAnimations.
		/// </summary>
		internal static SpriteAnim GetDefaultSpriteAnimForAction(AnimAction ac) {
			return actionToSpriteAction[(int)ac];
		}

		public bool CanDo(AnimAction ac) {
			return Animations[(int)ac] != null;
		}

		/// <summary>
		/// Logs an error and returns null for an unknown name, so callers must handle null.
		/// </summary>
		public static AnimSet GetSet(string name) {
			AnimSet set = null;
			if(animSets.TryGetValue(name, out set)) {
				return set;
			} else {
				MyDebug.Error("Animation", "Animation set not found " + name);
				return null;
			}
		}

		/// <summary>
		/// Looks up the set registered as name plus " F" and, unlike GetSet, returns null without
		/// logging when it is absent.
		/// </summary>
		public static AnimSet GetSetWithFacialAnims(string name) {
			name = name + " F";
			AnimSet set = null;
			if(animSets.TryGetValue(name, out set)) {
				return set;
			}
			return null;			
		}

		/// <summary>
		/// Removes everything up to and including the first underscore: "Knight_Walk" becomes
		/// "Walk", "a_b_c" becomes "b_c", and a name without an underscore comes back unchanged.
		/// </summary>
		internal static string StripPrefix(string animName) {
			int underscore = animName.IndexOf('_');
			if(underscore == -1) {
				return animName;
			}
			return animName.Substring(underscore + 1);
		}

		static private SpriteAnim[] actionToSpriteAction;

		/// <summary>
		/// Every action defaults to AtEase, so actions not listed below, such as Taunt, Pick, Dig,
		/// KnockBack, ChargeAttack, Aim and FireLevel, use the at-ease sprite.
		/// </summary>
		static void CreateActionToSpriteActionTable() {
			// Initialize to At Ease
			actionToSpriteAction = new SpriteAnim[(int)AnimSet.AnimAction.Num];
			for(int i = 0; i < (int)AnimSet.AnimAction.Num; ++i) {
				actionToSpriteAction[i] = SpriteAnim.AtEase;
			}

			actionToSpriteAction[(int)AnimSet.AnimAction.WalkShielded] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.Walk] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.WalkBack] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.Shuffle] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.TurnLeft90] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.TurnRight90] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.Turn180] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.Push] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.Carry] = SpriteAnim.Walk;
			actionToSpriteAction[(int)AnimSet.AnimAction.LeadAnimal] = SpriteAnim.Walk;
			
			actionToSpriteAction[(int)AnimSet.AnimAction.Jog] = SpriteAnim.Run;
			actionToSpriteAction[(int)AnimSet.AnimAction.Charge] = SpriteAnim.Run;
			actionToSpriteAction[(int)AnimSet.AnimAction.Run] = SpriteAnim.Run;
			
			actionToSpriteAction[(int)AnimSet.AnimAction.Guard] = SpriteAnim.Ready;
			actionToSpriteAction[(int)AnimSet.AnimAction.Block] = SpriteAnim.Ready;
			actionToSpriteAction[(int)AnimSet.AnimAction.BlockLeft] = SpriteAnim.Ready;
			actionToSpriteAction[(int)AnimSet.AnimAction.BlockRight] = SpriteAnim.Ready;
			actionToSpriteAction[(int)AnimSet.AnimAction.BlockHigh] = SpriteAnim.Ready;

			actionToSpriteAction[(int)AnimSet.AnimAction.AttackCenter] = SpriteAnim.Fight;
			actionToSpriteAction[(int)AnimSet.AnimAction.AttackLeft] = SpriteAnim.Fight;
			actionToSpriteAction[(int)AnimSet.AnimAction.AttackRight] = SpriteAnim.Fight;
			actionToSpriteAction[(int)AnimSet.AnimAction.AttackDownLeft] = SpriteAnim.Fight;
			actionToSpriteAction[(int)AnimSet.AnimAction.AttackDownRight] = SpriteAnim.Fight;
			actionToSpriteAction[(int)AnimSet.AnimAction.WeaponDrill] = SpriteAnim.Fight;
			actionToSpriteAction[(int)AnimSet.AnimAction.ChopCenter] = SpriteAnim.Fight;
			actionToSpriteAction[(int)AnimSet.AnimAction.ChopLeft] = SpriteAnim.Fight;
			actionToSpriteAction[(int)AnimSet.AnimAction.ChopRight] = SpriteAnim.Fight;

			actionToSpriteAction[(int)AnimSet.AnimAction.DieForward] = SpriteAnim.Die;
			actionToSpriteAction[(int)AnimSet.AnimAction.DieLeft] = SpriteAnim.Die;
			actionToSpriteAction[(int)AnimSet.AnimAction.DieRight] = SpriteAnim.Die;
			actionToSpriteAction[(int)AnimSet.AnimAction.DieBack] = SpriteAnim.Die;

			actionToSpriteAction[(int)AnimSet.AnimAction.Fire] = SpriteAnim.Shoot;
			actionToSpriteAction[(int)AnimSet.AnimAction.FireLeft] = SpriteAnim.Shoot;
			actionToSpriteAction[(int)AnimSet.AnimAction.FireRight] = SpriteAnim.Shoot;
			actionToSpriteAction[(int)AnimSet.AnimAction.Reload] = SpriteAnim.Shoot;
			actionToSpriteAction[(int)AnimSet.AnimAction.ReloadLeft] = SpriteAnim.Shoot;
			actionToSpriteAction[(int)AnimSet.AnimAction.ReloadRight] = SpriteAnim.Shoot;
			actionToSpriteAction[(int)AnimSet.AnimAction.ReloadLoop] = SpriteAnim.Shoot;
			actionToSpriteAction[(int)AnimSet.AnimAction.ReloadEnd] = SpriteAnim.Shoot;

			actionToSpriteAction[(int)AnimSet.AnimAction.RowForwards] = SpriteAnim.Ready;
			actionToSpriteAction[(int)AnimSet.AnimAction.RowBackwards] = SpriteAnim.Ready;
		}

		/// <summary>
		/// GetSet already logs for an unknown name, so a bad MatchTiming reference produces two
		/// errors and that set is skipped.
		/// </summary>
		static void CopyAndCheckAllTimings() {
			foreach(AnimSet set in animSets.Values) {
				if(set.MatchTimingToSet != null) {
					AnimSet other = GetSet(set.MatchTimingToSet);
					if(other == null) {
						MyDebug.Error("Animation", set.ID + " matches timings to non existant set " + set.MatchTimingToSet);
						continue;
					}
					set.CopyAndCheckTiming(other);
				}
			}
		}

		/// <summary>
		/// Both sets must share the same ActionSet instance. For each action, variant lists are
		/// paired by position and must have equal length; otherwise the primary animations are
		/// paired.
		/// </summary>
		void CopyAndCheckTiming(AnimSet matchSet) {
			if(Actions != matchSet.Actions) {
				MyDebug.Error("Animation", ID + " attempts to match timings to set with differernt action set");
				return;
			}

			for(int i = 0; i < Animations.Length; ++i) {
				// Match timing for lists first
				List<CoreAnimation> thisAnimsList = AnimationChoices[i];
				List<CoreAnimation> matchAnimsList = matchSet.AnimationChoices[i];
				
				if(thisAnimsList != null) {
					// On a count mismatch nothing is copied for this action; only the error is
					// logged.
					if(matchAnimsList == null || thisAnimsList.Count != matchAnimsList.Count) {
						MyDebug.Error("Animation", ID + " has different number of anims to " + matchSet.ID + " for action " + (AnimAction)i);
					} else {
						for(int l = 0; l < thisAnimsList.Count; ++l) {
							CoreAnimation thisAnim = thisAnimsList[l];
							CoreAnimation matchAnim = matchAnimsList[l];
							CopyAndCheckAnimTiming(thisAnim, matchAnim);
						}
					}
				} else if(Animations[i] != null) {
					// Reached when this set has a single animation; if the matching set has
					// variants, its primary, the first variant, is the partner.
					CoreAnimation thisAnim = Animations[i];
					CoreAnimation matchAnim = matchSet.Animations[i];
					CopyAndCheckAnimTiming(thisAnim, matchAnim);
				}
			}
		}

		/// <summary>
		/// Makes thisAnim agree with matchAnim in this order: duration, root translation, root
		/// rotation, trigger times. Small differences are logged as info and larger ones as errors,
		/// but the value is overwritten in both cases.
		/// </summary>
		void CopyAndCheckAnimTiming(CoreAnimation thisAnim, CoreAnimation matchAnim) {
			if(matchAnim == null) {
				MyDebug.Error("Animation", thisAnim.Name + " in set " + ID + " has no corresponding anim in matching set");
				return;
			}

			// Example: 1.00 against 1.01 differs by 0.01, under 0.02, so it is only info, while
			// 1.00 against 1.10 is an error. Either way, translation and rotation are re-applied
			// over the new duration before being compared below.
			if(thisAnim.Duration != matchAnim.Duration) {
				float diff = thisAnim.Duration - matchAnim.Duration;
				if(UnityEngine.Mathf.Abs(diff) < 0.02f) {
					MyDebug.Info("Animation", thisAnim.Name + " duration doesn't match " + matchAnim.Name +
						" " + thisAnim.Duration + " to " + matchAnim.Duration);
				} else {
					MyDebug.Error("Animation", thisAnim.Name + " duration doesn't match " + matchAnim.Name +
						" " + thisAnim.Duration + " to " + matchAnim.Duration);
				}
				thisAnim.Duration = matchAnim.Duration;
				thisAnim.SetGlobalTranslation(thisAnim.RootLinearTranslation, thisAnim.Duration);
				thisAnim.SetGlobalYRotation(thisAnim.RootLinearRotation, thisAnim.Duration);
			}

			// Unity's Vector3 inequality already ignores tiny differences. Beyond that, a
			// difference shorter than 0.01 is only info, and the partner's translation is applied
			// over the current duration either way.
			if(thisAnim.RootLinearTranslation != matchAnim.RootLinearTranslation) {
				UnityEngine.Vector3 diff = thisAnim.RootLinearTranslation - matchAnim.RootLinearTranslation;
				if(UnityEngine.Mathf.Abs(diff.magnitude) < 0.01f) {
					MyDebug.Info("Animation", thisAnim.Name + " linear translation doesn't match " + matchAnim.Name +
						" " + thisAnim.RootLinearTranslation + " to " + matchAnim.RootLinearTranslation);
				} else {
					MyDebug.Error("Animation", thisAnim.Name + " linear translation doesn't match " + matchAnim.Name +
						" " + thisAnim.RootLinearTranslation + " to " + matchAnim.RootLinearTranslation);
				}
				thisAnim.SetGlobalTranslation(matchAnim.RootLinearTranslation, thisAnim.Duration);
			}
			
			// A difference under 1 is info only; in both cases the partner's rotation is applied
			// over the possibly updated duration.
			if(thisAnim.RootLinearRotation != matchAnim.RootLinearRotation) {
				float diff = thisAnim.RootLinearRotation - matchAnim.RootLinearRotation;
				if(UnityEngine.Mathf.Abs(diff) < 1f) {
					MyDebug.Info("Animation", thisAnim.Name + " linear rotation doesn't match " + matchAnim.Name +
						" " + thisAnim.RootLinearRotation + " to " + matchAnim.RootLinearRotation);
				} else {
					MyDebug.Error("Animation", thisAnim.Name + " linear rotation doesn't match " + matchAnim.Name +
						" " + thisAnim.RootLinearRotation + " to " + matchAnim.RootLinearRotation);
				}
				thisAnim.SetGlobalYRotation(matchAnim.RootLinearRotation, thisAnim.Duration);
			}

			// Trigger times are copied only when this animation has none. When the counts differ
			// the error below is logged as well, and if this one already has some, nothing is
			// copied.
			if(thisAnim.NumTriggerTimes != matchAnim.NumTriggerTimes) {
				if(thisAnim.NumTriggerTimes == 0) {
					for(int i = 1; i<=matchAnim.NumTriggerTimes; ++i) {
						thisAnim.SetTriggerTime(i, matchAnim.GetTriggerTime(i));
					}
					MyDebug.Info("Animation", "Copying trigger times " + matchAnim.Name + " to " + thisAnim.Name);
				}
				MyDebug.Error("Animation", "Number of trigger times different between " + thisAnim.Name + " and " + matchAnim.Name);
			} else {
				// With equal counts, each time is overwritten with the partner's; e.g. 0.505
				// against 0.5 differs by 0.005 and logs info only.
				for(int i = 1; i <= thisAnim.NumTriggerTimes; ++i) {
					float thisTime = thisAnim.GetTriggerTime(i);
					float matchTime = matchAnim.GetTriggerTime(i);
					if(thisTime != matchTime) {
						float diff = thisTime - matchTime;
						if(UnityEngine.Mathf.Abs(diff) < 0.01) {
							MyDebug.Info("Animation", thisAnim.Name + " triger time " + i.ToString() + " doesn't match " + matchAnim.Name + " " + thisTime + " to " + matchTime);
						} else {
							MyDebug.Error("Animation", thisAnim.Name + " triger time " + i.ToString() + " doesn't match " + matchAnim.Name + " " + thisTime + " to " + matchTime);
						}
					}
					thisAnim.SetTriggerTime(i, matchTime);
				}
			}
		}
	}
}
