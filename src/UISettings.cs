/*
 * Holds the UI colours, widths and prefab names as inspector fields, which the SaveInSettings
 * attribute stores under the "UI_" prefix. Start sets the static Instance, and other code reads
 * the values through it, as the two static tech-colour lookups at the end do. Update calls SetAll
 * every frame, but SetAll has an empty body, so nothing is sent to shaders. Colours are mixed:
 * Color32 fields hold bytes from 0 to 255, and Color fields hold floats from 0 to 1, written as a
 * byte divided by 255.
 */
using System;
using Irrelevant.Assets.Scripts.Settings;
using UnityEngine;

[Serializable]
[SaveInSettings("UI_")]
public class UISettings : MonoBehaviour
{
    static public UISettings Instance = null;

    [SaveInSettings] public Color32 colorUCard_Guard = new Color32(255, 211, 76, 255);
    [SaveInSettings] public Color32 colorUCard_Levy = new Color32(180, 140, 33, 255);
    [SaveInSettings] public Color32 colorUCard_Mercenary = new Color32(90, 167, 168, 255);
    [SaveInSettings] public Color32 colorUCard_Noble = new Color32(161, 37, 35, 255);
    [SaveInSettings] public Color32 colorUCard_Regular = new Color32(37, 90, 127, 255);
    /// <summary>
    /// This colour is nearly black: only the blue channel is set, to 20 out of 255.
    /// </summary>
    [SaveInSettings] public Color32 colorUCard_Special = new Color32(000, 000, 20, 255);
    [SaveInSettings] public Color32 colorUCard_Tribal = new Color32(80, 147, 54, 255);
    [SaveInSettings] public Color32 colorUCard_Leader = new Color32(202, 156, 20, 255);
    [SaveInSettings] public Color32 colorUCard_Armour1 = new Color32(223, 173, 32, 255);
    [SaveInSettings] public Color32 colorUCard_Armour2 = new Color32(220, 220, 220, 255);
    /// <summary>
    /// Armour3 uses the same RGB as colorUCard_Guard and colorBCard_Level1.
    /// </summary>
    [SaveInSettings] public Color32 colorUCard_Armour3 = new Color32(255, 211, 76, 255);
    [SaveInSettings]
    public Color32 colorFLine1 = new Color32(255, 210, 79, 255);
    [SaveInSettings]
    public Color32 colorFLine2 = new Color32(172, 31, 40, 255);
    [SaveInSettings]
    public Color32 colorFLine3 = new Color32(23, 109, 184, 255);
    [SaveInSettings]
    public Color32 colorFLine4 = new Color32(70, 173, 22, 255);
    [SaveInSettings]
    public Color32 colorBCard_Level1 = new Color32(255, 211, 76, 255);
    [SaveInSettings]
    public Color32 colorBCard_Level2 = new Color32(37, 90, 127, 255);
    [SaveInSettings]
    public Color32 colorBCard_Level3 = new Color32(161, 37, 35, 255);
    [SaveInSettings]
    public Color32 colorBCardFill_Level1 = new Color32(200, 150, 100, 255);
    [SaveInSettings]
    public Color32 colorBCardFill_Level2 = new Color32(100, 150, 200, 255);
    [SaveInSettings]
    public Color32 colorBCardFill_Level3 = new Color32(200, 100, 100, 255);
    /// <summary>
    /// "availabilty" is spelled this way in the field name. Because the field name is also the
    /// saved setting name, renaming it changes the key under which the value is stored.
    /// </summary>
    [SaveInSettings] public Color32 availabiltyIcon_Ok = new Color32(100, 255, 100, 255);
    [SaveInSettings] public Color32 availabiltyIcon_Used = new Color32(150, 150, 150, 255);

    [SaveInSettings]
    public Color32 Improvement_Available = new Color32(73, 124, 53, 255);
    [SaveInSettings]
    public Color32 Improvement_Queued = new Color32(231, 191, 64, 255);
    [SaveInSettings]
    public Color32 Improvement_Exists = new Color32(57, 103, 136, 255);
    [SaveInSettings]
    public Color32 Improvement_Stalled = new Color32(150, 150, 150, 255);

    [SaveInSettings] public Color32 LabourUseColour_Farming = new Color32(000, 255, 000, 255);
    [SaveInSettings] public Color32 LabourUseColour_Herding = new Color32(255, 255, 000, 255);
    [SaveInSettings] public Color32 LabourUseColour_Building = new Color32(000, 000, 255, 255);
    [SaveInSettings] public Color32 LabourUseColour_Military = new Color32(255, 000, 000, 255);
    [SaveInSettings] public Color32 LabourUseColour_Unemployed = new Color32(150, 150, 150, 255);

    [SaveInSettings] public float HexGridWidth = 3.0f;

    /// <summary>
    /// Both arrays start with two default Color32 entries, where every channel including alpha is
    /// 0, until the inspector or loaded settings fill them.
    /// </summary>
    [SaveInSettings] public Color32[] pathColors = new Color32[2];
    [SaveInSettings] public Color32[] inactivePathColors = new Color32[2];

    [SaveInSettings] public float pathRandomAdjustment = 8;

    [SaveInSettings] public float pathWidth = 24.0f;
    [SaveInSettings] public float pathScalingRatio = 4.0f;
    /// <summary>
    /// This array holds two camera heights, 500 and 2700, as a pair.
    /// </summary>
    [SaveInSettings] public float[] pathCameraControlHeights = new float[] {500.0f, 2700.0f};

    /// <summary>
    /// The prefab names default to empty strings and must be filled in the inspector or from loaded
    /// settings.
    /// </summary>
    [SaveInSettings] public string selectionMarkerPrefab = string.Empty;
    [SaveInSettings] public string pathMarkerPrefab = string.Empty;
    [SaveInSettings] public string successMarkerPrefab = string.Empty;
    [SaveInSettings] public string failedMarkerPrefab = string.Empty;

    [SaveInSettings] public float resourceIconMinScaling = 20f;
    [SaveInSettings] public float resourceIconMaxScaling = 80f;
    [SaveInSettings] public float resourceIconSize = 10f;

    /// <summary>
    /// Dividing a byte value by 255f gives a Color channel. For example, 128f / 255f is about
    /// 0.502. The three-argument Color constructor sets alpha to 1.
    /// </summary>
    [SaveInSettings] public Color PausedBattleBG = new Color(128f / 255f, 128f / 255f, 128f / 255f);

    [SaveInSettings] public Color PausedBattleFill = new Color(80f / 255f, 80f / 255f, 80f / 255f);

    [SaveInSettings] public Color PausedBattleSymbol = new Color(192f / 255f, 192f / 255f, 192f / 255f);

    [SaveInSettings] public Color ListSettlementDanger = new Color(84f / 255f, 23f / 255f, 20f / 255f);

    [SaveInSettings] public Color ListSettlementWarning = new Color(77f / 255f, 26f / 255f, 57f / 255f);

    [SaveInSettings] public Color ListSettlementNormal = new Color(23f / 255f, 84f / 255f, 20f / 255f);

    [SaveInSettings] public Color ListStackGarrison = new Color(99f / 255f, 34f / 255f, 70f / 255f);

    [SaveInSettings] public Color ListStackNaval = new Color(34f / 255f, 70f / 255f, 99f / 255f);

    [SaveInSettings] public Color ListStackLand = new Color(99f / 255f, 34f / 255f, 34f / 255f);

    /// <summary>
    /// The small, medium and large settlement colours repeat the RGB of colorBCard_Level1, Level2
    /// and Level3 in that order.
    /// </summary>
    [SaveInSettings] public Color32 ListSettlementSmall = new Color32(255, 211, 76, 255);

    [SaveInSettings] public Color32 ListSettlementMedium = new Color32(37, 90, 127, 255);

    [SaveInSettings] public Color32 ListSettlementLarge = new Color32(161, 37, 35, 255);

    [SaveInSettings] public Color ListMessageReadText = new Color(128f / 255f, 128f / 255f, 128f / 255f);

    [SaveInSettings] public Color ListMessageDefault = new Color(70f / 255f, 70f / 255f, 70f / 255f);

    [SaveInSettings] public Color ListMessageNews = new Color(151f / 255f, 51f / 255f, 105f / 255f);

    [SaveInSettings] public Color ListMessageBadNews = new Color(150f / 255f, 34f / 255f, 34f / 255f);

    [SaveInSettings] public Color ListMessageConstruction = new Color(99f / 255f, 34f / 255f, 70f / 255f);

    [SaveInSettings] public Color ListMessageTech = new Color(34f / 255f, 70f / 255f, 99f / 255f);

    [SaveInSettings] public Color ListMessageDiplomacy = new Color(99f / 255f, 34f / 255f, 99f / 255f);

    [SaveInSettings] public Color ListMessageBattle = new Color(99f / 255f, 34f / 255f, 34f / 255f);

    [SaveInSettings] public Color ListMessageEncounter = new Color(197f / 255f, 161f / 255f, 71f / 255f);

    [SaveInSettings] public Color TechPowerIcon = new Color(150f / 255f, 34f / 255f, 34f / 255f);

    [SaveInSettings] public Color TechCraftIcon = new Color(99f / 255f, 34f / 255f, 70f / 255f);

    [SaveInSettings] public Color TechThoughtIcon = new Color(34f / 255f, 70f / 255f, 99f / 255f);

    [SaveInSettings] public Color TechKnowledgeIcon = new Color(34f / 255f, 99f / 255f, 34f / 255f);

    [SaveInSettings] public Color TechAreaMilitaryColor = new Color(200f / 255f, 0f, 0f);

    [SaveInSettings] public Color TechAreaNavalColor = new Color(0f, 0f, 150f / 255f);

    [SaveInSettings] public Color TechAreaAgricultureColor = new Color(0f, 200f / 255f, 0f);

    [SaveInSettings] public Color TechAreaEconomyColor = new Color(200f / 255f, 200f / 255f, 0f);

    [SaveInSettings] public Color TechAreaCultureColor = new Color(150f / 255f, 150f / 255f, 150f / 255f);

    /// <summary>
    /// The int zeros convert to float 0, which gives opaque black.
    /// </summary>
    [SaveInSettings] public Color TechAreaAuthorityColor = new Color(000, 000, 000);

    [SaveInSettings] public Color TechPowerFill = new Color(185f / 255f, 110f / 255f, 110f / 255f);

    /// <summary>
    /// (128+26) is added as integers first, giving 154, and then divided by 255f, giving about
    /// 0.604. The same value appears in the Thought and Knowledge fills below, each time in a
    /// different channel.
    /// </summary>
    [SaveInSettings] public Color TechCraftFill = new Color((128+26) / 255f, 110f / 255f, 130f / 255f);

    [SaveInSettings] public Color TechThoughtFill = new Color(110f / 255f, 130f / 255f, (128+26) / 255f);

    [SaveInSettings] public Color TechKnowledgeFill = new Color(110f / 255f, (128+26) / 255f, 110f / 255f);

    [SaveInSettings] public Color TechCardTabBonusColor = new Color(55f / 255f, 109f / 255f, 54f / 255f);
    
    [SaveInSettings] public Color TechCardTabPenaltyColor = new Color(109f / 255f, 55f / 255f, 54f / 255f);

    [SaveInSettings] public Color TechCardTabNeutralColor = new Color(100f / 255f, 100f / 255f, 100f / 255f);

    [SaveInSettings] public float TerritoryBorderWidth = 20f;

    [SaveInSettings] public float InternalTerritoryBorderWidth = 10f;

    [SaveInSettings] public float TerritoryBorderCurveRadius = 24f;

    [SaveInSettings] public float TradeRouteWidth = 3f;

    [SaveInSettings] public float RoadWidth = 3f;

    /// <summary>
    /// C# integer literals with leading zeros are decimal, not octal. So 064 is 64, and 093 and 09
    /// below are 93 and 9.
    /// </summary>
    [SaveInSettings] public Color32 TextColor_Own = new Color32(229, 189, 064, 255);

    [SaveInSettings] public Color32 TextColor_Enemy = new Color32(223, 46, 46, 255);

    [SaveInSettings] public Color32 TextColor_Friendly = new Color32(093, 159, 68, 255);

    [SaveInSettings] public Color32 TextColor_Overlord = new Color32(09, 162, 122, 255);

    [SaveInSettings] public Color32 TextColor_Vassal = new Color32(162, 198, 09, 255);

    [SaveInSettings] public Color32 TextColor_Emperor = new Color32(229, 229, 126, 255);

    [SaveInSettings] public Color32 TextColor_Neutral = new Color32(172, 172, 172, 255);

    /// <summary>
    /// The obligation header colour is an orange made from RGB 223, 95 and 10.
    /// </summary>
    [SaveInSettings] public Color32 ObligationHeaderColor = new Color32(223, 095, 10, 255);
    
    /// <summary>
    /// Instance must be set before the static lookups below run. If it is still null, they throw a
    /// NullReferenceException.
    /// </summary>
    private void Start()
    {
        Instance = this;
        
        SetAll();
    }

    /// <summary>
    /// SetAll is empty, so this per-frame call has no effect.
    /// </summary>
    private void Update()
    {
        SetAll();
    }

    /// <summary>
    /// The body is empty. UI colours are read through Instance instead of being pushed as shader
    /// globals.
    /// </summary>
    public void SetAll()
    {
    }

    /// <summary>
    /// Maps Knowledge, Craft and Power to their icon colours. Any other value, including Thought,
    /// falls to the default and returns TechThoughtIcon. For example, Branch.Craft returns
    /// TechCraftIcon.
    /// </summary>
    internal static Color GetIconColorTechForBranch(Irrelevant.Assets.Scripts.CoreTypes.Technology.Branch branch)
    {
        switch (branch)
        {
                case Irrelevant.Assets.Scripts.CoreTypes.Technology.Branch.Knowledge:
                    return Instance.TechKnowledgeIcon;
                case Irrelevant.Assets.Scripts.CoreTypes.Technology.Branch.Craft:
                    return Instance.TechCraftIcon;
                case Irrelevant.Assets.Scripts.CoreTypes.Technology.Branch.Power:
                    return Instance.TechPowerIcon;
                default:
                    return Instance.TechThoughtIcon;
        }
    }

    /// <summary>
    /// This uses the same case order as the icon lookup, with Thought again coming from the
    /// default. When you add a branch, update both switches together, or the new branch will
    /// quietly get the Thought fill.
    /// </summary>
    internal static Color GetFillColorTechForBranch(Irrelevant.Assets.Scripts.CoreTypes.Technology.Branch branch)
    {
        switch (branch)
        {
            case Irrelevant.Assets.Scripts.CoreTypes.Technology.Branch.Knowledge:
                return Instance.TechKnowledgeFill;
            case Irrelevant.Assets.Scripts.CoreTypes.Technology.Branch.Craft:
                return Instance.TechCraftFill;
            case Irrelevant.Assets.Scripts.CoreTypes.Technology.Branch.Power:
                return Instance.TechPowerFill;
            default:
                return Instance.TechThoughtFill;
        }
    }
};
