/*
 * The game's part in the host example, and no more: the managers, the save, the hero with her
 * Silk Specials machine and her animations, the inventory, her boss's animation library as the
 * game would have it loaded, and the scenes: a transition loads the scene it names, and
 * Memory_Red is laid out with the door's "Wake Up" machine and the objects her room reads. Player
 * is the scripted player: it uses the memory item, takes the challenge and strikes her.
 */
using System;
using System.Linq;
using GlobalEnums;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using UnityEngine.SceneManagement;

static partial class Game
{
    public static GameManager Manager;
    public static HeroController Hero;

    /// <summary>The game before the plug-in: a first scene, the managers, the hero and the library.</summary>
    public static void Make()
    {
        SceneManager.sceneLoaded += (scene, _) => { if (scene.name == "Memory_Red") LayMemory(); };
        SceneManager.LoadScene("Bellhart");
        PlayerData.instance = new PlayerData { health = 5, maxHealth = 5, respawnScene = "Bellhart", respawnMarkerName = "Bench" };
        SceneData.instance = new SceneData();
        Manager = Keep(new GameObject("_GameManager")).AddComponent<GameManager>();
        Manager.SceneTransitionBegan += info => Travel(info.SceneName, info.EntryGateName);
        // The game's audio: its music mixer with the Normal and Silent mixes, and the battle cue her theme borrows.
        Manager.AudioManager = Manager.gameObject.AddComponent<AudioManager>();
        var mixer = new UnityEngine.Audio.AudioMixer("Music");
        new UnityEngine.Audio.AudioMixerSnapshot(mixer, "Normal");
        new UnityEngine.Audio.AudioMixerSnapshot(mixer, "Silent");
        typeof(AudioManager).GetField("musicMixer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(Manager.AudioManager, mixer);
        Manager.AudioManager.MusicCueChanged += cue => Console.WriteLine($"host: the music plays {(cue != null ? cue.name : "nothing")}");
        new MusicCue { name = "Cloak Battle" };
        Keep(new GameObject("CollectableItemManager")).AddComponent<CollectableItemManager>();
        Keep(new GameObject("HeroChargeEffects")).AddComponent<HeroChargeEffects>();
        ClashEffects();
        MakeHud();
        Keep(new GameObject("Verdict Watch")).AddComponent<VerdictWatch>();

        var hero = Keep(new GameObject("Hero_Hornet"));
        hero.AddComponent<Rigidbody2D>().gravityScale = 0f;   // the floor holds her: no fall without ground
        hero.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 1.3f);
        var box = new GameObject("HeroBox");
        box.transform.SetParent(hero.transform, false);
        box.AddComponent<BoxCollider2D>().isTrigger = true;
        box.GetComponent<BoxCollider2D>().size = new Vector2(0.5f, 1.3f);
        box.AddComponent<HeroBox>();
        hero.AddComponent<MeshRenderer>();
        hero.AddComponent<tk2dSprite>();
        hero.AddComponent<tk2dSpriteAnimator>().Library = Library(hero, "Hero Anim", "Idle", "Taunt", "Sprint Bonk", "Parry Clash", "hero_damage", "Wake Up Ground");
        Hero = hero.AddComponent<HeroController>();
        var sp = hero.AddComponent<PlayMakerFSM>();
        sp.FsmName = "Silk Specials";
        sp.AddState("Idle").AddTransition("PARRY", "Parry Stance");
        var stance = sp.AddState("Parry Stance");
        stance.AddAction(new Parrying());
        stance.AddTransition("PARRIED", "Parry Clash");
        stance.AddTransition("FINISHED", "Parry End");
        sp.AddState("Parry Clash").AddTransition("FINISHED", "Change Facing?");
        sp.AddState("Change Facing?").AddTransition("FINISHED", "Parry End");
        sp.AddState("Parry Catch").AddTransition("FINISHED", "Parry End");
        var end = sp.AddState("Parry End");
        end.AddAction(new ParryEnd());
        end.AddTransition("FINISHED", "Idle");
        sp.FsmVariables.BoolVariables = new[] { new FsmBool("In Challenge Region") };
        sp.FsmVariables.GameObjectVariables = new[] { new FsmGameObject("HeroBox") { Value = box } };
        Skills(sp);
        sp.SetState("Idle");

        // The area title card, whose machine shows the lines its Area Event names.
        var card = Keep(new GameObject("Area Title"));
        card.AddComponent<AreaTitle>();
        card.AddComponent<PlayMakerFSM>().FsmVariables.StringVariables = new[] { new FsmString("Area Event") };
        card.SetActive(false);

        // Her sheet, as the game's bundle would have it loaded.
        Sheet.Wear(Library(Keep(new GameObject("Vespa Boss Anim Holder")), "Vespa Boss Anim", "Flourish", "Idle", "Idle Loop", "Taunt", "Fall Loop",
            "Stun Stagger", "Stun Land", "Stun Fall", "Sting Thunk", "Sting Fly", "Slam", "Sharp Flash"));
    }

    static GameObject Keep(GameObject go)
    {
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    /// <summary>A library named <paramref name="name"/> on <paramref name="on"/>: each clip four frames at 12 fps.</summary>
    static tk2dSpriteAnimation Library(GameObject on, string name, params string[] clips)
    {
        var lib = on.AddComponent<tk2dSpriteAnimation>();
        lib.name = name;
        lib.clips = clips.Select(c => new tk2dSpriteAnimationClip
        {
            name = c, fps = 12f, wrapMode = tk2dSpriteAnimationClip.WrapMode.Once,
            frames = Enumerable.Range(0, 4).Select(i => new tk2dSpriteAnimationFrame { spriteId = i }).ToArray(),
        }).ToArray();
        return lib;
    }

    /// <summary>The game's scene change: the scene loads, the hero stands at its gate, the transition ends.</summary>
    static void Travel(string scene, string gate)
    {
        Console.WriteLine($"host: the game loads {scene} (gate {gate})");
        SceneManager.LoadScene(scene);
        var at = GameObject.Find(gate);
        Hero.transform.position = at != null ? at.transform.position : Vector3.zero;
        Hero.EnterScene();
        if (Hero.cState.dead)
        {
            // Up again at the respawn, whole.
            Hero.cState.dead = false;
            PlayerData.instance.health = PlayerData.instance.maxHealth;
            PlayerData.instance.nonLethalRespawnScene = "";
            Hero.RegainControl();
        }
        Manager.FinishSceneTransition();
    }

    /// <summary>Memory_Red as the game lays it out: the door Hornet wakes at, and the memory's timeline and camera lock.</summary>
    static void LayMemory()
    {
        var door = new GameObject("door_wakeInRedMemory Hive");
        door.transform.position = new Vector3(877f, 711f, 0f);
        var wake = door.AddComponent<PlayMakerFSM>();
        wake.FsmName = "Wake Up";
        wake.AddState("Take Control").AddTransition("FINISHED", "Regain Control");
        wake.AddState("Regain Control");
        wake.Fsm.StartState = "Take Control";
        var control = new GameObject("Memory Control");
        var timeline = new GameObject("hive_memory");
        timeline.transform.SetParent(control.transform);
        var cutscene = timeline.AddComponent<UnityEngine.Playables.PlayableDirector>();   // the memory's own cutscene, 12 s long
        cutscene.playOnAwake = false;
        cutscene.playableAsset = new UnityEngine.Playables.PlayableAsset { duration = 12d };
        var lockArea = new GameObject("CameraLockArea_memory_02_hive");
        lockArea.transform.SetParent(timeline.transform);
        lockArea.AddComponent<CameraLockArea>();
        LayTerrain();
    }

    /// <summary>Frames run until <paramref name="done"/> holds or <paramref name="seconds"/> of game time pass.</summary>
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds; t += 1f / 60f)
        {
            if (done()) return true;
            PlayerLoop.RunFrame();
        }
        return done();
    }
}

/// <summary>
/// Hornet's Cross Stitch stance, as the game runs it: she is parrying for a second, and a live
/// damager of another's touching her HeroBox in that time is parried (PARRIED); else FINISHED.
/// </summary>
sealed class Parrying : FsmStateAction
{
    /// <summary>Set when a strike met the stance.</summary>
    public static bool Met;
    float left;

    public override void OnEnter()
    {
        left = 1f;
        Game.Hero.cState.parrying = true;
    }

    public override void OnUpdate()
    {
        var box = Game.Hero.GetComponentInChildren<HeroBox>().GetComponent<Collider2D>();
        foreach (var hurt in UnityEngine.Object.FindObjectsByType<DamageHero>(FindObjectsSortMode.None))
            if (hurt.isActiveAndEnabled && hurt.GetComponents<Collider2D>().Any(c => c.isActiveAndEnabled && c.IsTouching(box))) { Met = true; Fsm.Event("PARRIED"); return; }
        if ((left -= Time.deltaTime) <= 0f) Finish();
    }

    public override void OnExit() => Game.Hero.cState.parrying = false;
}

/// <summary>The stance's end: Hornet's parry flags down.</summary>
sealed class ParryEnd : FsmStateAction
{
    public override void OnEnter()
    {
        Game.Hero.cState.parrying = Game.Hero.cState.parryAttack = false;
        Finish();
    }
}

/// <summary>The scripted player.</summary>
static partial class Player
{
    /// <summary>The player's way through her: the item, the wake-up, the challenge, the fight, the way out.</summary>
    public static void Journey()
    {
        if (!Visit()) return;
        Console.WriteLine("host: -- the fight --");
        PlayerData.instance.health = PlayerData.instance.maxHealth = 100;   // strong enough to see her through, one HUD orb a mask
        Needolin(13f);
        Skill(10f);
        CrossStitch(20f);
        Tools(40f);
        Console.WriteLine($"host: {StrikeUntilDown(180f)} strikes; Hornet's health {PlayerData.instance.health} of {PlayerData.instance.maxHealth}");
        // Her last words: the player reads each line and moves on.
        string line = null;
        Game.RunUntil(() =>
        {
            var now = DialogueBox.CurrentLine?.Text;
            TakeTalk();
            if (now != null && now != line) Console.WriteLine($"host: she says: {line = now}");
            if (now != null && Time.frameCount % 60 == 0) DialogueBox.Advance();
            return SceneManager.GetActiveScene().name != "Memory_Red";
        }, 60f);
        Console.WriteLine($"host: ends in {SceneManager.GetActiveScene().name}");

        Console.WriteLine("host: -- a rematch: Hornet falls --");
        if (!Visit()) return;
        PlayerData.instance.health = 1;
        StrikeUntilDown(120f, strike: false);
        if (Game.Hero.cState.dead) Game.Manager.ReadyForRespawn(false);
        Console.WriteLine($"host: Hornet wakes in {SceneManager.GetActiveScene().name}");
    }

    /// <summary>Into her memory by the item, awake there, and the challenge taken.</summary>
    static bool Visit()
    {
        Console.WriteLine("host: -- the memory item --");
        if (UseItem()) Game.RunUntil(() => SceneManager.GetActiveScene().name == "Memory_Red", 5f);
        Console.WriteLine($"host: now in {SceneManager.GetActiveScene().name}");
        if (SceneManager.GetActiveScene().name != "Memory_Red") return false;
        Game.RunUntil(() => GameObject.Find("door_wakeInRedMemory Hive")?.GetComponent<PlayMakerFSM>()?.ActiveStateName == "Regain Control", 10f);
        Console.WriteLine("host: Hornet is awake in her memory");
        Console.WriteLine("host: -- the challenge --");
        if (!Challenge()) return false;
        Game.RunUntil(() => false, 6f);
        return true;
    }
    /// <summary>Opens the inventory on the memory item and holds the use button to the end.</summary>
    public static bool UseItem()
    {
        var item = CollectableItemManager.GetItemByName("Vespa Memory") ?? Resources.FindObjectsOfTypeAll<CollectableItem>().FirstOrDefault(i => i.GetType().Name == "MemoryItem");
        if (item == null) { Console.WriteLine("host: no memory item in the inventory"); return false; }
        Console.WriteLine($"host: the player uses {item.name} ({item.GetDisplayName(SavedItem.ReadSource.Inventory)})");
        var slot = new GameObject("Inventory Slot").AddComponent<InventoryItemCollectable>();
        slot.Item = item;
        slot.ConsumeStart();
        Game.RunUntil(() => false, 1f);
        slot.ConsumeComplete();
        return true;
    }

    /// <summary>Walks up to the challenge's prompt and interacts with it.</summary>
    public static bool Challenge()
    {
        var prompt = UnityEngine.Object.FindObjectsByType<InteractableBase>(FindObjectsSortMode.None).FirstOrDefault();
        if (prompt == null) { Console.WriteLine("host: no challenge prompt in the room"); return false; }
        Game.Hero.transform.position = prompt.transform.position;
        Console.WriteLine($"host: the player challenges at {prompt.name}");
        prompt.Interact();
        return true;
    }

    /// <summary>Takes Cross Stitch's stance beside her, again and again, until one of her strikes meets it.</summary>
    public static void CrossStitch(float seconds)
    {
        var sp = Game.Hero.GetComponents<PlayMakerFSM>().First(f => f.FsmName == "Silk Specials");
        string was = null;
        Game.RunUntil(() =>
        {
            if (sp.ActiveStateName != was) Console.WriteLine($"host: Silk Specials: {was = sp.ActiveStateName}");
            if (was != "Idle") return false;
            if (Parrying.Met) return true;
            var body = GameObject.Find("Vespa")?.transform.Find("Body Damager")?.GetComponent<Collider2D>();
            if (body != null) Game.Hero.transform.position = body.bounds.center + new Vector3(-0.6f, 0f, 0f);
            sp.SendEvent("PARRY");
            return false;
        }, seconds);
    }

    static string herState;

    /// <summary>Her, with each new state of her Control machine printed.</summary>
    static GameObject WatchHer()
    {
        var her = GameObject.Find("Vespa");
        var control = her != null ? her.GetComponents<PlayMakerFSM>().FirstOrDefault(f => f.FsmName == "Control") : null;
        if (control != null) WatchList(control);
        var now = control?.ActiveStateName;
        if (now != herState) Console.WriteLine($"host: her Control machine: {herState = now}");
        return her;
    }

    /// <summary>Plays the Needolin by her for <paramref name="seconds"/>: the game's box shows what she answers, line by line.</summary>
    public static void Needolin(float seconds)
    {
        var her = GameObject.Find("Vespa")?.GetComponent<NeedolinTextOwner>();
        if (her == null) { Console.WriteLine("host: she has nothing to say to the Needolin"); return; }
        var box = new GameObject("Needolin Msg Box").AddComponent<NeedolinMsgBox>();
        box.Show(her);
        string said = null;
        Game.RunUntil(() =>
        {
            if (box.CurrentText != said) Console.WriteLine($"host: the Needolin draws from her: {said = box.CurrentText}");
            return false;
        }, seconds);
        box.Hide();
    }

    /// <summary>Strikes her every half second, from her side, until she falls (or Hornet does); without <paramref name="strike"/> only stands there.</summary>
    public static int StrikeUntilDown(float seconds, bool strike = true)
    {
        int hits = 0, told = 0;
        Game.RunUntil(() =>
        {
            var her = WatchHer();
            var health = her != null ? her.GetComponent<HealthManager>() : null;
            if (health == null || health.hp <= 0 || Game.Hero.cState.dead) return true;
            if (Time.frameCount % 30 == 0)
            {
                // She is struck from just before her body, at its height, close enough for her to strike back;
                // one who only stands there stands in her body.
                var body = her.transform.Find("Body Damager")?.GetComponent<Collider2D>();
                var at = body != null ? body.bounds.center : her.transform.position;
                Game.Hero.transform.position = strike && body != null ? new Vector3(body.bounds.min.x - 0.5f, at.y, 0f) : at + new Vector3(-0.6f, 0f, 0f);
                if (!strike) return false;
                // Red tool strikes until one lands; the rest are her needle's, at its last level.
                var tool = told < 1 ? ScriptableObject.CreateInstance<ToolItem>() : null;
                if (tool != null) tool.Type = ToolItemType.Red;
                int before = health.hp;
                health.Hit(new HitInstance { Source = Game.Hero.gameObject, AttackType = tool != null ? AttackTypes.Generic : AttackTypes.Nail, DamageDealt = 21, Multiplier = 1f, RepresentingTool = tool });
                hits++;
                if (before > health.hp && told++ < 2) Console.WriteLine($"host: a {(tool != null ? "red tool" : "needle")} strike of 21 took {before - health.hp}");
            }
            return false;
        }, seconds);
        return hits;
    }
}
