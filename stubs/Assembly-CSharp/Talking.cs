// Stand-in for the game's start of a talk: activating an NPC opens the dialogue of the tree beside its interaction.
using NodeCanvas.DialogueTrees;
using UnityEngine;

public partial class NPCInteraction
{
    /// <summary>The game's dialogue screen, given by the host: runs a tree owner's talk with a character.</summary>
    public static System.Action<DialogueTreeController, Character> DialogueScreen;

    /// <summary>Opens the talk of the nearest tree owner: under this object, else under each parent in turn.</summary>
    protected override void OnActivate()
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            DialogueTreeController controller = t.GetComponentInChildren<DialogueTreeController>();
            if (controller == null) continue;
            DialogueScreen?.Invoke(controller, LastCharacter);
            return;
        }
    }
}
