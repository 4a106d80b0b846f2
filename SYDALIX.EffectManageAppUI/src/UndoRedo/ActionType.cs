/*
 * Names the kinds of undoable edits; each member has a fixed int value, because the enum's
 * underlying type is int.
 */
namespace SYDALIX.EffectManageAppUI.UndoRedo
{
    public enum ActionType : int
    {
        ListChange = 1,
        ListSort = 2,
        PoolCreate = 3,
        PoolSortGroup = 4,
        PoolSortRoot = 5,
        PoolChangeNameGroup = 6,
        PoolDelete = 7,
        PoolChangeNamePatch = 8,
        ListSelect = 9,
        PoolSort = 10
    }
}
