/*
 * A Unity component for one hexagonal cell: it holds the cell's text, grid position and HexaState,
 * draws itself from the colors in GameSettings, and checks its value against the cell pairs around
 * it. Init must run first; it wires the child sprites, the text component and the settings,
 * without which RefreshMe leaves the display untouched or hides the cell. Every state change goes
 * through MyState, which redraws the cell and keeps it in the field's HexasByState bucket for that
 * state. CheckMyStatus builds HexaPair objects with GetAssociatedPairList, compares their derived
 * values with the cell's own parsed value, and picks Set, Error, a conflict state or the default
 * state.
 */
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.Util;
using HexagonUtil = Assets.Scripts.Util.HexagonUtil;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.PlayerLoop;
using static UnityEngine.GraphicsBuffer;

namespace Prefabs
{
    public class  HexaScript : MonoBehaviour, System.IComparable<HexaScript>,  Destroyable
    {
        public SortedSet<HexaScript> Path = new SortedSet<HexaScript>();
        public string Purpose { get; set; } = "";

        /// <summary>
        /// Backing field for MyState; write it only through the property so the HexasByState
        /// buckets stay in step.
        /// </summary>
        HexaState _myState;


        public HexaState GetDefaultState()
        {
            return HexaState.None;
        }

        public FieldScript MyFieldScript { get; set; }
 
        public HexaState MyState {
            get
            {
                return _myState;
            }
            set{
                // !this uses Unity's destroyed-object test, so a destroyed cell ignores state
                // writes completely.
                if (!this || this.gameObject == null)
                    return;
                HexaState oldState = _myState;
                _myState = value;
                RefreshMe();
                if (this.MyFieldScript == null)
                    return;
                // The cell leaves the old bucket before joining the new one; when the new state
                // equals the old, it is simply removed and added again.
                if (MyFieldScript.HexasByState.ContainsKey(oldState))
                {
                    MyFieldScript.HexasByState[oldState].Remove(this);
                }
                if(!MyFieldScript.HexasByState.ContainsKey(value))
                {
                    // Buckets are created on first use, so the field may hold no entry for a state
                    // no cell has reached yet.
                    MyFieldScript.HexasByState[value] = new SortedSet<HexaScript>();
                }
                MyFieldScript.HexasByState[value].Add(this);
            }
        }


        public SpriteRenderer RendererBg1;
        public SpriteRenderer RendererBg2;
        public TextMeshPro MyTextObj { get; set; }


        public HexagonUtil.HexaPoint MyPoint;

        public int X
        {
            get {
                return MyPoint.IdxX;
            }
        }

        public int Y
        {
            get
            {
                return MyPoint.IdxY;
            }
        }

        public int Lev;

        public bool LastPlacedViaSkip2 { get; set; } = false;
        public bool IsGrounded { get; set; } = false;
             
        private bool _isStrictConstructionLocked;
        private string _textFallback = "";

        public bool IsStrictConstructionLocked
        {
            get { return _isStrictConstructionLocked; }
            set
            {
                // Writing the current value again does not redraw.
                if (_isStrictConstructionLocked == value)
                    return;
                _isStrictConstructionLocked = value;
                RefreshMe();
            }
        }

        public bool IsVisible
        {
            get
            {
                // Visibility is the enabled flag of the second background; before Init that
                // renderer is null, so the cell reads as invisible.
                return RendererBg2 != null && RendererBg2.enabled;
            }
            set
            {
                // Has no effect before Init and does not redraw; RefreshPresentation applies the
                // change.
                if (RendererBg2 != null) RendererBg2.enabled = value;
            }
        }

        /// <summary>
        /// Cell content as shown by the text component; falls back to a stored string when there is none.
        /// </summary>
        public string Text
        {
            get{
                if (MyTextObj != null)
                    return MyTextObj.text;
                return _textFallback;
            }
            set{
                // The fallback is always updated and null is stored as an empty string, so the
                // text survives while there is no text component.
                _textFallback = value ?? "";
                if (MyTextObj != null)
                    MyTextObj.text = _textFallback;
            }
        }

        public int? GetValue ()
        {
            // Null for empty text or for text the active NumberRepresentation cannot parse, so the
            // accepted number format follows that global setting.
            if (String.IsNullOrEmpty(Text))
                return null;
            if (NumberRepresentation.Active.TryParse(Text, out int result))
                return result;
            return null;
        }

        public bool IsEditable()
        {
            // Source, Target and Disabled cells are fixed: CheckMyStatus leaves their state alone
            // and IsSet reports them as not set.
            return MyState != HexaState.Source && MyState != HexaState.Target && MyState != HexaState.Disabled;
        }

        public bool IsReadOnly()
        {
            // A cell with no field is treated as being on a play field, as in RefreshMe and
            // EmptyConflictState.
            return PlayFieldPresentation.IsReadOnly(
                MyState,
                gameSettings,
                MyFieldScript == null || MyFieldScript.IsPlayField,
                IsStrictConstructionLocked);
        }

        public bool IsSet()
        {
            return IsEditable() && !String.IsNullOrEmpty(Text);
        }


        /// <summary>
        /// Each neighbor helper requires MyFieldScript to be assigned and returns whatever HpArr
        /// gives for this cell's indices, null included.
        /// </summary>
        public HexaScript UpObj()
        {
            return MyFieldScript.HpArr.UpObj(X, Y);
        }
        public HexaScript DownObj() 
        {
            return MyFieldScript.HpArr.DownObj(X, Y);
        }

        public HexaScript UpRightObj() 
        {
            return MyFieldScript.HpArr.UpRightObj(X, Y);
        }

        public HexaScript DownLeftObj()
        {
            return MyFieldScript.HpArr.DownLeftObj(X, Y);
        }

        public HexaScript UpLeftObj()
        {
            return MyFieldScript.HpArr.UpLeftObj(X, Y);
        }

        public HexaScript DownRightObj()
        {
            return MyFieldScript.HpArr.DownRightObj(X, Y);
        }

        public HexaScript LeftObj()
        {
            return MyFieldScript.HpArr.LeftObj(X, Y);
        }

        public HexaScript RightObj()
        {
            return MyFieldScript.HpArr.RightObj(X, Y);
        }

        public HexaScript Up2Obj()
        {
            return MyFieldScript.HpArr.Up2Obj(X, Y);
        }

        public HexaScript Down2Obj()
        {
            return MyFieldScript.HpArr.Down2Obj(X, Y);
        }

        public HexaScript UpRight2Obj()
        {
            return MyFieldScript.HpArr.UpRight2Obj(X, Y);
        }

        public HexaScript DownLeft2Obj()
        {
            return MyFieldScript.HpArr.DownLeft2Obj(X, Y);
        }

        public HexaScript UpLeft2Obj()
        {
            return MyFieldScript.HpArr.UpLeft2Obj(X, Y);
        }

        public HexaScript DownRight2Obj()
        {
            return MyFieldScript.HpArr.DownRight2Obj(X, Y);
        }

        public HexaScript Left2Obj()
        {
            return MyFieldScript.HpArr.Left2Obj(X, Y);
        }

        public HexaScript Right2Obj()
        {
            return MyFieldScript.HpArr.Right2Obj(X, Y);
        }

        /// <summary>
        /// Assigned only by Init; RefreshMe, ResetColor and the allowed-value checks in
        /// CheckMyStatus depend on it.
        /// </summary>
        Assets.Scripts.Conf.GameSettings gameSettings;
        /// <summary>
        /// Expects child objects named Background1, Background2 and Text carrying these components;
        /// a missing child makes this throw before any state is set.
        /// </summary>
        public void Init(GameSettings gs)
        {
            
            this.gameSettings = gs;


            // init background color and text
            this.RendererBg1 = this.transform.Find("Background1").GetComponent<SpriteRenderer>();
            this.RendererBg2 = this.transform.Find("Background2").GetComponent<SpriteRenderer>();
            this.MyTextObj = this.transform.Find("Text").GetComponent<TextMeshPro>();
            this.MyTextObj.text = "";
            // A cell locked on the previous board starts unlocked; play-like modes lock it again.
            this._isStrictConstructionLocked = false;
            // Going through MyState registers the cell in its field's bucket and redraws it with
            // the new settings.
            this.MyState = GetDefaultState();
            RefreshMe();
        }

        /// <summary>
        /// Redraws colors and font style from the visual state that PlayFieldPresentation maps
        /// MyState to, given the settings, the field kind and the lock flag.
        /// </summary>
        void RefreshMe()
        {
            if (!this || this.gameObject == null)
                return;

            // An invisible cell deactivates its whole GameObject; only a later redraw with
            // Background2 enabled and all components present activates it again. Before Init this
            // branch always runs.
            if (!this.IsVisible)
            {
                this.gameObject.SetActive(false);
                return;
            }
            // Missing settings or components leave the current look unchanged.
            if (gameSettings == null || MyTextObj == null || RendererBg1 == null || RendererBg2 == null)
                return;
            bool isPlayField = MyFieldScript == null || MyFieldScript.IsPlayField;
            HexaState visual = PlayFieldPresentation.VisualStateForColors(
                MyState,
                gameSettings,
                isPlayField,
                IsStrictConstructionLocked);
            // States with no entry in HexaTypesColors fall back to HexaTextAttr.defaultAttr.
            HexaTextAttr attr = this.gameSettings.HexaTypesColors.GetValueOrDefault(visual, HexaTextAttr.defaultAttr);
            this.gameObject.SetActive(true);
            this.RendererBg1.color = attr.Bg1Color;
            this.RendererBg2.color = attr.Bg2Color;
            this.MyTextObj.UpdateVertexData();
            this.MyTextObj.faceColor = attr.TextColor;
            this.MyTextObj.color = attr.TextColor;
            // Flags are combined with OR; bold plus underline gives Bold | Underline, and no flags
            // gives 0, the normal style.
            this.MyTextObj.fontStyle = (attr.IsBold ? FontStyles.Bold : 0) | (attr.IsItalic ? FontStyles.Italic : 0) | (attr.IsUnderline ? FontStyles.Underline : 0) | (attr.IsStrikethrough ? FontStyles.Strikethrough : 0);
        }

        /// <summary>
        /// Public route to RefreshMe, needed for example after IsVisible changes, since that setter
        /// does not redraw.
        /// </summary>
        public void RefreshPresentation()
        {
            RefreshMe();
        }

        /// <summary>
        /// Pairs around this cell that imply its value; a cell is skipped if it is missing, empty, in error or a target.
        /// </summary>
        public List<HexaPair> GetAssociatedPairList()
        {
            bool hasValue(HexaScript obj) {
                {
                    return obj != null && !string.IsNullOrEmpty(obj.Text) && obj.MyState != HexaState.Error && obj.MyState != HexaState.Target;
                }
            }

            // Requires MyFieldScript. For each of the eight directions, s is the adjacent cell and
            // ss the cell one step further out, giving a pair (ss, s) with the outer cell first.
            HexagonUtil.ICellGrid<HexaScript> grid = MyFieldScript.HpArr;
            List<HexaPair> result = new List<HexaPair>();
            HexaScript s, ss;

            s = grid.UpObj(X, Y);
            if (hasValue(s))
            {
                ss = grid.UpObj(s.X, s.Y);
                if (hasValue(ss)) {
                    // The order of the cells inside each HexaPair selects addition or subtraction
                    // in GetAssociatedValue.
                    result.Add(new HexaPair(ss, s));
                }
  
                // On four axes (up, up-right, up-left, right) a second pair straddles this cell, s
                // with the neighbor on the opposite side; the opposite directions do not add it
                // again, so at most twelve pairs result.
                ss = this.DownObj();
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(s, ss));
                }
            }       

            s = grid.DownObj(X, Y);
            if (hasValue(s))
            {
                ss = grid.DownObj(s.X, s.Y);
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(ss, s));
                }
            }


            s = grid.UpRightObj(X, Y);
            if (hasValue(s))
            {
                ss = grid.UpRightObj(s.X, s.Y);
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(ss, s));
                }

                ss = grid.DownLeftObj(X, Y);
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(s, ss));

                }
            }

            s = grid.DownLeftObj(X, Y);
            if (hasValue(s))
            {
                ss = grid.DownLeftObj(s.X, s.Y);
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(ss, s));
                }

            }


            s = grid.UpLeftObj(X, Y);
            if (hasValue(s))
            {
                ss = grid.UpLeftObj(s.X, s.Y);
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(ss, s));
                }
                ss = grid.DownRightObj(X, Y);
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(s, ss));
                }
            }

            s = grid.DownRightObj(X, Y);
            if (hasValue(s))
            {
                ss = grid.DownRightObj(s.X, s.Y);
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(ss, s));
                }
            }

            s = grid.RightObj(X, Y);
            if (hasValue(s))
            {
                ss = grid.RightObj(s.X, s.Y);
                if (hasValue(ss))
                {

                    result.Add(new HexaPair(ss, s));
                }
                ss = grid.LeftObj(X, Y);
                if (hasValue(ss))
                {

                    result.Add(new HexaPair(s, ss));
                }
            }


            s = grid.LeftObj(X, Y);
            if (hasValue(s))
            {
                ss = grid.LeftObj(s.X, s.Y);
                if (hasValue(ss))
                {
                    result.Add(new HexaPair(ss, s));
                }
            }

            return result;
        }

        /// <summary>All existing neighbor cells at distance one and two.</summary>
        public List<HexaScript> GetConnectedCells()
        {
            // Fixed order: the eight direct neighbors first, then the eight others; at most
            // sixteen cells, none of them null.
            List<HexaScript> result = new List<HexaScript>();
            HexaScript obj;
            obj = UpObj();
            if (obj != null)
                result.Add(obj);

            obj = UpLeftObj();
            if (obj != null)
                result.Add(obj);

            obj = DownLeftObj();
            if (obj != null)
                result.Add(obj);

            obj = DownObj();
            if (obj != null)
                result.Add(obj);

            obj = DownRightObj();
            if (obj != null)
                result.Add(obj);

            obj = UpRightObj();
            if (obj != null)
                result.Add(obj);

            obj = LeftObj();
            if (obj != null)
                result.Add(obj);

            obj = RightObj();
            if (obj != null)
                result.Add(obj);

            obj = Up2Obj();
            if (obj != null)
                result.Add(obj);

            obj = UpLeft2Obj();
            if (obj != null)
                result.Add(obj);

            obj = DownLeft2Obj();
            if (obj != null)
                result.Add(obj);

            obj = Down2Obj();
            if (obj != null)
                result.Add(obj);

            obj = DownRight2Obj();
            if (obj != null)
                result.Add(obj);

            obj = UpRight2Obj();
            if (obj != null)
                result.Add(obj);

            obj = Left2Obj();
            if (obj != null)
                result.Add(obj);

            obj = Right2Obj();
            if (obj != null)
                result.Add(obj);
            return result;
        }

        /// <summary>
        /// Recomputes this cell's state from the pairs around it; a non-editable cell keeps its
        /// state untouched.
        /// </summary>
        public void CheckMyStatus()
        {

            if (!IsEditable())
            {
                return;
            }



            List<HexaPair> connectedPairs = GetAssociatedPairList();

            int? my_val = GetValue();
            int? possible_value = null;

            // Empty cell: derive the value the pairs imply. A pair value replaces the candidate
            // while the candidate is still null; once a candidate exists, any later differing
            // value, null included, is a contradiction.
            if (my_val == null)
            {
                foreach (HexaPair connPair in connectedPairs)
                {
                    if (possible_value != null)
                    {
                        int? assVal = connPair.GetAssociatedValue();
                        if (assVal != possible_value)
                        {
                            // Example: pairs giving 7 and then 8 end here, while 7 and 7 fall
                            // through to Set.
                            MyState = EmptyConflictState();
                            return;
                        }
                    }
                    else
                    {
                        possible_value = connPair.GetAssociatedValue();
                    }
                }
                // in case of possible value, the cell should to contain it.
                if (gameSettings != null && possible_value != null && !gameSettings.IsAllowedCellValue(possible_value.Value))
                {
                    MyState = EmptyConflictState();
                    return;
                }
            }
            else
            {

                // Filled cell: a value the settings do not allow is an Error before any pair is
                // looked at.
                if (gameSettings != null && !gameSettings.IsAllowedCellValue(my_val.Value))
                {
                    MyState = HexaState.Error;
                    return;
                }

                // Every pair must give exactly the cell's value, and a pair giving null also
                // fails; value 5 with pairs 5 and 6 becomes Error, and with no pairs an allowed
                // value is Set.
                foreach (HexaPair connPair in connectedPairs)
                {
                    int? assVal = connPair.GetAssociatedValue();
                    if (assVal != my_val)
                    {
                        MyState = HexaState.Error;
                        return;
                    }
                }
            }

            // Reached only without a contradiction; a filled cell is always Set here.
            if (my_val == null)
            {
                MyState = possible_value == null ? GetDefaultState() : HexaState.Set; // Empty or Solved 
            }
            else
            {
                MyState = HexaState.Set;
            }
        }

        /// <summary>
        /// For an empty contradicting cell on a play field (or with no field) under the Error
        /// treatment this returns None, otherwise Conflict; without settings the treatment is
        /// Clear, hence Conflict.
        /// </summary>
        HexaState EmptyConflictState()
        {
            bool isPlayField = this.MyFieldScript == null || this.MyFieldScript.IsPlayField;
            ContradictingCellTreatment treatment = this.gameSettings?.ContradictingCellTreatment ?? ContradictingCellTreatment.Clear;
            if (isPlayField && treatment == ContradictingCellTreatment.Error)
                return HexaState.None;
            return HexaState.Conflict;
        }

        public override string ToString()
        {
            return "HexaScript(" + X + "," + Y +", " + this.Text + ")";
        }

        /// <summary>
        /// Orders by X then Y only; equal indices compare as 0, which SortedSet treats as the same
        /// element, so two cells at one position cannot share Path or a state bucket.
        /// </summary>
        public int CompareTo(HexaScript other)
        {
            if (this.X < other.X) return -1;
            if (this.X > other.X) return 1;
            if (this.Y < other.Y) return -1;
            if (this.Y > other.Y) return 1;
            return 0;
        }
        /// <summary>
        /// A non-HexaScript argument compares as equal (0) instead of throwing.
        /// </summary>
        public int CompareTo(object obj) {
            HexaScript other = obj as HexaScript;
            if (other != null)
                return CompareTo(other);
            return 0;
        }

        /// <summary>
        /// Changes only background 2 and leaves MyState alone; the next redraw or ResetColor
        /// replaces the color.
        /// </summary>
        public void SetTemporaryColor(Color color)
        {
            this.RendererBg2.color = color;
        }

        public void ResetColor()
        {
            // Looks up colors by MyState itself, not by the visual state RefreshMe maps it to, and
            // restores only background 2; needs gameSettings from Init.
            HexaTextAttr attr = this.gameSettings.HexaTypesColors.GetValueOrDefault(MyState, HexaTextAttr.defaultAttr);
            this.RendererBg2.color = attr.Bg2Color;
        }

        public void Destroy()
        {
            // Unity's Object.Destroy on the whole GameObject; destruction happens later in the
            // frame, so the cell remains reachable until then.
            Destroy(gameObject);
        }
    }
}
