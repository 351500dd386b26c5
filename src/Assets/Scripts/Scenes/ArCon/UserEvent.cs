/*
 * Holds the user's last click as an event type plus the clicked hexagon cell. Init and SetNoEvent
 * both reset it to NONE with no cell. The typed getters return the cell only when the type
 * matches, so a choice-field click reads as null through ClickedPfCell.
 */
using Prefabs;
using Assets.Scripts.Util;

namespace Assets.Scripts.Scenes.ArCon{
	public class UserEvent: Initiable{
		/// <summary>
		/// Represents the type of event.
		/// </summary>
		public UserEventType EventType;

		/// <summary>
		/// The cell clicked by the user.
		/// </summary>
		public HexaScript ClickedCell;

		public void Init(){
			EventType = UserEventType.NONE;
			ClickedCell = null;
		}

		public void SetNoEvent(){
			EventType = UserEventType.NONE;
			ClickedCell = null;
		}

		public bool IsPfCellClicked(){
			return EventType == UserEventType.PLAY_FIELD_CLICKED;
		}

		public bool IsCfCellClicked(){
			return EventType == UserEventType.CHOICE_FIELD_CLICKED;
		}

		public HexaScript ClickedPfCell{
			get{
				if(!IsPfCellClicked()){
					return null;
				}
				return ClickedCell;
			}
		}

		public HexaScript ClickedCfCell{
			get{
				if(!IsCfCellClicked()){
					return null;
				}
				return ClickedCell;
			}
		}
	}
}
