/*
 * Serializable holder of per-weapon XP totals, indexed by weapon id.
 */
namespace Nightfall.Accounts
{
    [System.Serializable]
    public class WeaponXpData
    {
        public int[] xp = new int[0];
    }
}
