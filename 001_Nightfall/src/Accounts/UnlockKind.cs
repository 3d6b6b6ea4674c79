/*
 * Categories of rewards listed in the level unlock table of Progression.
 */
namespace Nightfall.Accounts
{
    public enum UnlockKind
    {
        Weapon,
        Lethal,
        Tactical,
        Melee,
        Perk,
        Streak,
        FieldUpgrade,
        Cosmetic,
        Prestige,
        ClassSlot
    }
}
