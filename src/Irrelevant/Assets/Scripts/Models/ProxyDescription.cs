/*
 * Builds proxy definitions from XML nodes and stores them in a static dictionary keyed by prefab
 * name. `AddProxy` chooses a subclass from the node's element name, and each subclass constructor
 * reads its own attributes and children. Lookups try the exact name first, then the part after the
 * first slash. Environment and ambient proxies keep weighted random pickers, and banner and
 * particle proxies create scene objects. A small cache also hands out one lazily loaded
 * building-prefab description per name.
 */
using System.Collections.Generic;

using UnityEngine;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.Models {

  /// <summary>
  /// The private constructor means instances come only from `GetDescriptionPrefabName`, which keeps
  /// one description per prefab name.
  /// </summary>
  internal class ExternalBuildingDescription {
    public string PrefabName;

    private GameObject prefab;

    private ExternalBuildingDescription(string pfName) {
      PrefabName = pfName;
    }

    /// <summary>
    /// Loads the prefab on first use. If loading fails, it logs, returns null and tries again on
    /// the next call, because `prefab` is still null.
    /// </summary>
    public GameObject GetPrefab() {
      if (prefab == null) {
        prefab = Resources.Load(PrefabName) as GameObject;
        if (prefab == null)
          MyDebug.Error("Resources", "Unable to load ext building prefab " + PrefabName);
      }

      return prefab;
    }

    private static List<ExternalBuildingDescription> descriptions = new List<ExternalBuildingDescription>();
    /// <summary>
    /// Linear search by name, creating and caching a new description on a miss.
    /// </summary>
    public static ExternalBuildingDescription GetDescriptionPrefabName(string pfName) {
      ExternalBuildingDescription desc = descriptions.Find(x => x.PrefabName == pfName);
      if (desc == null) {
        desc = new ExternalBuildingDescription(pfName);
        descriptions.Add(desc);
      }
      return desc;
    }
  }
  

  public abstract class ProxyDescription {
    public static readonly Dictionary<string,ProxyDescription> Proxies = new Dictionary<string, ProxyDescription>();
    public string PrefabName { get; protected set; }

    protected ProxyDescription() {}
   
    /// <summary>
    /// Chooses the subclass from the element name. If a prefab name is already registered, it
    /// reports a data error and keeps the first definition.
    /// </summary>
    public static void AddProxy(IXMLNode node) {
      ProxyDescription proCheck = null;
      switch(node.value) {
      case "EnvProxy":
        proCheck = new EnvironmentProxy(node);
        break;
      case "AmbientProxy":
        proCheck = new AmbientProxy(node);
        break;
      case "BannerProxy":
        proCheck = new BannerProxy(node);
        break;
      case "ParticleProxy":
        proCheck = new ParticleProxy(node);
        break;
      case "BridgeProxy":
        proCheck = new BridgeProxy(node);
        break;
      case "WallProxy":
        proCheck = new WallProxy(node);
        break;
      case "PositionProxy":
        proCheck = new PositionProxy(node);
        break;
      case "StatusProxy":
        proCheck = new StatusProxy(node);
        break;
      case "SlotProxy":
        proCheck = new BuildingSlotProxy(node);
        break;
      case "GeneralProxy":
        proCheck = new GeneralProxy(node);
        break;
      default:
        MyDebug.Assert(false, "Unknown proxy object type " + node.value);
        break;
      }

      MyDebug.Assert(proCheck != null, "Null proxy object created " + node.value);
      if (Proxies.ContainsKey(proCheck.PrefabName))
        XmlErrorHelper.DataError(node, "Duplicate proxy " + proCheck.PrefabName);
      else
        Proxies.Add(proCheck.PrefabName, proCheck);
    }

    /// <summary>
    /// Tries the exact name, then the text after the first slash only: "a/b/c" falls back to "b/c".
    /// Returns null when neither is registered.
    /// </summary>
    public static ProxyDescription GetProxyDescription(string prefabName) {
      ProxyDescription pro;
      if (Proxies.TryGetValue(prefabName, out pro))
        return pro;
      int pos = prefabName.IndexOf("/");
      if (pos != -1) {
        string newName = prefabName.Substring(pos + 1);
        if (Proxies.TryGetValue(newName, out pro))
          return pro;
      }
      return null;
    }
  }


  /// <summary>
  /// Holds, per climate index, either one fixed item or a weighted picker. A default climate fills
  /// in for climates with no entry.
  /// </summary>
  class EnvironmentProxy : ProxyDescription  {
    public EnvironmentProxy(IXMLNode node) {
      // Both arrays are sized from the number of climate types when the proxy is built and are
      // indexed by climate index.
      singleItems = new EnvironmentItemType[ClimateType.Types.Count];
      pickers = new Neutronium.RandomList<EnvironmentItemType>[ClimateType.Types.Count];
      foreach (XMLAttribute at in node.Attributes) {
        switch (at.name) {
          case "Prefab":
            PrefabName = at.value;
            break;
          default:
            XmlErrorHelper.UnexpectedAttribute(at, "EnvProxy");
            break;
        }
      }

      foreach (IXMLNode child in node.Children) {
        switch (child.value) {
          case "Climate":
            ReadClimate(child);
            break;
          default:
            XmlErrorHelper.UnexpectedElement(child, "Environment Proxy " + PrefabName);
            break;
        }
      }

      // The default climate is the first index that has an entry, so entries only at index 2 make
      // it 2. With no entries at all it falls back to 0.
      while (defaultClimate < singleItems.Length && singleItems[defaultClimate] == null && pickers[defaultClimate] == null)
        defaultClimate ++;
      if (defaultClimate == singleItems.Length)
        defaultClimate = 0;
    }

    /// <summary>
    /// Reads one Climate element. Its items go into a single slot or a picker for that climate.
    /// </summary>
    private void ReadClimate(IXMLNode node) {
      int cTypeIndex = -1;
      List<EnvironmentItemType> items = new List<EnvironmentItemType>();
      List<int> weights = new List<int>();

      foreach (XMLAttribute at in node.Attributes) {
        switch (at.name) {
          case "Name":
            cTypeIndex = ClimateType.Types.FindIndex(x => x.ID == at.value);
            MyDebug.Assert(cTypeIndex != -1, "Unknown climate type " + at.value + " in EnvProxy " + PrefabName);
            break;
          default:
            XmlErrorHelper.UnexpectedAttribute(at, "EnvProxy");
            break;
        }
      }
 
      foreach (IXMLNode child in node.Children) {
        switch (child.value) {
        case "Item":
          // Each Item names an environment item ID, with an optional Weight that defaults to 1.
          XMLAttribute itemAttr = child.Attributes.Find(x => x.name == "EnvItem");
          EnvironmentManager.IItem cand = EnvironmentItemType.Items.Find(x => x.ID == itemAttr.value);
          if (cand == null) {
            XmlErrorHelper.UnknownReference(itemAttr.value, "Environmental Item Type", "EnvProxy");
            break;
          }
          // Rejects items that are not plain environment items, so particle-system items cannot be
          // used here.
          if (!(cand is EnvironmentItemType))
            XmlErrorHelper.DataError(child, cand.ID + " is not a normal enviroment item (Particle systems not allowed");
          else {
            items.Add(cand as EnvironmentItemType);
            int weight = 1;
            int cImpInd = child.Attributes.FindIndex(x => x.name == "Weight");
            if (cImpInd != -1)
              weight = int.Parse(child.Attributes[cImpInd].value);
            weights.Add(weight);
          }
          break;
        default:
          XmlErrorHelper.UnexpectedElement(child, "Environment Proxy " + PrefabName);
          break;
        }
      }

      // Without a recognised climate name the parsed items are dropped.
      if (cTypeIndex == -1)
        return;
      // One item is stored directly and needs no random draw. Two or more build a weighted picker.
      if (items.Count == 0)
        MyDebug.Warning("No items for EnvProxy " + PrefabName);
      else if (items.Count == 1) 
        singleItems[cTypeIndex] = items[0];
      else {
        Neutronium.RandomList<EnvironmentItemType> lst = new Neutronium.RandomList<EnvironmentItemType>(items.Count);
        for (int i = 0; i < items.Count; i ++) 
          lst.AddItem(items[i], weights[i]);
        pickers[cTypeIndex] = lst;
      }
    }

    /// <summary>
    /// Checks the requested climate first and then the default climate. Each pick draws a number in
    /// [0, PickMax) and maps it through the weighted list. Returns null if neither climate has an
    /// entry.
    /// </summary>
    public EnvironmentItemType PickRandom (ClimateType ct, Neutronium.FastRandom rand) {
      int cIndex = ct.Index;

      if (singleItems[cIndex] != null)
        return singleItems[cIndex];
      if (pickers[cIndex] != null) {
        int t = rand.Range(pickers[cIndex].PickMax);
        return pickers[cIndex].Pick((uint)t);
      }

      if (singleItems[defaultClimate] != null)
        return singleItems[defaultClimate];
      if (pickers[defaultClimate] != null) {
        int t = rand.Range(pickers[defaultClimate].PickMax);
        return pickers[defaultClimate].Pick((uint)t);
      }
      return null;
    }

    /// <summary>
    /// Uses the same fallback order as `PickRandom`, but always returns the first item, which makes
    /// the result repeatable.
    /// </summary>
    public EnvironmentItemType FirstItem (ClimateType ct) {
      int cIndex = ct.Index;

      if (singleItems[cIndex] != null)
        return singleItems[cIndex];
      if (pickers[cIndex] != null) 
        return pickers[cIndex].GetItem(0);

      if (singleItems[defaultClimate] != null)
        return singleItems[defaultClimate];
      if (pickers[defaultClimate] != null) 
        return pickers[defaultClimate].GetItem(0);
      return null;
    }
  
    private EnvironmentItemType[] singleItems;
    private Neutronium.RandomList<EnvironmentItemType>[] pickers;
    private int defaultClimate = 0;
  }




  /// <summary>
  /// A single weighted item set with no split by climate.
  /// </summary>
  class AmbientProxy : ProxyDescription {
    public AmbientProxy(IXMLNode node) {
      List<Environment.AmbientCreatures.AmbientItem> items = new List<Environment.AmbientCreatures.AmbientItem>();
      List<int> weights = new List<int>();

      foreach (XMLAttribute at in node.Attributes) {
        switch (at.name) {
          case "Prefab":
            PrefabName = at.value;
            break;
          default:
            XmlErrorHelper.UnexpectedAttribute(at, "AmbientProxy");
            break;
        }
      }

      foreach (IXMLNode child in node.Children) {
        switch (child.value) {
          case "Item":
            XMLAttribute itemAttr = child.Attributes.Find(x => x.name == "Item");
            Environment.AmbientCreatures.AmbientItem cand = Environment.AmbientCreatures.AmbientItem.Items.Find(x => x.ID == itemAttr.value);
            if (cand == null)
              XmlErrorHelper.UnknownReference(itemAttr.value, "Ambient Item Type", "AmbientProxy");
            else {
              items.Add(cand);
              int weight = 1;
              int cImpInd = child.Attributes.FindIndex(x => x.name == "Weight");
              if (cImpInd != -1)
                weight = int.Parse(child.Attributes[cImpInd].value);
              weights.Add(weight);
            }
            break;
          default:
            XmlErrorHelper.UnexpectedElement(child, "Ambient Proxy " + PrefabName);
            break;
        }

      }

      // Exactly one item is kept as `soleItem`. Zero or several items go into a picker.
      if (items.Count == 1) 
        soleItem = items[0];
      else {
        picker = new Neutronium.RandomList<Environment.AmbientCreatures.AmbientItem>(items.Count);
        for (int i = 0; i < items.Count; i ++) 
          picker.AddItem(items[i], weights[i]);
      }
    }


    /// <summary>
    /// Returns the sole item without drawing. Otherwise it draws in [0, PickMax) and picks by
    /// weight.
    /// </summary>
    public Environment.AmbientCreatures.AmbientItem PickRandom (Neutronium.FastRandom rand) {
      if (soleItem != null)
        return soleItem;
      int t = rand.Range(picker.PickMax);
      return picker.Pick((uint)t);
    }
    private Environment.AmbientCreatures.AmbientItem soleItem;
    private Neutronium.RandomList<Environment.AmbientCreatures.AmbientItem> picker;
  }


  /// <summary>
  /// `Scale` stays at the float default of 0 when the Scale attribute is missing.
  /// </summary>
  class BannerProxy : ProxyDescription {
    public readonly string BannerName;
    public readonly float Scale;

    public BannerProxy(IXMLNode node) {
      foreach (XMLAttribute at in node.Attributes) {
        switch (at.name) {
          case "Prefab":
            PrefabName = at.value;
            break;
          case "BannerName":
            BannerName = at.value;
            break;
          case "Scale":
            Scale = XmlHelper.ParseFloat(at.value);
            break;
          default:
            XmlErrorHelper.UnexpectedAttribute(at, "BannerProxy");
            break;
        }
      }
    }
    /// <summary>
    /// Allocates a unit or mini banner for the player, places it at `pos` with the fixed
    /// orientation from `OrientBanner(0)`, and scales it evenly.
    /// </summary>
    public GameObject Create(CoreGame.Players.Player p, Vector3 pos) {
      GameObject go = Banners.AllocateUnitOrMiniBanner(p, BannerName);
      go.transform.position = pos;
      go.transform.rotation = Banners.OrientBanner(0);
      go.transform.localScale = new Vector3(Scale, Scale, Scale);
      return go;
    }
  }


  class ParticleProxy : ProxyDescription {
    public enum EffectUse {Default, Destroyed}
    
    public EffectUse Use = EffectUse.Default;
    public readonly string ParticlePrefabName;
    public readonly string SoundName;

    public ParticleProxy(IXMLNode node) {
      foreach (XMLAttribute at in node.Attributes) {
        switch (at.name) {
        case "Prefab":
          PrefabName = at.value;
          break;
        case "ParticlePrefab":
          ParticlePrefabName = at.value;
          break;
        case "Use":
          // `Enum.Parse` is case-sensitive and throws on a value that is not an `EffectUse` name.
          Use = (EffectUse)System.Enum.Parse(typeof(EffectUse), at.value);
          break;
        case "Sound":
          SoundName = at.value;
          break;
        default:
          XmlErrorHelper.UnexpectedAttribute(at, "ParticleProxy");
          break;
        }
      }
    }

    /// <summary>
    /// Loads the particle prefab through `Resources.Load` on every call and instantiates it at
    /// `pos` with no rotation.
    /// </summary>
    public GameObject Create(Vector3 pos) {
      GameObject pf = Resources.Load(ParticlePrefabName) as GameObject;
      GameObject part = Object.Instantiate(pf, pos, Quaternion.identity) as GameObject;

      return part;
    }
  }

}
