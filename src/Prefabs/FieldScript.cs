/*
 * Holds the grid of cell objects for one field, either a play field or a choose field, and sizes
 * its background sprite. setRectangles must run before Init, because Init lays out the grid inside
 * rectInner and scales the background to rectOuter. Init creates the grid once and fills it
 * through InitHpArrContent, which instantiates missing cells and initializes every cell from the
 * user's game settings. Init then caches the grid's borders. ResetHexas re-initializes the
 * existing cells without creating new ones.
 */
using System.Collections.Generic;

using UnityEngine;
using Assets.Scripts.Util.HexagonUtil;
using Assets.Scripts.Scenes.ArCon;

namespace Prefabs
{
    public class FieldScript : MonoBehaviour 
    {
        public FieldType MyFieldType { get; set; }

        public bool IsPlayField { get { return MyFieldType == FieldType.PlayField; } }
        public bool IsChooseField { get { return MyFieldType == FieldType.ChooseField; } }

        Assets.Scripts.Util.HexagonUtil.Rectangle rectOuter, rectInner;

        public Dictionary<HexaState, SortedSet<HexaScript>> HexasByState = new Dictionary<HexaState, SortedSet<HexaScript>>();
        public void setRectangles(Assets.Scripts.Util.HexagonUtil.Rectangle rectOuter, Assets.Scripts.Util.HexagonUtil.Rectangle rectInner)
        {
            this.rectOuter = rectOuter;
            this.rectInner = rectInner;
        }

        public GameObject BackgroundGO;

        private GameControllerScript ctrScript = null;

        float leftBorderX, rightBorderX;
        float bottomBorderY, topBorderY;


        bool InitializeComplete = false;


        ICellGrid<HexaScript> hpArr = null;


        public ICellGrid<HexaScript> HpArr
        {
            get { return hpArr; }
        }

        public void SetBackgroundColor(Color backgroundColor)
        {
            if (BackgroundGO == null)
                return;

            var spriteRenderer = BackgroundGO.GetComponent<SpriteRenderer>();
            if (spriteRenderer != null)
                spriteRenderer.color = backgroundColor;
        }

        public void Init(GameControllerScript ctr, Color backgroundColor, int columnCount, int halfRowCount)
        {
            ctrScript = ctr;
            // The grid is kept across Init calls, so cells instantiated earlier are reused and
            // only empty slots get new objects.
            if (hpArr == null)
            {
                hpArr = new SquarePointArr<HexaScript>();
            }

            hpArr.Init(rectInner, columnCount, halfRowCount, 1f, 1f);

            InitHpArrContent();

            // Init needs BackgroundGO assigned; of the methods here, only SetBackgroundColor
            // tolerates it being null.
            var tmpT = BackgroundGO.transform;
            tmpT.localPosition = new Vector3(rectOuter.MiddleX(), rectOuter.MiddleY(), tmpT.localPosition.z);
            // The background is centred on rectOuter and scaled to its width and height, so a
            // unit-sized sprite covers the outer rectangle.
            tmpT.localScale = new Vector3(rectOuter.Width(), rectOuter.Height(), 1f);
            var tmpSpriteR = tmpT.gameObject.GetComponent<SpriteRenderer>();
            // Order -10 draws the background behind sprites with a higher order in the same
            // sorting layer.
            tmpSpriteR.sortingOrder = -10;
            tmpSpriteR.color = backgroundColor;

            // Borders are copied after hpArr.Init, so the border getters return 0 until Init has
            // run.
            leftBorderX = hpArr.leftBorderX;
            rightBorderX = hpArr.rightBorderX;
            bottomBorderY = hpArr.bottomBorderY;
            topBorderY = hpArr.topBorderY;

            // Set last, so isInitializeComplete reports true only after the grid, the cells and
            // the borders are all in place.
            InitializeComplete = true;
        }


        public void InitHpArrContent()
        {
            // Multipliers for the square play shape. Each new cell's scale is this value times the
            // grid's CommonMult.
            var (sAbX, sAbY) = ctrScript.gamset.GetCellScaleMults(isSquareOnPlay: true);

            var cellPrefab = Resources.Load<GameObject>("Prefabs/Square");
            if (cellPrefab == null)
                cellPrefab = Resources.Load<GameObject>("Prefabs/Hexa");


            for (int x = 0; x < hpArr.GetColumnCount(); x++)
            {
                // The row count is read per column, so columns may have different lengths.
                for (int xy = 0; xy < hpArr.GetRowCount(x); xy++)
                {
                    var p = hpArr.GetPoint(x, xy);
                    var c = hpArr.GetObj(x, xy);
                    if (c == null)
                    {
                        var go = Instantiate(cellPrefab, transform);
                        c = go.GetComponent<HexaScript>();
                        hpArr.SetObjByIdx(c, x, xy);

                        go.transform.localPosition = new Vector3(p.WorldX, p.WorldY, 0);
                        go.transform.localScale = new Vector3(sAbX * hpArr.CommonMult, sAbY * hpArr.CommonMult, 0);

                        // Each new cell gets its grid point and a back reference to this field.
                        c.MyPoint = p;

                        c.MyFieldScript = this;

                    }


                    // Every cell, new or reused, is initialized again from the user's game
                    // settings.
                    c.Init(ctrScript.Disp.MyUserConf.MyGameSettings);

                }
            }
        }

        public bool isInitializeComplete()
        {
            return InitializeComplete;
        }

        /// <summary>
        /// Needs a prior Init, because it reads the settings through ctrScript. It creates no cells
        /// and does nothing while hpArr is null.
        /// </summary>
        public void ResetHexas()
        {
            if (hpArr != null)
            {
                for (int x = 0; x < hpArr.GetColumnCount(); x++)
                {
                    for (int xy = 0; xy < hpArr.GetRowCount(x); xy++)
                    {
                        var c = hpArr.GetObj(x, xy);
                        c.Init(ctrScript.Disp.MyUserConf.MyGameSettings);
                    }
                }
            }
        }

        // Update is called once per frame
        void Update()
        {

        }

        public float getLeftBorderX()
        {
            return leftBorderX;
        }
        public float getRightBorderX()
        {
            return rightBorderX;
        }
        public float getBottomBorderY()
        {
            return bottomBorderY;
        }
        public float getTopBorderY()
        {
            return topBorderY;
        }
        public ICellGrid<HexaScript> getHpArr()
        {
            return hpArr;
        }
    }
}
