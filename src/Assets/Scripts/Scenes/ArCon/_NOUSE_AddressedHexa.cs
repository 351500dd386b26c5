/*
 * Records where a hex sits, as a play area, two indices and the HexaScript there. Init and the
 * parameterless constructor set an unset state, and copyFrom overwrites it in place.
 */
using Prefabs;
using Assets.Scripts.Util;

namespace Assets.Scripts.Scenes.ArCon {
    public class _NOUSE_AddressedHexa : Initiable {
        public PlayArea area;
        public int idxX;
        public int idxY;
        public HexaScript obj;

        public _NOUSE_AddressedHexa() {
            Init();
        }
        /// <summary>
        /// int.MinValue marks both indices as unset, alongside PlayArea.NONE and a null object.
        /// </summary>
        public void Init() {
            this.area = PlayArea.NONE;
            this.idxX = int.MinValue;
            this.idxY = int.MinValue;
            this.obj = null;
        }

        public _NOUSE_AddressedHexa(PlayArea area, int idxX, int idxY, HexaScript obj) {
            this.area = area;
            this.idxX = idxX;
            this.idxY = idxY;
            this.obj = obj;
        }

        /// <summary>
        /// The copy is shallow, so both instances then share one HexaScript; returning this allows
        /// chaining.
        /// </summary>
        public _NOUSE_AddressedHexa copyFrom(_NOUSE_AddressedHexa other) {
            this.area = other.area;
            this.idxX = other.idxX;
            this.idxY = other.idxY;
            this.obj = other.obj;
            return this;
        }

        /// <summary>
        /// The text part appears only when obj is not null.
        /// </summary>
        override public string ToString() {
            return "{area:" + area.ToString() + ", idxX:" + idxX + ", idxY:" + idxY + (obj!=null?", text:'" + obj.Text + "'":"") + "}";
        }
    }
}
