namespace Irrelevant.Assets.Scripts.UI.HUD
{
	using UnityEngine;
	using Irrelevant.Assets.Scripts.UnityUtils;
	using Irrelevant.Assets.Scripts.Sound;
	using Irrelevant.Assets.Scripts.CoreGame;
	
	
	
	/// <summary>
	/// Script that helps us to handle interaction with a unit card
	/// The actual sprites that are there, are the Background and the Base
	/// The rest are just references that are used to generate the other icons, its a bit confusing.
	/// </summary>
	internal class UnitCard : UIDragDropItem
	{
		#region consts

		/// <summary>
		/// Name of selected card template item
		/// </summary>
		protected static string selectedBase = "G_Stack_CardBase_01_Select";

		/// <summary>
		/// Name of greyed selected card template item
		/// </summary>
		protected static string selectedGreyedBase = "G_Stack_CardBase_01_SelectGrey";

		/// <summary>
		/// Name of normal card template item
		/// </summary>
		protected static string normalBase = "G_Stack_CardBase_01";
		
		/// <summary>
		/// Name of normal greyed card template item
		/// </summary>
		protected static string normalGreyedBase = "G_Stack_CardBase_01_NoSelect";

		/// <summary>
		/// Name of pressed card template item
		/// </summary>
		protected static string pressedBase = "G_Stack_CardBase_01_Pressed";

		/// <summary>
		/// Name of selected small card template item
		/// </summary>
		protected static string smallSelectedBase = "G_RecruitmentIcon_Base_01_Select";
		
		/// <summary>
		/// Name of selected greyed small card template item
		/// </summary>
		protected static string smallSelectedGreyedBase = "G_RecruitmentIcon_Base_01_DisabledSelect";

		/// <summary>
		/// Name of normal small card template item
		/// </summary>
		protected static string smallNormalBase = "G_RecruitmentIcon_Base_01";
		
		/// <summary>
		/// Name of normal greyed small card template item
		/// </summary>
		protected static string smallNormalGreyedBase = "G_RecruitmentIcon_Base_01_Disabled";
		
		/// <summary>
		/// Name of pressed small card template item
		/// </summary>
		protected static string smallPressedBase = "G_RecruitmentIcon_Base_01_Pressed";

		#endregion

		#region public static

		/// <summary>
		/// CardAction delegate 
		/// </summary>
		public delegate void CardAction(UnitCard uc, bool modifier);

		#endregion
		
		#region public methods
		
		/// <summary>
		/// The event invoked when the button is pressed
		/// </summary>
		public event CardAction Clicked;

		public event CardAction RightClicked;

		/// <summary>
		/// selected or not?
		/// </summary>
		public bool Selected { get; private set; }

		/// <summary>
		/// Reference to the gameUnit
		/// </summary>
		public GameUnit Unit { get; set; }

		/// <summary>
		/// An integer field that anything can set and get - useful for quick saving settings etc. 
		/// </summary>
		public int UserData { get; set; }

		/// <summary>
		/// Control whether the card is draggable
		/// </summary>
		public bool CanDrag 
		{ 
			// Dragging is gated on NGUI's interactable flag, so setting CanDrag false also stops
			// OnDragDropStart from starting a drag.
			get { return interactable; }
			set { interactable = value; }
		}

		/// <summary>
		/// Custom tooltip string (instead of from unit type)
		/// </summary>
		public string Tooltip;

		/// <summary>
		/// Called on a drop that no container accepts, in place of sending the card back; the bool
		/// passed is always false.
		/// </summary>
		public CardAction DefaultDropReceiver;

		/// <summary>
		/// Local position of the card when dragging started
		/// </summary>
		private Vector3 mDragStartPos;

		/// <summary>
		/// Whether this is a small card
		/// </summary>
		private bool smallCard;
		
		/// <summary>
		/// Handle greying property.
		/// </summary>
		private bool _greyed;
		public bool Greyed
		{ 
			get{ return this._greyed; }
			set{ 
				// The sprite is only redrawn when the value actually changes, so setting the same
				// value again does no work.
				if(value != this._greyed)
				{
					this._greyed = value;
					this.UpdateBackground();
				}
			}
		}

		/// <summary>
		/// Call this if you are highlighting / selecting this 
		/// </summary>
		/// <param name="toggle"> whether it will be turned on or off </param>
		public void Select(bool toggle)
		{
			// Assumes the card has a child named "Base" with a UISprite, as AddCardSprites
			// creates; without one this throws.
			GameObject card = ObjectHelper.GetChildByName(this.gameObject, "Base", false);
			UISprite background = card.GetComponent<UISprite>();

			// Selected must be set before the sprite name is read, because GetBaseSpriteName
			// depends on it.
			this.Selected = toggle;
			background.spriteName = this.GetBaseSpriteName();
		}

		/// <summary>
		/// Set background sprites
		/// </summary>
		public void Init(bool small)
		{
			this.smallCard = small;
			this.SetBaseSprite(false);
		}

		/// <summary>
		/// In the event that the card is moved into the wrong kind of container, move it back to its original
		/// parent and transform
		/// </summary>
		public void ReparentDraggedCard()
		{
			// Restores the parent and position saved when the drag began; mDragStartPos is only
			// set when CanDrag was true at that point.
			this.mTrans.parent = this.mParent;
			this.mTrans.localPosition = this.mDragStartPos;
		}
		

		#endregion

		#region private methods

		/// <summary>
		/// Track the callbacks
		/// </summary>
		private void OnClick()
		{
			Sound2D.PlayUI("UnitTileSelect");

			// The modifier tells us whether we need to do anything special eg for right-click
			bool modifier = InputManager.CtrlKeyPressed();
			// In NGUI, touch ID -2 is the right mouse button, so right clicks go to RightClicked
			// and all other touches to Clicked.
			if (UICamera.currentTouchID == -2)
			{
				if(this.RightClicked != null)
				{
					RightClicked(this, modifier);
				}
			}
			else
			{
				if (Clicked != null)
				{
					Clicked(this, modifier);
				}
			}
		}

		/// <summary>
		/// shows a tooltip for this unit card. if gu is not null, it'll show the
		/// details of the unit rather than the text in this.
		/// </summary>
		/// <param name="over"> if true we're over otherwise we're out</param>
		protected virtual void OnTooltip(bool over)
		{
			// Leaving the card always clears the tooltip; a custom Tooltip string takes priority
			// over the unit's type.
			if (!over)
			{
				Custom.NGUI.OETooltip.ShowText(null);
			}
			else if (this.Tooltip != null)
			{
				Custom.NGUI.OETooltip.ShowText(this.Tooltip);
			}
			else if (this.Unit != null)
			{
				Custom.NGUI.OETooltip.Show(this.Unit.UnitType);
			}
		}
		
		/// <summary>
		/// Store position of our 'parent' to compare as we might be moving it in the hierarchy
		/// </summary>
		protected override void OnDragDropStart()
		{
			if (CanDrag)
			{
				// The position must be saved before the base call, because the base may reparent
				// the card and change its local position.
				this.mDragStartPos = this.mTrans.localPosition;
				base.OnDragDropStart();
			}
		}

		/// <summary>
		/// Restore original colliders after drop
		/// </summary>
		protected override void OnDragDropRelease(GameObject surface)
		{
			// Drop runs first so that container logic sees the card before its colliders and
			// scroll view are enabled again.
			this.Drop();

			// Only the first of button, collider and 2D collider found is enabled again here.
			if (this.mButton != null)
			{
				this.mButton.isEnabled = true;
			}
			else if (this.mCollider != null)
			{
				this.mCollider.enabled = true;
			}
			else if (this.mCollider2D != null)
			{
				this.mCollider2D.enabled = true;
			}

			// The 3D collider is enabled again here even when a button was present, which the
			// chain above would have skipped.
			if (this.mCollider != null)
			{
				this.mCollider.enabled = true;
			}

			if (this.mDragScrollView != null)
			{
				this.mDragScrollView.enabled = true;
			}
		}

		/// <summary>
		/// Handle the dropping of this card
		/// </summary>
		private void Drop()
		{
			// The target container is found from the last touch position, not from the surface
			// argument passed to OnDragDropRelease.
			DragDropContainer container = DragDropContainer.GetTopmostContainer(UICamera.lastTouchPosition);
			
			bool acceptable = false;
			if (container != null)
			{
				acceptable = container.CanAccept(this);
			}

			if (acceptable)
			{
				// Drop into new container
				container.Drop(this);
				Sound2D.PlayUI("UnitTileDrop");
			}
			else if (this.DefaultDropReceiver != null)
			{
				// Drop it in the default dropzone even if it's not allowed
				this.DefaultDropReceiver(this, false);
				Sound2D.PlayUI("UnitTileDrop");
			}
			else
			{
				// Move back to original place
				this.ReparentDraggedCard();
				Sound2D.PlayUI("UnitTileDropFail");
			}

			// Tells NGUI that the hierarchy changed, so panels and anchors see the card's new
			// parent.
			NGUITools.MarkParentAsChanged(this.gameObject);
		}

		/// <summary>
		/// the awake method
		/// </summary>
		private void Awake()
        {
            // mTrans is cached early because ReparentDraggedCard and the drag methods use it.
            mTrans = transform;
        }

		/// <summary>
		/// Setting the base sprite for the card
		/// </summary>
		private void SetBaseSprite(bool isPressed)
		{
			GameObject card = ObjectHelper.GetChildByName(gameObject, "Base", false);
			UISprite background = card.GetComponent<UISprite>();

			if(isPressed)
			{
				background.spriteName = this.GetPressedSpriteName();
			}
			else
			{
				background.spriteName = this.GetBaseSpriteName();
			}
		}
		
		/// <summary>
		/// Update the background for greyed
		/// </summary>
		private void UpdateBackground()
		{
			GameObject card = ObjectHelper.GetChildByName(gameObject, "Base", false);
			UISprite background = card.GetComponent<UISprite>();
			background.spriteName = this.GetBaseSpriteName();
		}
		
		/// <summary>
		/// Get the base sprite
		/// </summary>
		/// <returns> The sprite name. </returns>
		protected virtual string GetBaseSpriteName()
		{
			// Example: a small card that is selected and greyed gives
			// "G_RecruitmentIcon_Base_01_DisabledSelect".
			if (this.Selected)
			{
				if(!this.Greyed)
				{
					return (this.smallCard) ? smallSelectedBase : selectedBase;
				}
				return (this.smallCard) ? smallSelectedGreyedBase : selectedGreyedBase;
			}
			if(!this.Greyed)
			{
				return (this.smallCard) ? smallNormalBase : normalBase;
			}
			return (this.smallCard) ? smallNormalGreyedBase : normalGreyedBase;
		}

		/// <summary>
		/// Get the pressed sprite
		/// </summary>
		/// <returns> The sprite name. </returns>
		protected virtual string GetPressedSpriteName()
		{
			return (this.smallCard) ? smallPressedBase : pressedBase;
		}
		
		#endregion
	}
}
