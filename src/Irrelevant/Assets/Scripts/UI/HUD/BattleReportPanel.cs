using System.Collections.Generic;
using System.Text;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    /// <summary>
    /// The battle report in the centre of the screen: who won, and each side's stacks with their
    /// units' strength, losses and kills. The view button moves the camera to the battle.
    /// </summary>
    class BattleReportPanel : EventMessageBase
    {
        /// <summary>
        /// Single panel shared by all callers; Start must run before Open.
        /// </summary>
        private static BattleReportPanel Instance;

        protected UILabel resultLabel, attackersLabel, defendersLabel;
        protected UIButton viewButton;
        private SPos location;

        private BattleReportPanel()
        {
            SetFolderPath();
            string panelPath = "UI/Panels/UI_Notifications/Panel_CenterNotificationBattleReport";
            eventPanel = CreateHUD.LoadAndAttachPanel(panelPath, CreateHUD.anchor_CC);

            InitCommonItems();
            resultLabel = ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Notification", true);
            attackersLabel = ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Attackers", true);
            defendersLabel = ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Defenders", true);
            viewButton = ObjectHelper.GetComponentInChild<UIButton>(eventPanel, "Image Button PaperView", true);
            EventListenerEx.Get(viewButton.gameObject).onClick += ViewButtonHandler;
            OETooltip.AddSimpleToolTipToObject(viewButton.gameObject, "TT ViewEvent");
            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start()
        {
            Instance = new BattleReportPanel();
        }

        public static void Open(BattleReportData data)
        {
            Instance.InstanceOpen(data);
        }

        private void InstanceOpen(BattleReportData data)
        {
            location = data.Square;
            if (data.AttackerWon || data.DefenderWon)
            {
                int winner = data.AttackerWon ? data.PrimaryAttackerIndex : data.PrimaryDefenderIndex;
                resultLabel.text = TextManager.TranslateFormatted("BRP Side Won", Player.Players[winner].Faction.ShortName);
            }
            else
            {
                resultLabel.text = TextManager.Translate("BRP No Victor");
            }
            attackersLabel.text = GetSideText("BRP Attackers", data.AttackerStacks);
            defendersLabel.text = GetSideText("BRP Defenders", data.DefenderStacks);

            // Passes no picture, so only title and texts are shown.
            base.InstanceOpen(null, data.Name);
        }

        /// <summary>
        /// The heading, then for each stack its faction and one line per unit: name, strength at
        /// the end and at the start, losses and kills, e.g. "• Spearmen 40/60 -20 +12".
        /// </summary>
        private static string GetSideText(string heading, List<BattleReportData.StackData> stacks)
        {
            StringBuilder sb = new StringBuilder(TextManager.Translate(heading));
            foreach (BattleReportData.StackData sd in stacks)
            {
                sb.AppendLine();
                sb.Append(Player.Players[sd.PlayerID].Faction.ShortName);
                foreach (BattleReportData.UnitData u in sd.Units)
                {
                    sb.AppendLine();
                    sb.Append("• " + u.UnitType.ScreenName + " " + u.FinalStrength + "/" + u.StartStrength + " -" + u.Losses + " +" + u.Kills);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Closes the report and, on the map screen, looks at the battle's square keeping the
        /// current rotation.
        /// </summary>
        private void ViewButtonHandler(GameObject go)
        {
            InstanceClose();
            Sound2D.PlayUI("DefaultClosePanel");
            if (UIManager.CurrentScreen == UIManager.Screen.None)
            {
                Vector3 cameraLookAt = SMap.SquareCenterToWorld(location);
                cameraLookAt.y = HeightMapManager.GetHeightAtPoint(cameraLookAt.x, cameraLookAt.z);
                Vector3 currentAngle = CameraController.Instance.gameObject.transform.eulerAngles;
                CameraController.Instance.LookAt(cameraLookAt, currentAngle, 300f, false);
            }
        }
    }
}
