/*
 * The opacity of whole sprite sheets, read back from the graphics card once per sheet and kept:
 * one byte a pixel, row-major from the bottom row, as GpuCopy reads it. A sheet the game has since
 * unloaded drops out of the store; a sheet that cannot be read is not tried again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BossKit.Core;

static class SheetAlpha
{
    /// <summary>Each sheet's alpha with its size; null for a sheet that could not be read.</summary>
    static readonly Dictionary<Texture, (byte[] alpha, int w, int h)?> sheets = new();

    /// <summary>
    /// The alpha of <paramref name="sheet"/>, <paramref name="w"/> by <paramref name="h"/>;
    /// false when it cannot be read.
    /// </summary>
    public static bool TryGet(Texture sheet, out byte[] alpha, out int w, out int h)
    {
        alpha = null;
        w = h = 0;
        if (sheet == null) return false;
        if (!sheets.TryGetValue(sheet, out var known))
        {
            Forget();
            known = Read(sheet);
            sheets[sheet] = known;
        }
        if (known == null) return false;
        (alpha, w, h) = known.Value;
        return true;
    }

    static (byte[] alpha, int w, int h)? Read(Texture sheet)
    {
        try
        {
            var w = sheet.width;
            var h = sheet.height;
            if (w <= 0 || h <= 0) return null;
            var px = GpuCopy.ReadNow(GpuCopy.Draw(sheet), GpuCopy.Encode(sheet));
            if (px.Length != w * h) return null;
            var alpha = new byte[px.Length];
            for (var i = 0; i < px.Length; i++) alpha[i] = px[i].a;
            return (alpha, w, h);
        }
        catch (Exception e)
        {
            Kit.Log.LogWarning($"sheet alpha: {sheet.name} could not be read: {e.Message}");
            return null;
        }
    }

    /// <summary>Drops the sheets the game has destroyed since.</summary>
    static void Forget()
    {
        List<Texture> gone = null;
        foreach (var t in sheets.Keys)
            if (t == null) (gone ??= new List<Texture>()).Add(t);
        if (gone != null) foreach (var t in gone) sheets.Remove(t);
    }
}
