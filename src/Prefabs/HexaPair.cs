/*
 * Pairs two hex cells and derives from them a number and the neighboring cells that number bears
 * on. Whether the pair is linked, and in which direction, comes from
 * HexagonUtil.GridLinks.GetLinkValueType on the two cells' grid indices, always asked with as1
 * first. That direction decides whether GetAssociatedValue adds or subtracts the parsed cell
 * values, and which neighbors GetConnectedCells returns. GetConnectedCells runs its lookups only
 * when GetAssociatedValue yields a number, and it reads neighbors from the grid of as1's field, so
 * as1.MyFieldScript must be set by then.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Util;
using HexagonUtil = Assets.Scripts.Util.HexagonUtil;

namespace Prefabs
{
    public class HexaPair
    {

        /// <summary>
        /// as1 is always the first argument of every link lookup, and GetAssociatedValue decides by
        /// link type which cell is subtracted from which, so the two fields are not
        /// interchangeable.
        /// </summary>
        public HexaScript as1;
        public HexaScript as2;

        public override string ToString()
        {
            // Both cells are dereferenced, so this throws if either field is null.
            return "HP:[" + as1.ToString() + ", " + as2.ToString() + "]";
        }

        public HexaPair(HexaScript a1, HexaScript a2)
        {
            this.as1 = a1;
            this.as2 = a2;
        }

        public bool IsConnected()
        {
            // Any link type other than None counts, including the distance-two types; cell content
            // is not looked at here.
            return HexagonUtil.GridLinks.GetLinkValueType(as1.X, as1.Y, as2.X, as2.Y) != HexagonUtil.LinkValueType.None;
        }

        public bool IsAssociated()
        {
            // The text is only checked for emptiness, not parsed, so a pair can be associated and
            // still give null from GetAssociatedValue.
            return IsConnected() && !String.IsNullOrEmpty(as1.Text) && !String.IsNullOrEmpty(as2.Text);
        }

        public bool IsGrounded()
        { 
            return as1.IsGrounded && as2.IsGrounded;
        }

        public int? GetAssociatedValue()
        {
            // Both texts must be non-empty; otherwise, and for the None link type or any type not
            // listed below, the result is null.
            if (!String.IsNullOrEmpty(as1.Text) && !String.IsNullOrEmpty(as2.Text))
            {
                int? v1, v2;
                // Three groups by link type: the four upward or rightward direct links add the
                // values, the remaining direct links and four distance-two links give as1 minus
                // as2, and the other four distance-two links give as2 minus as1.
                switch (HexagonUtil.GridLinks.GetLinkValueType(as1.X, as1.Y, as2.X, as2.Y))
                {       
                    case HexagonUtil.LinkValueType.Up:
                    case HexagonUtil.LinkValueType.UpLeft:
                    case HexagonUtil.LinkValueType.UpRight:
                    case HexagonUtil.LinkValueType.Right:
                        v1 = as1.GetValue();
                        v2 = as2.GetValue();
                        // Text that the active NumberRepresentation cannot parse gives null for
                        // the whole pair; example: an Up link with values 3 and 4 returns 7.
                        if (!v1.HasValue || !v2.HasValue) return null;
                        return v1.Value + v2.Value;
                    case HexagonUtil.LinkValueType.DownLeft:
                    case HexagonUtil.LinkValueType.Down:
                    case HexagonUtil.LinkValueType.DownRight:
                    case HexagonUtil.LinkValueType.Left:
                    case HexagonUtil.LinkValueType.DownLeft2:
                    case HexagonUtil.LinkValueType.Down2:
                    case HexagonUtil.LinkValueType.DownRight2:
                    case HexagonUtil.LinkValueType.Left2:
                        // Here v2 holds as1 and v1 holds as2, so the result is as1 - as2; for Down
                        // with as1 = 10 and as2 = 4 that is 6.
                        v2 = as1.GetValue();
                        v1 = as2.GetValue();
                        if (!v2.HasValue || !v1.HasValue) return null;
                        return v2.Value - v1.Value;
                    case HexagonUtil.LinkValueType.Up2:
                    case HexagonUtil.LinkValueType.UpLeft2:
                    case HexagonUtil.LinkValueType.UpRight2:
                    case HexagonUtil.LinkValueType.Right2:
                        // Here the subtraction runs the other way; for Up2 with as1 = 4 and as2 =
                        // 10 the result is 10 - 4 = 6.
                        v1 = as2.GetValue();
                        v2 = as1.GetValue();
                        if (!v1.HasValue || !v2.HasValue) return null;
                        return v1.Value - v2.Value;

                    default:
                        break;
                }
            }
            return null;
        }

        public List<HexaScript>  GetConnectedCells()
        {
            // An empty list, never null, comes back when the pair is unlinked or has no numeric
            // value, so callers can merge results without checks.
            List<HexaScript> result = new List<HexaScript>();
            if(!this.IsConnected())
            {
                return result;
            }
            int? associatedValue = this.GetAssociatedValue();
            if (!associatedValue.HasValue)
            {
                return result;
            }
            // Neighbors come from the grid of as1's field; lookups that give null are skipped, so
            // the list holds zero to two cells.
            var grid = as1.MyFieldScript.HpArr;
            HexaScript s3 = null;
            switch (HexagonUtil.GridLinks.GetLinkValueType(as1.X, as1.Y, as2.X, as2.Y))
            {
                // For a direct link two cells are taken: the neighbor of as2 in the link's
                // direction and the neighbor of as1 in the opposite direction.
                case HexagonUtil.LinkValueType.Up:
                    s3 = grid.UpObj(as2.X, as2.Y);    
                    if (s3 != null) result.Add(s3);
                    s3 = grid.DownObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;

                case HexagonUtil.LinkValueType.UpLeft:
                    s3 = grid.UpLeftObj(as2.X, as2.Y);
                    if (s3 != null) result.Add(s3);
                    s3 = grid.DownRightObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.UpRight:
                    s3 = grid.UpRightObj(as2.X, as2.Y);
                    if (s3 != null) result.Add(s3);
                    s3 = grid.DownLeftObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.Right:
                    s3 = grid.RightObj(as2.X, as2.Y);
                    if (s3 != null) result.Add(s3);
                    s3 = grid.LeftObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.Down:
                    s3 = grid.DownObj(as2.X, as2.Y);
                    if (s3 != null) result.Add(s3);
                    s3 = grid.UpObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.DownLeft:
                    s3 = grid.DownLeftObj(as2.X, as2.Y);
                    if (s3 != null) result.Add(s3);
                    s3 = grid.UpRightObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.DownRight:
                    s3 = grid.DownRightObj(as2.X, as2.Y);
                    if (s3 != null) result.Add(s3);
                    s3 = grid.UpLeftObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.Left:
                    s3 = grid.LeftObj(as2.X, as2.Y);
                    if (s3 != null) result.Add(s3);
                    s3 = grid.RightObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                // For a distance-two link only one cell is taken: the neighbor of as1 in the
                // link's direction.
                case HexagonUtil.LinkValueType.Up2:  
                    s3 = grid.UpObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.UpLeft2:
                    s3 = grid.UpLeftObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.DownLeft2:
                    s3 = grid.DownLeftObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.Down2:
                    s3 = grid.DownObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.DownRight2:
                    s3 = grid.DownRightObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.Left2:
                    s3 = grid.LeftObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.UpRight2:
                    s3 = grid.UpRightObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                case HexagonUtil.LinkValueType.Right2:
                    s3 = grid.RightObj(as1.X, as1.Y);
                    if (s3 != null) result.Add(s3);
                    break;
                default:
                    break;
            }
            return result;
        }
    }
}
