/*
 * Keeps a list of capabilities in which each CapabilityType appears once, as long as entries go
 * through this class's own Add. That Add merges a repeat entry: cumulative types sum their levels,
 * and other types keep the higher level. Lists are filled from XML through AddCapability, merged
 * with AddList, queried with Level and Has, and compared with GetImprovementsOn.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Neutronium;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	[System.Serializable]
	public class CapabilityList : List<Capability>
	{
		private CapabilityList() { }
		public CapabilityList(int reserve)
			: base(reserve)
		{ }
		/// <summary>
		/// Builds new Capability objects, so level changes made later through Add on this copy
		/// leave oldList's entries untouched.
		/// </summary>
		public CapabilityList(CapabilityList oldList)
		{
			foreach (Capability cap in oldList)
			{
				Add(new Capability(cap.Ability, cap.Level));
			}
		}

		public int Level(CapabilityType ct)
		{
			foreach (Capability cap in this)
			{
				if (cap.Ability == ct)
				{
					return cap.Level;
				}
			}
			return 0;
		}
		public bool Has(CapabilityType ct)
		{
			// A level of 0 or below counts as not having the capability.
			return Level(ct) >= 1;
		}
		/// <summary>
		/// Unknown names, and types whose Suitability shares no flag with suitableFor, are reported
		/// through XmlErrorHelper and not added.
		/// </summary>
		public void AddCapability(IXMLNode xr, CapabilityType.SuitableFor suitableFor)
		{
			var capType = xr.Attributes.Find(x => x.name == "Name");
			var capLevel = xr.Attributes.Find(x => x.name == "Level");
			int level = int.Parse(capLevel.value);
			var ability = CapabilityType.StringToType(capType.value);
			if (ability == null)
			{
				XmlErrorHelper.UnknownReference(capType.value, "Capability", "Capabilities");
			}
			else if ((ability.Suitability & suitableFor) == 0)
			{
				XmlErrorHelper.DataError(xr, "Capability unsuitable for type " + ability.ID);
			}
			else
			{
				Add(new Capability(ability, level));
			}
		}

		/// <summary>
		/// Hides List.Add rather than overriding it, so merging happens only through a
		/// CapabilityList reference. Example: cumulative 2 then 3 gives 5 before ClampMax against
		/// MaxLevel, while non-cumulative 2 then 3 keeps 3.
		/// </summary>
		public void Add(Capability newCap)
		{
			foreach (Capability cap in this)
			{
				if (cap.Ability == newCap.Ability)
				{
					if (cap.Ability.Cumulative)
					{
						int level = cap.Level + newCap.Level;
						Neutronium.Utils.ClampMax(ref level, cap.Ability.MaxLevel);
						cap.Level = level;
					}
					else if (newCap.Level > cap.Level)
					{
						cap.Level = newCap.Level;
					}
					return;
				}
			}
			base.Add(new Capability(newCap.Ability, newCap.Level));
		}
		public void AddList(CapabilityList other)
		{
			foreach (Capability cap in other)
			{
				Add(cap);
			}
		}

		/// <summary>
		/// Example: cumulative Mine Income 5 against 3 yields 2, and non-cumulative 4 against 2
		/// yields 4. Types absent from otherList come through whole, and equal or lower levels are
		/// left out.
		/// </summary>
		internal CapabilityList GetImprovementsOn(CapabilityList otherList)
		{
			var list = new CapabilityList(Count);
			foreach (Capability cap in this)
			{
				var ocap = otherList.Find(x => x.Ability == cap.Ability);
				if (ocap == null)
				{
					list.Add(new Capability(cap.Ability, cap.Level));
				}
				else
				{
					if (cap.Level > ocap.Level)
					{
						if (!cap.Ability.Cumulative)
						{
							list.Add(new Capability(cap.Ability, cap.Level));
						}
						else
						{
							int diff = cap.Level - ocap.Level;
							list.Add(new Capability(cap.Ability, diff));
						}
					}
				}
			}
			return list;
		}
	}
}
