/*
 * Defines the diplomacy entries of a player's message list along with several general event
 * messages. Each class works the same way: the constructor stores what Display needs and sets the
 * list colour, OnDoubleClick calls Display only on allowed screens, and Display opens a panel and
 * then reports the opening to the help trigger. Players are kept as indexes into Player.Players
 * and looked up again when shown. HonorAlliance and MakePeaceWithVassal are urgent yes/no offers.
 * Their ResponseHandler removes the message, changes war or peace state, and returns the reply
 * text for the negotiation screen.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
	//general purpose diplomatic message, for all messages where the sender is a player but not a city
	[Serializable]
		internal class DiplomaticMessage : EventMessage
	{

		/// <summary>
		/// Players are held as indexes into Player.Players rather than as references.
		/// aboutPlayerIndex is -1 when the message concerns no other player.
		/// </summary>
		string message = null;
		string displayTitle;
		string speech;
		int senderIndex;
		int aboutPlayerIndex;

		/// <summary>
		/// speech and targetPlayer are optional, and the shorter overloads pass null for both,
		/// which gives aboutPlayerIndex -1. The title t serves as both the list name and the panel
		/// title.
		/// </summary>
		public DiplomaticMessage(Player sender, string t, string mes, string speech,Player targetPlayer) : base(t, "G_Icon_List_EventMessage_01")
		{
			message = mes;
			senderIndex = sender.Index;

			this.speech = speech;
			CategoryColor = UISettings.Instance.ListMessageDiplomacy;
			
			if (targetPlayer == null)
				aboutPlayerIndex = -1;
			else
				aboutPlayerIndex = targetPlayer.Index;

			displayTitle = t;
			Priority = 11;
		}

		public DiplomaticMessage(Player sender, String t, string mes, string speech) : this(sender, t, mes, speech, null)
		{}

		public DiplomaticMessage(Player sender, String t, string mes) : this(sender, t, mes, null)
		{ }



		DiplomaticMessage()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}


		public override void Display()
		{
			// -1 maps back to no player; any other stored index must still be valid in
			// Player.Players when the message is shown.
			Player aboutPlayer = aboutPlayerIndex == -1 ? null : Player.Players[aboutPlayerIndex];
			NegotiationScreen.OpenForMessage(Player.Players[senderIndex], speech, displayTitle, message, aboutPlayer);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}



	}




	//an ally of yours has been invaded and becomes tempted to honour the alliance
	[Serializable]
	internal class HonorAlliance : EventMessage
	{
		int playerIndex; //player that can choose
		int allyIndex; //attacked player
		int attackerIndex; //attacker

		/// <summary>
		/// Index is read from all three players, so none of them may be null.
		/// </summary>
		public HonorAlliance(Player player, Player ally, Player attacker)
			: base(TextManager.Translate("DIP Ally Invokes Alliance"), "G_Icon_List_EventMessage_01")
		{
			playerIndex = player.Index;
			allyIndex = ally.Index;
			attackerIndex = attacker.Index;
			CategoryColor = UISettings.Instance.ListMessageDiplomacy;

			Priority = 10;
		}

		private HonorAlliance()
		{}

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override bool Urgent
		{
			get { return true; }
		}

		public override void Display()
		{
			Player attacker = Player.Players[attackerIndex];
			Player player = Player.Players[playerIndex];
			Player ally = Player.Players[allyIndex];


			string questionText;
			// The catch-22 question is used when the player already has a defensive alliance with
			// the attacker or still has peace turns to keep with it, for example when
			// TurnsToKeepPeace returns 3.
			if (player.Relations.IsAlliedDefensively(attacker) || player.Relations.TurnsToKeepPeace(attacker) > 0)
				questionText = TextManager.Translate("DIP Honour Question Catch 22");
			else
				questionText = TextManager.Translate("DIP Honour Alliance Question");

			string dialogue = TextManager.Translate("DIP Honour Alliance Greeting");
			string title = TextManager.Translate("DIP Honour Alliance Title");
			// If the player is a vassal of the ally, directly or through another overlord, the
			// vassal-help greeting and title replace the alliance ones. The question text stays
			// the same.
			if (player.Relations.IsDirectOrIndirectVassalOf(ally))
			{ 
				dialogue = TextManager.Translate("DIP Vassal Request Help Greeting");
				title = TextManager.Translate("DIP Vassal Request Help Title");
			}

			// The ally is shown as the speaker and the attacker as the subject. ResponseHandler
			// receives the yes or no, and the string it returns becomes the reply.
			NegotiationScreen.OpenForYesNoOffer(ally, dialogue, title, questionText, attacker, new NegotiationScreen.QuestionResponseHandler(this.ResponseHandler));
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}

		private string ResponseHandler(bool agreed)
		{
			Player player = Player.Players[playerIndex];
			Player ally = Player.Players[allyIndex];
			Player attacker = Player.Players[attackerIndex];

			// The message is removed before either branch runs, so it disappears whatever the
			// answer.
			player.RemoveMessage(this);

			if (agreed)
			{ //agreement: declare war and note the alliance in the war record too, also get rid of other honour alliance messages against attackger
				// War is declared with the defensive-alliance reason. The ally then links its own
				// war record against the attacker to this one, and its AI records the alliance as
				// honoured.
				player.Relations.DeclareWar(attacker, null, WarRecord.Reason.DefensiveAlliance);
				ally.Relations.LinkAllyWarRecord(player, attacker);
				ally.AIPlayer.AIRelations.DefensiveAllianceHonoured(player, attacker);

				// Any other HonorAlliance whose attacker the player is now at war with is
				// obsolete, including ones from other allies about the same attacker. They are
				// gathered first and removed in a second loop, so player.Messages is not changed
				// while it is being enumerated.
				List<EventMessage> toRemove = new List<EventMessage>();
				foreach (EventMessage msg in player.Messages)
				{
					if ((msg is HonorAlliance) && player.Relations.AtWar(Player.Players[(msg as HonorAlliance).attackerIndex]))
						toRemove.Add(msg);
				}
				foreach (EventMessage msg in toRemove)
				{
					player.RemoveMessage(msg);
				}

				return TextManager.Translate("DIP Appreciate Support");
			}
			else
			{ //disagreement: release alliance
				// Refusal releases the alliance on the ally's side and lets its AI note the
				// refusal; no war is declared.
				ally.Relations.DefensiveAllianceNotHonored(player);
				ally.AIPlayer.AIRelations.DefensiveAllianceNotHonoured(player, attacker);
				return TextManager.Translate("DIP Disappointed No Support");
			}
		}
	}

	//an ally of yours has become a vassal of another of your allies and demands that you stop attacking them
	[Serializable]
	internal class MakePeaceWithVassal : EventMessage
	{
		int playerIndex; //player that can choose
		int overlordIndex; //overlord of the attacked vassal
		int vassalIndex; //attacked vassal

		/// <summary>
		/// Index is read from all three players, so none of them may be null.
		/// </summary>
		public MakePeaceWithVassal(Player target, Player overlord, Player vassal)
			: base(TextManager.Translate("DIP Cease Attack Demand Title"), "G_Icon_List_EventMessage_01")
		{
			playerIndex = target.Index;
			overlordIndex = overlord.Index;
			vassalIndex = vassal.Index;
			CategoryColor = UISettings.Instance.ListMessageDiplomacy;

			Priority = 10;
		}

		private MakePeaceWithVassal()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override bool Urgent
		{
			get { return true; }
		}

		public override void Display()
		{
			Player vassal = Player.Players[vassalIndex];
			Player player = Player.Players[playerIndex];
			Player overlord = Player.Players[overlordIndex];

			
			string dialogue = TextManager.Translate("DIP Cease Attack On Vassal Message");
			string confirmation = TextManager.Translate("DIP Cease Attack On Vassal Greeting");
			string questionText = TextManager.Translate("DIP Make Peace Question");

			// The overlord speaks, and the vassal is passed as the subject of the offer.
			NegotiationScreen.OpenForYesNoOffer(overlord, confirmation, questionText, dialogue, vassal, new NegotiationScreen.QuestionResponseHandler(this.ResponseHandler));
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}

		private string ResponseHandler(bool agreed)
		{
			Player player = Player.Players[playerIndex];
			Player overlord = Player.Players[overlordIndex];
			Player vassal = Player.Players[vassalIndex];

			// The message is removed up front, as in HonorAlliance, whatever the answer.
			player.RemoveMessage(this);

			if (agreed)
			{ //agreement: make peace
				// Agreeing only makes peace with the vassal; the overlord's relations are left
				// untouched.
				player.Relations.SetAtPeace(vassal, true);

				

				return TextManager.Translate("DIP Agree Peace Demand Response");

			}
			else
			{ //disagreement: the overlord declares war

				WarRecord vassalWarRecord = vassal.Relations.GetWarRecord(player);
				// The overlord declares war on the player with the defensive-alliance reason.
				// Afterwards, the vassal's war record against the player, if one exists, is tied
				// to the overlord's new record through SetPrimaryWar.
				overlord.Relations.DeclareWar(player, null, WarRecord.Reason.DefensiveAlliance);
				WarRecord warRecord = vassal.Relations.GetWarRecord(player);
				WarRecord overlordWarRecord = overlord.Relations.GetWarRecord(player);

				if (warRecord != null) //for most instances this would work. Edge cases can still fail though.
					warRecord.SetPrimaryWar(overlordWarRecord); 

				return TextManager.Translate("DIP Rejected Peace Demand Response");
			}
		}
	}

	[Serializable]
	internal class FactionNewsMessage : EventMessage
	{

		/// <summary>
		/// player2Index stays -1 unless a two-player constructor sets it; Display turns -1 into no
		/// second player.
		/// </summary>
		int player1Index;
		int player2Index;
		string message = null;
		string displayTitle;
		string picName;

		/// <summary>
		/// The other constructors chain into this one. The overloads without an image use
		/// OE_Event_MessageDefault_01, and the two-player overloads run the chain first and then
		/// overwrite player2Index.
		/// </summary>
		public FactionNewsMessage(string t, string text, Player firstPlayer, string imageName)
			: base(t, "G_Icon_List_EventMessage_01")
		{
			message = text;
			displayTitle = t;

			player1Index = firstPlayer.Index;
			player2Index = -1;

			CategoryColor = UISettings.Instance.ListMessageDiplomacy;
			Priority = 45;
			picName = imageName;
		}

		public FactionNewsMessage(string t, string text, Player firstPlayer)
			: this(t, text, firstPlayer, "OE_Event_MessageDefault_01")
		{ }



		public FactionNewsMessage(string t, string text, Player firstPlayer, Player secondPlayer, string imageName)
			: this(t, text, firstPlayer, imageName)
		{
			player2Index = secondPlayer.Index;
		}
		public FactionNewsMessage(string t, string text, Player firstPlayer, Player secondPlayer)
			: this(t, text, firstPlayer)
		{
			player2Index = secondPlayer.Index;
		}

		public FactionNewsMessage(string eventName, string title, string text, string location, Player player)
			: this(eventName, text, player)
		{ }

		FactionNewsMessage()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			Player player1 = Player.Players[player1Index];
			Player player2 = player2Index == -1 ? null : Player.Players[player2Index];

			// A UI sound plays before the faction panel opens.
			Sound.Sound2D.PlayUI("DefaultOpenPanel");
			FactionMessagePanel.Open(picName, displayTitle, message, player1, player2);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}


	}

	[Serializable]
	internal class TechnologyMessage : EventMessage
	{
		CoreTypes.Technology item;
		/// <summary>
		/// title is static and is translated once, in the static constructor. That constructor runs
		/// before the first TechnologyMessage is built, so base(title, ...) already receives the
		/// translated text.
		/// </summary>
		static string title;

		public TechnologyMessage(CoreTypes.Technology ti)
			: base(title, "G_Icon_List_EventTech_01")
		{
			item = ti;
			CategoryColor = UISettings.Instance.ListMessageTech;
			Priority = 22;
			// LocationName holds the technology's branch name instead of a map location.
			LocationName = CoreTypes.Technology.GetBranchName(ti.TechBranch);
		}

		static TechnologyMessage()
		{ title = TextManager.Translate("Tech Progress"); }

		protected TechnologyMessage()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			EventMessagePanel.OpenForTechItem(item);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}



	[Serializable]
	internal class StackMessage : LocationMessage
	{
		/// <summary>
		/// Title and message are kept as untranslated keys and translated each time Display runs;
		/// only the list name is translated at construction.
		/// </summary>
		string messageTitle;
		string message;

		public StackMessage(UnitStack st, string title, string msg)
			: base(TextManager.Translate(title), "G_Icon_List_EventDefault_01", st.LastMapPos)
		{
			messageTitle = title;
			message = msg;
			CategoryColor = UISettings.Instance.ListMessageBadNews;
			Priority = 28;
		}

		//for serialization
		protected StackMessage()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			string translatedTitle = TextManager.Translate(messageTitle);
			string translatedMsg = TextManager.Translate(message);

			UI.HUD.EventMessagePanel.Open("OE_Event_Default_01", translatedTitle, translatedMsg, LocationName, Position);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}

	//message that links to a battle report
	[Serializable]
	internal class BattleReportMessage : LocationMessage
	{
		CoreGame.Battle.BattleReportData reportData;

		public BattleReportMessage(CoreGame.Battle.BattleReportData brd)
			: base(TextManager.Translate("UI Battle Report"), "G_Icon_List_EventBattle_01", brd.Square)
		{
			reportData = brd;
			CategoryColor = UISettings.Instance.ListMessageBadNews;
			Priority = 50;
		}

		//for serialization
		protected BattleReportMessage()
		{ }


		/// <summary>
		/// Unlike most messages here, the battle report opens only from the game screen and not
		/// from the settlement screen.
		/// </summary>
		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game)
				Display();
		}

		public override void Display()
		{
			UI.HUD.BattleReportPanel.Open(reportData);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}


	//core class for messages about new edicts coming into effect
	[Serializable]
	internal class EdictMessage : EventMessage
	{
		protected string edictName;
		protected string message;

		/// <summary>
		/// The base is given null as the icon name. Display uses edictName as the panel title, not
		/// the title passed here.
		/// </summary>
		public EdictMessage(String title, String eName, string message)
			: base(title, null)
		{
			CategoryColor = UISettings.Instance.ListMessageDefault;
			Priority = 23;
			edictName = eName;
			this.message = message;

		}

		//for serialization
		protected EdictMessage()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			string msgTitle = edictName;
			string msgText = message;

			UI.HUD.EventMessagePanel.Open("OE_Event_Default_01", msgTitle, msgText);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}
	}

	//message that opens a petty event panel for a player
	[Serializable]
	internal class PlayerEventMessage : EventMessage
	{
		protected string msgText;
		protected string msgTitle;

		protected string pictureName;

		/// <summary>
		/// goodNews only chooses the list colour; this constructor sets no priority.
		/// </summary>
		public PlayerEventMessage(string msgName, string title, string msgText, string pictureName, bool goodNews)
			: base(msgName, "G_Icon_List_EventMessage_01")
		{
			if (goodNews)
				CategoryColor = UISettings.Instance.ListMessageNews;
			else
				CategoryColor = UISettings.Instance.ListMessageBadNews;

			this.msgText = msgText;
			this.msgTitle = title;
			this.pictureName = pictureName;

		}

		//for serialization
		protected PlayerEventMessage()
		{ }

		public override void OnDoubleClick()
		{
			if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
				Display();
		}

		public override void Display()
		{
			UI.HUD.EventMessagePanel.Open(pictureName, msgTitle, msgText);
			HelpAndAdvice.TriggerHelper.MessageOpened(this);
		}

	}

}
