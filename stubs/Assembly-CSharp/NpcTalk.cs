// Stand-in for the game's start of an NPC's talk when its interaction is activated.
using NodeCanvas.DialogueTrees;

public partial class NPCInteraction
{
    /// <summary>The game's dialogue screen, which runs a talk for the character who started it.</summary>
    public static System.Action<DialogueTreeController, Character> StartTalk;

    /// <summary>Talking to the NPC starts the talk of the tree on its interaction.</summary>
    protected override void OnActivate()
    {
        DialogueTreeController tree = GetComponentInChildren<DialogueTreeController>(true) ?? GetComponentInParent<DialogueTreeController>();
        if (tree != null && StartTalk != null) StartTalk(tree, LastCharacter);
    }
}
