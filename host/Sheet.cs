/*
 * Her sheet in the host, as the game's bundle would have it loaded: the sprite collection behind
 * "Vespa Boss Anim", one blank drawing for each name her scripts and clips draw (the names the
 * plug-in asks for), each 3 by 4 units standing on her feet (2 below her middle) at 64 pixels a
 * unit, all on one blank sheet. Her library's clips draw from it; Flourish draws her flourish.
 */
using System.Linq;
using UnityEngine;

static class Sheet
{
    static readonly string[] Names =
    {
        "antic0000", "antic0001", "antic0002",
        "attack_dash0000", "attack_dash0001", "attack_dash0002", "attack_dash0003", "attack_dash0004", "attack_dash0005",
        "attack_dash0006", "attack_dash0007", "attack_dash0008", "attack_dash0009", "attack_dash0011",
        "attack_uppercut0000", "attack_uppercut0001", "attack_uppercut0002", "attack_uppercut0003", "attack_uppercut0004",
        "attack_uppercut0005", "attack_uppercut0006", "attack_uppercut0007", "attack_uppercut0008",
        "ball4", "block0000", "block0004", "block0005",
        "conduct_bees0000", "conduct_bees0001", "conduct_bees0002", "conduct_bees0003", "conduct_bees0004",
        "conduct_bees0005", "conduct_bees0006", "conduct_bees0007", "conduct_bees0008",
        "ddcock", "ddcoil", "ddfall0", "ddfall1", "ddfall2", "ddflat", "ddspin1", "ddspin3", "ddspin5", "ddspin6", "ddstance", "ddstandup",
        "evade0000", "evade0001", "evade0002", "fall0", "fall1", "fall2",
        "flourish_idle0000", "flourish_idle0001", "flourish_idle0002", "flourish_idle0003", "flourish_idle0004",
        "flourish_idle0005", "flourish_idle0006", "flourish_idle0007", "flourish_idle0008",
        "jump0000", "jump0001", "jump0002", "jump0003", "jump0004", "jump0005",
        "somersault0000", "somersault0001", "somersault0002", "somersault0003", "somersault0004", "somoutb", "somoutf",
        "spin1", "spin3", "spin4", "spin5", "spin6", "spin7", "step0", "step1",
        "sting_shot0000", "sting_shot0001", "sting_shot0002", "sting_shot0003", "sting_shot0004", "sting_shot0005",
        "sting_shot0006", "sting_shot0007", "sting_shot0008", "sting_shot0009", "sting_shot0010",
        "stun0000", "stun0001", "stun0002", "stun0003", "stun0004", "stun0005", "stun0006", "stun0007", "stun0008",
        "tele_in0000", "tele_in0001", "tele_in0002", "tele_in0003", "tele_in0004",
        "tele_slash0004", "tele_slash0005", "tele_slash0006", "tele_slash0007", "tele_slash0008", "tele_slash0008c",
        "tele_slash0009", "tele_slash0009c", "tele_slash0010", "tele_slash0011", "tele_slash0012", "tele_slash0013",
        "tele_slash0013c", "tele_slash0014", "tele_slash0014c", "tele_slash0015", "tele_slash0016",
        "throw_old0000", "throw_old0001", "throw_old0002", "throw_old0003", "throw_old0004",
    };

    /// <summary>Gives <paramref name="library"/> her sheet: each clip's frames draw from it, Flourish her flourish_idle drawings in order.</summary>
    public static void Wear(tk2dSpriteAnimation library)
    {
        var material = new Material(Shader.Find("tk2d/BlendVertexColor")) { name = "Vespa Boss Sheet", mainTexture = new Texture2D(192, 256) { name = "Vespa Boss Sheet" } };
        var holder = new GameObject("Vespa Boss Cln");
        Object.DontDestroyOnLoad(holder);
        var sheet = holder.AddComponent<tk2dSpriteCollectionData>();
        sheet.spriteCollectionName = holder.name;
        sheet.materials = new[] { material };
        sheet.spriteDefinitions = Names.Select(name => new tk2dSpriteDefinition
        {
            name = name, material = material, texelSize = new Vector2(1f / 64f, 1f / 64f),
            boundsData = new[] { Vector3.zero, new Vector3(3f, 4f, 0f) },
            untrimmedBoundsData = new[] { Vector3.zero, new Vector3(3f, 4f, 0f) },
            positions = new[] { new Vector3(-1.5f, -2f), new Vector3(1.5f, -2f), new Vector3(-1.5f, 2f), new Vector3(1.5f, 2f) },
            uvs = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
            indices = new[] { 0, 3, 1, 2, 3, 0 },
        }).ToArray();
        foreach (var clip in library.clips)
        {
            if (clip.name == "Flourish")
                clip.frames = Names.Where(n => n.StartsWith("flourish_idle")).Select(n => new tk2dSpriteAnimationFrame { spriteId = sheet.GetSpriteIdByName(n) }).ToArray();
            foreach (var frame in clip.frames) frame.spriteCollection = sheet;
        }
    }
}
