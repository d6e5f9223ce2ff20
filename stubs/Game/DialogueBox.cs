// Stand-in for the game's talk machinery: InteractableBase (a thing the hero can act on, with a
// prompt label and a marker where the prompt shows), NPCControlBase (an interactable that holds
// a conversation), DialogueBox (the box that shows a conversation line by line and reports each
// line and the end), and the Needolin text (NeedolinTextOwner, whose lines NeedolinMsgBox shows
// while the hero plays). Nothing is drawn; lines advance by Advance, or by themselves after
// AutoAdvanceSeconds when that is set (a host with no player sets it).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TeamCherry.Localization;
using TMProOld;
using UnityEngine;

/// <summary>A thing the hero can act on: it shows its prompt at PromptMarker while she is near.</summary>
public abstract class InteractableBase : MonoBehaviour
{
    /// <summary>The word shown on the prompt.</summary>
    public enum PromptLabels { Inspect, Speak, Listen, Enter, Ascend, Rest, Shop, Travel, Challenge, Exit, Descend, Sit, Trade, Accept, Watch, Take, Talk }

    private bool interactable = true;

    public PromptLabels InteractLabel { get; set; } = PromptLabels.Inspect;

    /// <summary>Where the prompt shows; the object itself when unset.</summary>
    public Transform PromptMarker { get; set; }

    public bool IsInteractable => interactable;

    public void DisableInteraction() => interactable = false;

    public void EnableInteraction() => interactable = true;

    /// <summary>Takes the prompt away: no longer interactable.</summary>
    public void Deactivate(bool allowQueueing) => interactable = false;

    /// <summary>The hero acted on it: runs Interact when it is interactable.</summary>
    public void TryInteract()
    {
        if (interactable && enabled) Interact();
    }

    public abstract void Interact();
}

/// <summary>An interactable that starts a conversation when acted on.</summary>
public abstract class NPCControlBase : InteractableBase
{
    protected NPCControlBase() => InteractLabel = PromptLabels.Speak;

    /// <summary>The conversation ends by itself after its last line.</summary>
    public virtual bool AutoEnd => true;

    /// <summary>The hero may be walked to her talk position.</summary>
    public virtual bool AllowMovePlayer => true;

    public bool IsTalking { get; internal set; }

    public override void Interact()
    {
        IsTalking = true;
        OnStartDialogue();
    }

    public virtual void OnStartDialogue() { }

    public virtual void OnEndDialogue() { }

    public virtual void OnNewLineStarted(DialogueBox.DialogueLine line) { }

    internal void EndedDialogue()
    {
        IsTalking = false;
        OnEndDialogue();
    }
}

/// <summary>
/// Shows a conversation: its text is split into lines at &lt;page&gt; (the speaker's next line) and
/// &lt;hpage&gt; (the hero answers with the next line). Each new line is reported to the speaker.
/// After the last line the end callback runs and, when the speaker's AutoEnd is set, the
/// conversation ends at once.
/// </summary>
public class DialogueBox : MonoBehaviour
{
    public const string PageBreak = "<page>";
    public const string HeroPageBreak = "<hpage>";

    public struct DisplayOptions
    {
        public bool ShowDecorators;
        public TextAlignmentOptions Alignment;
        public float OffsetY;
        public float StopOffsetY;
        public Color TextColor;

        public static DisplayOptions Default => new DisplayOptions
        {
            ShowDecorators = true,
            Alignment = TextAlignmentOptions.TopLeft,
            TextColor = Color.white,
        };
    }

    public class DialogueLine
    {
        public string Text = "";
        /// <summary>Spoken by the hero rather than by the speaker.</summary>
        public bool IsPlayer;
    }

    /// <summary>When above 0, each line moves on by itself after this many seconds.</summary>
    public static float AutoAdvanceSeconds;

    private static DialogueBox box;

    private readonly List<DialogueLine> lines = new List<DialogueLine>();
    private int index = -1;
    private float shownFor;
    private NPCControlBase speaker;
    private Action onEnd, onCancel;
    private bool open, atEnd;

    public static bool IsOpen => box != null && box.open;

    public static DisplayOptions Options { get; private set; } = DisplayOptions.Default;

    /// <summary>The line shown, or null.</summary>
    public static DialogueLine CurrentLine => IsOpen && box.index >= 0 && box.index < box.lines.Count ? box.lines[box.index] : null;

    /// <summary>Splits a conversation's text into its lines.</summary>
    public static List<DialogueLine> Split(string text)
    {
        var found = new List<DialogueLine>();
        bool hero = false;
        int at = 0;
        text ??= "";
        while (at <= text.Length)
        {
            int page = text.IndexOf(PageBreak, at, StringComparison.Ordinal);
            int hpage = text.IndexOf(HeroPageBreak, at, StringComparison.Ordinal);
            int next = page < 0 ? hpage : hpage < 0 ? page : Math.Min(page, hpage);
            string part = next < 0 ? text.Substring(at) : text.Substring(at, next - at);
            if (part.Length > 0) found.Add(new DialogueLine { Text = part, IsPlayer = hero });
            if (next < 0) break;
            hero = next == hpage;
            at = next + (hero ? HeroPageBreak.Length : PageBreak.Length);
        }
        return found;
    }

    public static void StartConversation(string text, NPCControlBase instigator) =>
        StartConversation(text, instigator, false, DisplayOptions.Default, null, null);

    public static void StartConversation(string text, NPCControlBase instigator, bool overrideContinue) =>
        StartConversation(text, instigator, overrideContinue, DisplayOptions.Default, null, null);

    /// <summary>Opens the box on the first line of <paramref name="text"/>.</summary>
    public static void StartConversation(string text, NPCControlBase instigator, bool overrideContinue,
        DisplayOptions displayOptions, Action onDialogueEnd = null, Action onDialogueCancel = null)
    {
        if (box == null)
        {
            var go = new GameObject("Dialogue Box");
            box = go.AddComponent<DialogueBox>();
        }
        box.lines.Clear();
        box.lines.AddRange(Split(text));
        box.speaker = instigator;
        box.onEnd = onDialogueEnd;
        box.onCancel = onDialogueCancel;
        box.open = true;
        box.atEnd = false;
        box.index = -1;
        Options = displayOptions;
        box.Next();
    }

    /// <summary>Moves to the next line, or past the last one to the end.</summary>
    public static void Advance()
    {
        if (IsOpen) box.Next();
    }

    /// <summary>Closes the box: the speaker is told the dialogue ended, then <paramref name="onBoxHidden"/> runs.</summary>
    public static void EndConversation(bool returnHeroControl = true, Action onBoxHidden = null)
    {
        if (box != null && box.open)
        {
            box.open = false;
            var who = box.speaker;
            box.speaker = null;
            if (who != null) who.EndedDialogue();
        }
        onBoxHidden?.Invoke();
    }

    /// <summary>Closes the box early: the cancel callback runs instead of the end one.</summary>
    public static void CancelConversation()
    {
        if (!IsOpen) return;
        var cancel = box.onCancel;
        EndConversation(true, null);
        cancel?.Invoke();
    }

    private void Next()
    {
        if (atEnd) return;
        index++;
        shownFor = 0f;
        if (index < lines.Count)
        {
            if (speaker != null) speaker.OnNewLineStarted(lines[index]);
            return;
        }
        atEnd = true;
        var who = speaker;
        var end = onEnd;
        onEnd = null;
        end?.Invoke();
        if (open && (who == null || who.AutoEnd)) EndConversation(true, null);
    }

    private void Update()
    {
        if (!open || atEnd || AutoAdvanceSeconds <= 0f) return;
        shownFor += Time.deltaTime;
        if (shownFor >= AutoAdvanceSeconds) Next();
    }
}

/// <summary>Lines an object offers to the Needolin: shown in the Needolin box while the hero plays near it.</summary>
public class NeedolinTextOwner : MonoBehaviour
{
    public enum NeedolinRangeCheckTypes { Trigger, CustomRange }

    private NeedolinRangeCheckTypes rangeCheck;
    private float customRange;
    private LocalisedTextCollectionField text;

    public NeedolinRangeCheckTypes RangeCheck => rangeCheck;

    public float CustomRange => customRange;

    /// <summary>One of its lines, or an empty string when it has none.</summary>
    public LocalisedString GetText() => text != null ? text.GetRandom() : default;
}

/// <summary>
/// The box the Needolin's lines show in: while it plays for an owner, it asks for a first line,
/// then a new one each LineSeconds.
/// </summary>
public class NeedolinMsgBox : MonoBehaviour
{
    public const float LineSeconds = 4f;

    private NeedolinTextOwner owner;
    private float shownFor;

    /// <summary>The text shown, or "" when none.</summary>
    public string CurrentText { get; private set; } = "";

    public bool IsShowing => owner != null;

    /// <summary>Starts showing <paramref name="textOwner"/>'s lines.</summary>
    public void Show(NeedolinTextOwner textOwner)
    {
        owner = textOwner;
        shownFor = 0f;
        GetNewText(true);
    }

    public void Hide()
    {
        owner = null;
        CurrentText = "";
    }

    /// <summary>Takes a new line from the owner. The plug-in patches this.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetNewText(bool isFirst)
    {
        CurrentText = owner != null && owner.enabled ? owner.GetText().ToString() : "";
    }

    private void Update()
    {
        if (owner == null) return;
        shownFor += Time.deltaTime;
        if (shownFor < LineSeconds) return;
        shownFor = 0f;
        GetNewText(false);
    }
}
