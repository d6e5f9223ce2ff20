/*
 * Maps drawing names to one Vector4 each, built once when the class is first used and then read by
 * key. The x and y components give the box offset and z and w its half-extents, which are positive
 * in every entry while offsets take either sign. For attack_dash0005 that means a box 5.196 wide
 * and 1.89 tall centred at (-0.369, -0.254), a flat shape beside the taller 1.688 by 5.938 box of
 * attack_dash0000. Frames in one pose repeat the same numbers, so editing a pose means editing
 * each frame in its run.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Vespa.Boss;

/// <summary>
/// Holds no instance state and no methods of its own. Because Vector4 is a struct, a value read
/// from the table is a copy, so changing its fields leaves the stored entry unchanged until the key
/// is assigned again. Names from different sequences can share a vector: ball4, spin1, spin3 and
/// spin5 hold identical values, as do ddstance and ddfall0 to ddfall2, yet each is a separate entry
/// that must be edited on its own.
/// </summary>
internal static class TouchBoxes
{
    /// <summary>
    /// Keys use the default string comparer, so a lookup must match the name exactly, including
    /// case and zero padding. Some frames of a sequence have no entry, such as stun0002 and
    /// tele_slash0000 to tele_slash0002, so an indexer read of those throws KeyNotFoundException
    /// where TryGetValue returns false. The indexer-style initializer assigns instead of calling
    /// Add, so a repeated key would replace the earlier value without an error. The field is
    /// readonly, yet the dictionary it holds can still be edited at runtime.
    /// </summary>
    public static readonly Dictionary<string, Vector4> ByDrawing = new()
    {
        ["antic0000"] = new(-0.046f, 0.252f, 0.844f, 2.529f),
        ["antic0001"] = new(-0.030f, -0.279f, 1.294f, 2.013f),
        ["antic0002"] = new(-0.030f, -0.279f, 1.294f, 2.013f),
        ["attack_dash0000"] = new(-0.250f, -0.047f, 0.844f, 2.969f),
        ["attack_dash0001"] = new(-0.266f, 0.391f, 0.900f, 2.250f),
        ["attack_dash0002"] = new(-0.266f, 0.391f, 0.900f, 2.250f),
        ["attack_dash0003"] = new(-0.266f, 0.391f, 0.900f, 2.250f),
        ["attack_dash0004"] = new(-0.656f, 0.641f, 0.844f, 2.250f),
        ["attack_dash0005"] = new(-0.369f, -0.254f, 2.598f, 0.945f),
        ["attack_dash0006"] = new(-0.369f, -0.254f, 2.598f, 0.945f),
        ["attack_dash0007"] = new(-0.369f, -0.254f, 2.598f, 0.945f),
        ["attack_dash0008"] = new(-0.369f, -0.254f, 2.598f, 0.945f),
        ["attack_dash0009"] = new(0.091f, -0.953f, 2.078f, 1.625f),
        ["attack_dash0010"] = new(0.091f, -0.953f, 2.078f, 1.625f),
        ["attack_dash0011"] = new(0.091f, -0.953f, 2.078f, 1.625f),
        ["attack_uppercut0000"] = new(0.031f, -0.178f, 1.238f, 2.387f),
        ["attack_uppercut0001"] = new(0.219f, -0.617f, 0.900f, 2.297f),
        ["attack_uppercut0002"] = new(0.219f, -0.617f, 0.900f, 2.297f),
        ["attack_uppercut0003"] = new(0.219f, -0.617f, 0.900f, 2.297f),
        ["attack_uppercut0004"] = new(0.226f, 0.532f, 0.886f, 2.843f),
        ["attack_uppercut0005"] = new(0.226f, 0.532f, 0.886f, 2.843f),
        ["attack_uppercut0006"] = new(0.226f, 0.532f, 0.886f, 2.843f),
        ["attack_uppercut0007"] = new(0.226f, 0.532f, 0.886f, 2.843f),
        ["attack_uppercut0008"] = new(0.226f, 0.532f, 0.886f, 2.843f),
        ["ball4"] = new(0.002f, 0.332f, 1.033f, 1.878f),
        ["block0000"] = new(-0.034f, 0.376f, 1.019f, 2.514f),
        ["block0001"] = new(-0.034f, 0.376f, 1.019f, 2.514f),
        ["block0002"] = new(-0.034f, 0.376f, 1.019f, 2.514f),
        ["block0003"] = new(-0.034f, 0.376f, 1.019f, 2.514f),
        ["block0004"] = new(-0.773f, 0.404f, 0.928f, 2.252f),
        ["block0005"] = new(-0.773f, 0.404f, 0.928f, 2.252f),
        ["ddcock"] = new(-0.656f, -0.299f, 0.844f, 2.250f),
        ["ddcoil"] = new(-0.297f, -0.289f, 0.900f, 2.281f),
        ["ddfall0"] = new(0.018f, -0.675f, 0.835f, 2.729f),
        ["ddfall1"] = new(0.018f, -0.675f, 0.835f, 2.729f),
        ["ddfall2"] = new(0.018f, -0.675f, 0.835f, 2.729f),
        ["ddflat"] = new(-0.156f, -0.319f, 2.672f, 0.938f),
        ["ddlean"] = new(-0.287f, -0.515f, 1.434f, 2.500f),
        ["ddrise"] = new(-0.088f, -0.336f, 2.053f, 1.750f),
        ["ddspin1"] = new(-0.056f, -0.550f, 1.011f, 1.877f),
        ["ddspin3"] = new(-0.056f, -0.550f, 1.011f, 1.877f),
        ["ddspin5"] = new(-0.056f, -0.550f, 1.011f, 1.877f),
        ["ddspin6"] = new(-0.056f, -0.550f, 1.011f, 1.877f),
        ["ddstance"] = new(0.018f, -0.675f, 0.835f, 2.729f),
        ["evade0000"] = new(-0.093f, 0.415f, 1.069f, 2.423f),
        ["evade0001"] = new(-0.093f, 0.415f, 1.069f, 2.423f),
        ["evade0002"] = new(-0.093f, 0.415f, 1.069f, 2.423f),
        ["fall0"] = new(0.048f, 0.162f, 0.841f, 2.772f),
        ["fall1"] = new(0.048f, 0.162f, 0.841f, 2.772f),
        ["fall2"] = new(0.048f, 0.162f, 0.841f, 2.772f),
        ["flourish_idle0000"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["flourish_idle0001"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["flourish_idle0002"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["flourish_idle0003"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["flourish_idle0004"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["flourish_idle0005"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["flourish_idle0006"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["flourish_idle0007"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["flourish_idle0008"] = new(-0.037f, 0.547f, 0.747f, 2.814f),
        ["jump0000"] = new(0.062f, 0.836f, 0.787f, 2.672f),
        ["jump0001"] = new(0.062f, 0.836f, 0.787f, 2.672f),
        ["jump0002"] = new(0.062f, 0.836f, 0.787f, 2.672f),
        ["somersault0000"] = new(0.062f, 0.547f, 0.872f, 2.812f),
        ["somersault0001"] = new(0.097f, 0.305f, 1.230f, 1.780f),
        ["somersault0002"] = new(0.097f, 0.305f, 1.230f, 1.780f),
        ["somersault0003"] = new(0.097f, 0.305f, 1.230f, 1.780f),
        ["somersault0004"] = new(0.097f, 0.305f, 1.230f, 1.780f),
        ["somoutb"] = new(-0.008f, 0.099f, 0.886f, 2.641f),
        ["somoutf"] = new(-0.008f, 0.099f, 0.886f, 2.641f),
        ["spin1"] = new(0.002f, 0.332f, 1.033f, 1.878f),
        ["spin3"] = new(0.002f, 0.332f, 1.033f, 1.878f),
        ["spin4"] = new(0.084f, 0.156f, 0.956f, 1.844f),
        ["spin5"] = new(0.002f, 0.332f, 1.033f, 1.878f),
        ["spin6"] = new(0.071f, 0.324f, 0.956f, 1.931f),
        ["spin7"] = new(-0.040f, 0.385f, 0.956f, 2.102f),
        ["sting_shot0000"] = new(-0.031f, -0.127f, 0.816f, 2.316f),
        ["sting_shot0001"] = new(-0.028f, 0.192f, 1.611f, 2.351f),
        ["sting_shot0002"] = new(-0.028f, 0.192f, 1.611f, 2.351f),
        ["sting_shot0003"] = new(-0.028f, 0.192f, 1.611f, 2.351f),
        ["sting_shot0004"] = new(-0.028f, 0.192f, 1.611f, 2.351f),
        ["sting_shot0005"] = new(-0.641f, 0.238f, 0.900f, 2.336f),
        ["sting_shot0006"] = new(-0.641f, 0.238f, 0.900f, 2.336f),
        ["sting_shot0007"] = new(-0.641f, 0.238f, 0.900f, 2.336f),
        ["sting_shot0008"] = new(-0.641f, 0.238f, 0.900f, 2.336f),
        ["sting_shot0009"] = new(-0.641f, 0.238f, 0.900f, 2.336f),
        ["stun0000"] = new(0.047f, 0.413f, 0.802f, 2.752f),
        ["stun0001"] = new(0.047f, 0.413f, 0.802f, 2.752f),
        ["stun0003"] = new(-0.141f, -0.553f, 0.942f, 2.138f),
        ["stun0004"] = new(-0.141f, -0.553f, 0.942f, 2.138f),
        ["stun0005"] = new(-0.141f, -0.553f, 0.942f, 2.138f),
        ["stun0006"] = new(-0.141f, -0.553f, 0.942f, 2.138f),
        ["stun0007"] = new(-0.301f, -0.383f, 0.837f, 2.844f),
        ["stun0008"] = new(-0.301f, -0.383f, 0.837f, 2.844f),
        ["tele_in0003"] = new(-0.016f, -0.109f, 2.672f, 0.938f),
        ["tele_in0004"] = new(0.125f, -0.219f, 0.844f, 2.906f),
        ["tele_slash0003"] = new(-0.422f, 0.145f, 0.788f, 2.647f),
        ["tele_slash0004"] = new(-0.422f, 0.145f, 0.788f, 2.647f),
        ["tele_slash0005"] = new(-0.422f, 0.145f, 0.788f, 2.647f),
        ["tele_slash0006"] = new(-0.422f, 0.145f, 0.788f, 2.647f),
        ["tele_slash0007"] = new(-0.422f, 0.145f, 0.788f, 2.647f),
        ["tele_slash0008"] = new(-0.797f, -0.110f, 1.209f, 2.048f),
        ["tele_slash0009"] = new(-0.797f, -0.110f, 1.209f, 2.048f),
        ["tele_slash0010"] = new(-0.758f, -0.156f, 1.294f, 2.266f),
        ["tele_slash0011"] = new(-0.758f, -0.156f, 1.294f, 2.266f),
        ["tele_slash0012"] = new(-0.516f, -0.062f, 1.294f, 2.469f),
        ["tele_slash0013"] = new(-0.602f, 0.047f, 2.516f, 1.172f),
        ["tele_slash0014"] = new(-0.602f, 0.047f, 2.516f, 1.172f),
        ["tele_slash0015"] = new(-0.602f, 0.047f, 2.516f, 1.172f),
        ["tele_slash0016"] = new(-0.602f, 0.047f, 2.516f, 1.172f),
        ["throw_old0000"] = new(-0.094f, 0.291f, 0.928f, 2.387f),
        ["throw_old0001"] = new(-0.609f, 0.422f, 1.237f, 1.938f),
        ["throw_old0002"] = new(0.266f, 0.125f, 2.222f, 1.219f),
        ["throw_old0003"] = new(-0.008f, -0.043f, 1.645f, 2.102f),
        ["throw_old0004"] = new(-0.008f, -0.043f, 1.645f, 2.102f),
    };
}
