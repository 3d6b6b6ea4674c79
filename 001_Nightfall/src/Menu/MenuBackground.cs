/*
 * On Awake, instantiates the assigned season's menu background prefab as a child, and does nothing
 * when either reference is missing.
 */
using Nightfall.Content;
using UnityEngine;

namespace Nightfall.Menu
{
    public class MenuBackground : MonoBehaviour
    {
        [SerializeField] SeasonDefinition season;
        public SeasonDefinition Season => season;

        void Awake()
        {
            if (season != null && season.menuBackground != null)
                Instantiate(season.menuBackground, transform);
        }
    }
}
