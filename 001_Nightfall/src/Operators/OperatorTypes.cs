/*
 * Serializable operator skin: a name, a level value and four color fields.
 */
using UnityEngine;

namespace Nightfall.Operators
{
    [System.Serializable]
    public struct OperatorSkin
    {
        public string name;
        public int level;
        public Color uniform;
        public Color gear;
        public Color accent;
        public Color visor;
    }
}
