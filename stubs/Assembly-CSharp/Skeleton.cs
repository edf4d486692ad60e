// Stand-in for the game's classes the plug-in uses: characters, items, quests, interactions and their managers.
using UnityEngine;
using Object = UnityEngine.Object;

public partial class EquipmentSlot : MonoBehaviour { public enum EquipmentSlotIDs { Helmet, Chest, Legs, Foot, Hands, RightHand, LeftHand, Back, Quiver, Count } }
public partial class Character
{
    public Gender Sex;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void EnterBed(Sleepable _sleepable) { }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ExitBed(bool _skipAnim) { }
}
